/*
 * The Export dialog and its run over the test assembly and the I member: default and forced
 * formats, the message, skipped rows, blank folders, the BTL button and existing files.
 */
using truNC.Export;
using truNC.Export.Dxf;
using truNC.Model;
using truNC.ViewModels;
using truNC.Tests.Helpers;
using Xunit;

namespace truNC.Tests.Export;

/// <summary>The Export dialog's run as MainWindow's ExportDialog_Click drives it, over the test assembly and the I member.</summary>
public class ExportRunTests
{
	/// <summary>
	/// One model whose roots are the assembly's first root, then the member's, then the board's
	/// when asked; the assembly's path, unit, materials and descriptions are kept, and the view
	/// model is loaded from it so the dialog rows come from the same parts.
	/// </summary>
	static (MainViewModel Vm, CadModel Model) Open(bool board = false)
	{
		var asm = ModelReaders.Read(StepFiles.Assembly);
		var roots = new[] { StepFiles.Member }.Concat(board ? [StepFiles.Board] : []).Select(f => ModelReaders.Read(f).Roots[0]);
		var model = new CadModel(asm.Path, [asm.Roots[0], .. roots], 0,
			asm.LengthUnit, asm.Materials, asm.Descriptions);
		var vm = new MainViewModel();
		vm.Load(model);
		return (vm, model);
	}

	/// <summary>
	/// Each format gets its own fresh temp folder; the BTL folder is a subfolder that does not
	/// exist yet, which is why the BTL message says the folder was created. A dxf of "" is kept,
	/// since ?? replaces only null.
	/// </summary>
	static ExportFolders Folders(string? dxf = null) =>
		new(dxf ?? TempFolder.Make(), TempFolder.Make(), Path.Combine(TempFolder.Make(), "btl"));

	/// <summary>Plans, settles existing files, renames and writes, as the window does after OK.</summary>
	static (ExportRun Run, string Message) Export(ExportDialogModel dialog, CadModel model, IExistingFilesPrompt? prompt = null)
	{
		var run = new ExportRun(dialog, dialog.Folders, model, ExportOptions.Default);
		// The default Prompt has an empty script, so any existing-file question would throw when
		// dequeuing; tests that pass no prompt therefore rely on no target already existing. The !
		// assumes the export is not cancelled.
		run.Rename(ExistingFiles.Resolve(run.Targets(), prompt ?? new Prompt())!);
		return (run, run.Write(new DateTime(2026, 12, 18)));
	}

	[Fact]
	public void One_run_writes_every_format_and_reports_it_in_one_message()
	{
		var (vm, model) = Open(board: true);
		var folders = Folders();
		var dialog = new ExportDialogModel(vm, ExportOptions.Default, folders);

		// The plain board is a flat box that DXF takes too: BTL comes first.
		Assert.Equal([("PLATE", ExportFormat.Dxf), ("BEAM", ExportFormat.Btl), ("IPE200", ExportFormat.Nc1), ("BOARD", ExportFormat.Btl)],
			dialog.Rows.Select(r => (r.Name, r.Format)));
		// The board's row defaults to BTL although DXF's plan would write it, so BTL wins here by
		// preference, not because DXF refuses it.
		Assert.True(DxfExporter.Plan([dialog.Rows[3].Part], model, ExportOptions.Default)[0].WillWrite);
		Assert.All(dialog.Rows, r => Assert.False(r.IsForced));
		var (run, message) = Export(dialog, model);

		Assert.Empty(run.Failed);
		Assert.Equal([Path.Combine(folders.Dxf, "PLATE.dxf"), Path.Combine(folders.Nc1, "IPE200.nc1"), Path.Combine(folders.Btl, "assembly.btl")], run.Written);
		Assert.All(run.Written, f => Assert.True(File.Exists(f)));
		Assert.Contains($"DXF: 1 file written to {folders.Dxf}:\n  PLATE.dxf   (quantity 3)", message);
		Assert.Contains($".nc1: 1 file written to {folders.Nc1}:\n  IPE200.nc1   (quantity 1)", message);
		// 2 parts, 2 pieces: BEAM and BOARD, each of quantity 1, go into the one BTL file named
		// after the assembly.
		Assert.Contains($"BTL: {Path.Combine(folders.Btl, "assembly.btl")} written (folder created): 2 parts, 2 pieces:\n  BEAM   (quantity 1)\n  BOARD   (quantity 1)", message);
		Assert.DoesNotContain("Not exported", message);
	}

	[Fact]
	public void Unticked_and_skipped_rows_are_listed_and_a_run_of_skips_has_no_work()
	{
		var (vm, model) = Open();
		var dialog = new ExportDialogModel(vm, ExportOptions.Default, Folders());

		dialog.Rows[0].Included = false;
		// With one row unticked and the others ticked, AllIncluded reports the mixed state as
		// null.
		Assert.Null(dialog.AllIncluded);
		dialog.Rows[1].Format = ExportFormat.Skip;
		var (_, message) = Export(dialog, model);
		Assert.EndsWith("Not exported (unticked or set to Skip):\n  PLATE\n  BEAM\n\nCheck every .nc1 in a DSTV viewer or with your fabricator before any cut.", message);

		dialog.AllIncluded = true;
		Assert.True(dialog.AllIncluded);
		dialog.SetAll(ExportFormat.Skip);
		// Every row set to Skip leaves the run with no work; the run is only built here, never
		// written.
		Assert.False(new ExportRun(dialog, dialog.Folders, model, ExportOptions.Default).HasWork);
	}

	[Fact]
	public void Setting_every_row_to_one_format_forces_the_parts_it_would_not_take()
	{
		var (vm, model) = Open();
		var dialog = new ExportDialogModel(vm, ExportOptions.Default, Folders());

		dialog.SetAll(ExportFormat.Dxf);
		// PLATE already defaults to DXF, so only BEAM and IPE200 count as forced.
		Assert.Equal([false, true, true], dialog.Rows.Select(r => r.IsForced));
		var (_, dxf) = Export(dialog, model);
		Assert.Contains("  BEAM.dxf   (quantity 1, export face #5)" + ExportRun.DxfForcedText, dxf);
		Assert.Contains("  IPE200.dxf   (quantity 1, export face #", dxf);

		dialog.SetAll(ExportFormat.Nc1);
		var (run, nc1) = Export(dialog, model);
		Assert.Contains("  PLATE.nc1   (quantity 3)" + ExportRun.Nc1ForcedText, nc1);
		// Written[0] is PLATE.nc1, since PLATE's row comes first and it is the only file this run
		// writes.
		Assert.Equal("  B", File.ReadAllLines(run.Written[0])[8]);

		dialog.SetAll(ExportFormat.Btl);
		var (_, btl) = Export(dialog, model);
		// 3 parts, 5 pieces: PLATE of quantity 3 plus BEAM and IPE200 of quantity 1 each.
		Assert.Contains("3 parts, 5 pieces", btl);
		Assert.Contains("  PLATE   (quantity 3)" + ExportRun.BtlForcedText, btl);
		// The newline right after BEAM's line shows that no forced text follows it, because BTL is
		// already BEAM's own format.
		Assert.Contains("  BEAM   (quantity 1)\n", btl);
	}

	[Fact]
	public void A_blank_folder_fails_only_its_own_format()
	{
		var (vm, model) = Open();
		var dialog = new ExportDialogModel(vm, ExportOptions.Default, Folders(dxf: ""));
		File.WriteAllText("PLATE.dxf", "");   // in the current folder: a blank folder brings no question about it

		try
		{
			var (run, message) = Export(dialog, model);

			// Only DXF fails; the nc1 and BTL files are still written, hence the count of 2 below.
			Assert.Equal([ExportFormat.Dxf], run.Failed.Keys);
			Assert.Contains("DXF: not written: could not create or use the folder : no folder given", message);
			Assert.Equal(2, run.Written.Count);
		}
		finally { File.Delete("PLATE.dxf"); }
	}

	[Fact]
	public void The_BTL_button_leaves_out_the_parts_that_go_to_another_format()
	{
		var (vm, _) = Open();

		// Only BEAM's own format is BTL; PLATE and IPE200 are returned as left-out rows with the
		// format each goes to instead.
		var (toBtl, leftOut) = ExportDialogModel.QuickBtl(vm, ExportOptions.Default);

		Assert.Equal(["BEAM"], toBtl.Select(p => p.Name));
		Assert.Equal([("PLATE", ExportFormat.Dxf), ("IPE200", ExportFormat.Nc1)], leftOut.Select(r => (r.Part.Name, r.Format)));
		Assert.Equal("left out of the BTL — it goes to .nc1", ExportDialogModel.LeftOutOfBtlText(ExportFormat.Nc1));
	}

	/// <summary>Answers the existing-file questions from a script, in place of the dialogs.</summary>
	sealed class Prompt(params object[] script) : IExistingFilesPrompt
	{
		/// <summary>
		/// Each Ask and each Rename takes the next script entry, in call order; an entry of the
		/// wrong type throws on the cast, and an empty script throws on Dequeue.
		/// </summary>
		readonly Queue<object> _script = new(script);
		public List<string> Asked { get; } = [];

		public ExistingAnswer Ask(ExportTarget file, int left)
		{
			Asked.Add($"{file.FileName} {left}");
			return (ExistingAnswer)_script.Dequeue();
		}

		public IReadOnlyList<string>? Rename(IReadOnlyList<RenameRow> rows)
		{
			Asked.AddRange(rows.Select(r => $"{r.Suggested}: {r.Problem}"));
			return (IReadOnlyList<string>?)_script.Dequeue();
		}
	}

	[Fact]
	public void Existing_files_are_replaced_renamed_or_cancel_the_export()
	{
		var folder = TempFolder.Make();
		// a.dxf and b.dxf exist but c.dxf does not, and "a (2).dxf" also exists so that a rename
		// suggestion for a.dxf has to skip it.
		foreach (var name in new[] { "a.dxf", "b.dxf", "a (2).dxf" }) File.WriteAllText(Path.Combine(folder, name), "");
		ExportTarget a = new(ExportFormat.Dxf, folder, "a.dxf"), b = new(ExportFormat.Dxf, folder, "b.dxf"), c = new(ExportFormat.Dxf, folder, "c.dxf");
		ExistingAnswer Replace(bool all) => new(ExistingAction.Replace, all);
		ExistingAnswer Rename(bool all) => new(ExistingAction.Rename, all);

		var replaceAll = new Prompt(Replace(true));
		// Replace with all ticked ends the questions after the first file, and replacing needs no
		// new names, so the map is empty.
		Assert.Empty(ExistingFiles.Resolve([a, b, c], replaceAll)!);
		Assert.Equal(["a.dxf 1"], replaceAll.Asked);

		var rename = new Prompt(Rename(false), Replace(false), new[] { "c" }, new[] { "a (3)" });
		// Traced: a is renamed and b replaced; the suggestion is "a (3).dxf" because "a (2).dxf"
		// exists; "c" is refused because c.dxf is another target of the run; "a (3)" is then
		// accepted with .dxf added.
		Assert.Equal(new Dictionary<ExportTarget, string> { [a] = "a (3).dxf" }, ExistingFiles.Resolve([a, b, c], rename));
		Assert.Equal(["a.dxf 1", "b.dxf 0", "a (3).dxf: ", "c.dxf: " + ExistingFiles.TakenText], rename.Asked);

		var again = new Prompt(Rename(true), new[] { "", "b" }, new[] { "x/y", "z.DXF" }, new[] { "x" });
		// Traced: "" is blank and "b" names an existing file; in the next round "x/y" has a bad
		// character while "z.DXF" is kept as typed; only the row still at fault is asked again,
		// and "x" gives x.dxf.
		Assert.Equal(new Dictionary<ExportTarget, string> { [a] = "x.dxf", [b] = "z.DXF" }, ExistingFiles.Resolve([a, b], again));
		// Skip(3) passes over the one Ask line and the two first-round rows, which carry no
		// problem.
		Assert.Equal([ExistingFiles.BlankText, ExistingFiles.ExistsText, ExistingFiles.BadCharacterText], again.Asked.Skip(3).Select(s => s.Split(": ")[1]));

		// A Cancel answer gives null, which Export reads as no export.
		Assert.Null(ExistingFiles.Resolve([c, a], new Prompt(new ExistingAnswer(ExistingAction.Cancel, false))));
		// Closing the rename dialog, which returns null, cancels the export too.
		Assert.Null(ExistingFiles.Resolve([a], new Prompt(Rename(false), null!)));
	}
}
