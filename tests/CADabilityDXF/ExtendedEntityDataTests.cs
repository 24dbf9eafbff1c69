/*
 * Extended entity data of CADabilityDXF written to JSON and read back: each value with its
 * group code and type, and values that do not fit their code.
 */
using CADability;
using CADability.DXF;
using Xunit;

namespace truNC.Tests.CADabilityDXF;

public class ExtendedEntityDataTests
{
    /// <summary>
    /// Goes through the JSON text and back, so each assertion checks what survives serialization
    /// rather than the object that was built.
    /// </summary>
    static ExtendedEntityData RoundTrip(ExtendedEntityData data) =>
        JsonSerialize.FromJson<ExtendedEntityData>(JsonSerialize.ToJson(data));

    [Fact]
    public void Round_trip_restores_every_value_type_in_order()
    {
        var data = new ExtendedEntityData { ApplicationName = "APP" };
        data.Data.Add(new(XDataCode.String, "text"));
        data.Data.Add(new(XDataCode.Int16, (short)-7));
        data.Data.Add(new(XDataCode.Int32, 70000));
        data.Data.Add(new(XDataCode.Real, 2.5));
        data.Data.Add(new(XDataCode.DatabaseHandle, 255UL));
        data.Data.Add(new(XDataCode.WorldSpacePositionX, new GeoPoint(1, 2, 3)));
        data.Data.Add(new(XDataCode.WorldDirectionX, new GeoVector(0, 0, 1)));
        data.Data.Add(new(XDataCode.BinaryData, new byte[] { 0, 128, 255 }));
        data.Data.Add(new(XDataCode.ControlString, '{'));

        var back = RoundTrip(data);

        Assert.Equal("APP", back.ApplicationName);
        // Keys come back in the order they were added, which is what lets the assertions below
        // pick values by index.
        Assert.Equal(data.Data.Select(p => p.Key), back.Data.Select(p => p.Key));
        Assert.Equal("text", back.Data[0].Value);
        // The short cast matters: Assert.Equal compares boxed values, and a boxed short never
        // equals a boxed int, so this proves the value is read back as a short and not widened.
        Assert.Equal((short)-7, back.Data[1].Value);
        Assert.Equal(70000, back.Data[2].Value);
        Assert.Equal(2.5, back.Data[3].Value);
        // Likewise 255UL checks that the handle comes back as a ulong, not as an int or a long.
        Assert.Equal(255UL, back.Data[4].Value);
        Assert.Equal(new GeoPoint(1, 2, 3), back.Data[5].Value);
        Assert.Equal(new GeoVector(0, 0, 1), back.Data[6].Value);
        // xUnit compares the arrays element by element, so all three bytes, including 0 and 255 at
        // the ends of the byte range, must survive.
        Assert.Equal(new byte[] { 0, 128, 255 }, back.Data[7].Value);
        Assert.Equal('{', back.Data[8].Value);
    }

    [Fact]
    public void Values_that_do_not_fit_their_code_stay_as_read()
    {
        var data = new ExtendedEntityData { ApplicationName = "APP" };
        data.Data.Add(new(XDataCode.RealX, new List<object> { 1.0, 2.0 }));      // two numbers, not three
        data.Data.Add(new(XDataCode.WorldSpacePositionX, new List<object> { 1.0, "y", 3.0 }));
        data.Data.Add(new(XDataCode.ControlString, "{}"));                         // two characters
        data.Data.Add(new(XDataCode.Int16, "7"));                                  // not a number
        data.Data.Add(new(XDataCode.BinaryData, new List<object> { 1.0, "x" }));  // a non-number byte is 0

        var back = RoundTrip(data);

        // Two numbers under a point code are not turned into a point; the list comes back as it
        // was written.
        Assert.Equal(new List<object> { 1.0, 2.0 }, back.Data[0].Value);
        Assert.Equal(new List<object> { 1.0, "y", 3.0 }, back.Data[1].Value);
        Assert.Equal("{}", back.Data[2].Value);
        Assert.Equal("7", back.Data[3].Value);
        // Traced: 1.0 becomes byte 1 and "x" becomes 0, so binary data is still converted to a
        // byte array even when one element is not a number.
        Assert.Equal(new byte[] { 1, 0 }, back.Data[4].Value);
    }
}
