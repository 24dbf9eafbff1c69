using truNC.Export.Btl;
using truNC.Export.Dxf;
using truNC.Export.Nc1;
using truNC.Model;
using truNC.Tests.Helpers;
using Xunit;

namespace truNC.Tests.Step;

public class StepReaderTests
{
	[Fact]
	public void Smoke()
	{
		foreach (var f in new[] { StepFiles.Plate, StepFiles.Beam, StepFiles.Member, StepFiles.Assembly })
		{
			var m = ModelReaders.Read(f);
			foreach (var n in m.Roots.SelectMany(r => r.SelfAndDescendants()).Where(n => n.Geometry != null))
			{
				var b = n.Geometry!.Brep;
				Console.WriteLine($"{n.Name}: plate={PlateRecognizer.Recognize(b).NotAPlateReason ?? "yes"} timber={TimberRecognizer.Recognize(b).Reason ?? "yes"} member={MemberRecognizer.Recognize(b).Reason ?? "yes"}");
				Console.WriteLine("  normals: " + string.Join(" ", Enumerable.Range(0, b.Faces.Count).Select(i => FaceGeometry.OutwardNormal(n.Geometry, i) is { } v ? $"({v.X:F0},{v.Y:F0},{v.Z:F0})" : "-")));
			}
			Console.WriteLine("unit " + m.LengthUnit + " mat " + string.Join(",", m.Materials!.Keys) + " descr " + string.Join(",", m.Descriptions!.Keys));
		}
		var a = ModelReaders.Read(StepFiles.Assembly);
		var kids = a.Roots[0].Children;
		Console.WriteLine("same " + Congruence.SameShape(kids[0].Geometry, kids[1].Geometry));
	}
}
