/*
 * Builds one ExtendedEntityData, writes it to JSON, reads the JSON into a new instance and prints
 * each code with its value and its .NET type, so the restored types can be seen.
 */
using System;
using CADability;
using CADability.DXF;

var data = new ExtendedEntityData { ApplicationName = "TRUNC_EXAMPLE" };
data.Data.Add(new(XDataCode.String, "plate P-01"));
data.Data.Add(new(XDataCode.Int16, (short)42));
data.Data.Add(new(XDataCode.Int32, 100000));
data.Data.Add(new(XDataCode.Real, 2.5));
data.Data.Add(new(XDataCode.WorldSpacePositionX, new GeoPoint(10, 20, 30)));
data.Data.Add(new(XDataCode.BinaryData, new byte[] { 1, 2, 255 }));
data.Data.Add(new(XDataCode.ControlString, '{'));

string json = JsonSerialize.ToJson(data);
Console.WriteLine(json);
var back = JsonSerialize.FromJson<ExtendedEntityData>(json);
Console.WriteLine($"Application: {back.ApplicationName}");
foreach (var pair in back.Data)
{
    string text = pair.Value is byte[] bytes ? string.Join(" ", bytes) : pair.Value?.ToString();
    Console.WriteLine($"{pair.Key} ({(int)pair.Key}): {text} [{pair.Value?.GetType().Name}]");
}
