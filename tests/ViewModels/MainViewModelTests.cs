/*
 * The assembly tree as MainWindow drives it: ticks, hiding, Hide Duplicates, isolation, renaming
 * and export faces.
 */
using System.ComponentModel;
using truNC.Export;
using truNC.Model;
using truNC.ViewModels;
using truNC.Viewport;
using truNC.Tests.Helpers;
using Xunit;

namespace truNC.Tests.ViewModels;

/// <summary>The tree of the STEP test assembly (ASM: PLATE, PLATE hidden in the file, BEAM, CAP: PLATE hidden in the file), driven as MainWindow drives it.</summary>
public class MainViewModelTests
{
	/// <summary>
	/// The view-model properties are set before Load, so the first tree is built with them, as the
	/// sorted order in the rename test shows.
	/// </summary>
	static MainViewModel Load(bool allowHiddenExport = false, bool sort = false)
	{
		var vm = new MainViewModel { SortTree = sort, ShowHidden = false, AllowHiddenExport = allowHiddenExport };
		vm.Load(ModelReaders.Read(StepFiles.Assembly));
		return vm;
	}

	/// <summary>The "IsChecked" notifications of every node, in order.</summary>
	static List<string> Ticks(MainViewModel vm)
	{
		var raised = new List<string>();
		foreach (var n in vm.AllNodes)
			n.PropertyChanged += (_, e) => { if (e.PropertyName == "IsChecked") raised.Add($"{n.Name}={n.IsChecked}{(vm.ChangingIsolation ? " isolating" : "")}"); };
		return raised;
	}

	[Fact]
	public void Loading_lists_every_node_ticked_and_the_export_parts_group_the_copies()
	{
		var vm = Load();
		// AllNodes follows the file depth first, so index 5 is the PLATE inside CAP.
		var (asm, plate, copy, beam, cap, capPlate) = (vm.AllNodes[0], vm.AllNodes[1], vm.AllNodes[2], vm.AllNodes[3], vm.AllNodes[4], vm.AllNodes[5]);

		Assert.True(vm.HasFile);
		Assert.Equal(["ASM", "PLATE", "PLATE", "BEAM", "CAP", "PLATE"], vm.AllNodes.Select(n => n.Name));
		Assert.All(vm.AllNodes, n => Assert.True(n.IsChecked));
		Assert.Same(asm, Assert.Single(vm.Roots));
		Assert.Equal([plate, copy, beam, cap], asm.Children);
		Assert.Equal([capPlate], cap.Children);
		Assert.Equal("assembly.stp: 4 parts", vm.FileStatusText);
		var parts = ExportSelection.CheckedParts(vm);
		// Copies are grouped by part name: PLATE counts the listed plate, the plate hidden in the
		// file and CAP's plate, since nothing has been hidden yet.
		Assert.Equal([("PLATE", 3, "ASM"), ("BEAM", 1, "ASM")], parts.Select(p => (p.Name, p.Quantity, p.Group)));
		Assert.Equal([plate.Node, copy.Node, capPlate.Node], parts[0].AllCopies);
	}

	[Fact]
	public void Ticking_a_part_or_an_assembly_reaches_up_and_down()
	{
		var vm = Load();
		var ticks = Ticks(vm);
		var (asm, plate) = (vm.AllNodes[0], vm.AllNodes[1]);

		plate.IsChecked = false;
		Assert.Null(asm.IsChecked);
		// The child notifies first, then its parent turns mixed.
		Assert.Equal(["PLATE=False", "ASM="], ticks);
		asm.IsChecked = false;
		Assert.All(vm.AllNodes, n => Assert.False(n.IsChecked));
		Assert.False(ExportSelection.AnythingChecked(vm));
		vm.CheckAll();
		Assert.All(vm.AllNodes, n => Assert.True(n.IsChecked));
	}

	[Fact]
	public void Hidden_nodes_are_unticked_unlisted_and_tickable_only_when_hidden_export_is_allowed()
	{
		var vm = Load();
		var (asm, plate, copy, beam, cap, capPlate) = (vm.AllNodes[0], vm.AllNodes[1], vm.AllNodes[2], vm.AllNodes[3], vm.AllNodes[4], vm.AllNodes[5]);

		// Both nodes the file hides lose their ticks. CAP, whose only child that was, becomes
		// unticked, and ASM becomes mixed.
		vm.HideFromFile();
		Assert.All([copy, capPlate], n => Assert.True(n.IsHidden && n.IsChecked == false));
		Assert.False(cap.IsChecked);
		Assert.Null(asm.IsChecked);
		Assert.Equal([plate, beam, cap], asm.Children);
		Assert.Empty(cap.Children);
		copy.IsChecked = true;                  // refused
		Assert.False(copy.IsChecked);
		vm.ShowHidden = true;
		Assert.Equal([plate, copy, beam, cap], asm.Children);
		// Even listed again, the hidden copy is not drawn, so the scene holds a single PLATE.
		Assert.Equal(["PLATE"], SceneSelection.For(vm).Parts.Where(p => p.Name == "PLATE").Select(p => p.Name));

		vm.Hide(beam);
		vm.Unhide(copy);
		Assert.False(copy.IsHidden);
		Assert.False(copy.IsChecked);           // unhiding gives the tick back to the user
		Assert.Equal((true, false), (beam.IsHidden, beam.IsChecked));

		var allowed = Load(allowHiddenExport: true);
		allowed.HideFromFile();
		allowed.AllNodes[2].IsChecked = true;
		Assert.True(allowed.AllNodes[2].IsChecked);
		// Quantity 2 is the plate and the copy just ticked; CAP's hidden plate stays unticked.
		Assert.Equal(2, ExportSelection.CheckedParts(allowed)[0].Quantity);
		allowed.AllowHiddenExport = false;
		// Withdrawing the permission unticks hidden nodes that were ticked.
		Assert.False(allowed.AllNodes[2].IsChecked);
	}

	[Fact]
	public void Hide_Duplicates_lists_one_copy_and_ShownFor_finds_it()
	{
		var vm = Load();
		var (asm, plate, copy, beam, cap, capPlate) = (vm.AllNodes[0], vm.AllNodes[1], vm.AllNodes[2], vm.AllNodes[3], vm.AllNodes[4], vm.AllNodes[5]);

		// The copies turned about Z and about X are found as copies of the plate.
		Assert.Equal([plate, copy, capPlate], Assert.Single(Duplicates.Find(vm)).Copies);
		// The copies leave Children and hang under the first copy's HiddenCopies; ShownFor maps
		// each copy to that listed row.
		vm.HideDuplicates = true;
		Assert.Equal([plate, beam, cap], asm.Children);
		Assert.Equal([copy, capPlate], plate.HiddenCopies);
		Assert.Same(plate, vm.ShownFor(capPlate));
		Assert.Same(beam, vm.ShownFor(beam));
		Assert.True(copy.IsChecked);                                   // still drawn and exported
		vm.Selected = plate;
		Assert.Equal([plate, copy, capPlate], SceneSelection.For(vm).Highlighted);
		vm.HideDuplicates = false;
		Assert.Equal([plate, copy, beam, cap], asm.Children);
		Assert.Empty(plate.HiddenCopies);

		// The listed row takes its copies along: unticked, ticked again, hidden.
		vm.HideDuplicates = true;
		// While duplicates are hidden, the listed row's tick is passed on to its hidden copies.
		plate.IsChecked = false;
		Assert.All([copy, capPlate], c => Assert.False(c.IsChecked));
		plate.IsChecked = true;
		Assert.All([copy, capPlate], c => Assert.True(c.IsChecked));
		vm.Hide(plate);
		Assert.Equal([beam, cap], asm.Children);
		Assert.All([copy, capPlate], c => Assert.True(c.IsHidden && c.IsChecked == false));
	}

	[Fact]
	public void Isolate_ticks_one_subtree_and_Unisolate_puts_the_ticks_back()
	{
		var vm = Load();
		var (beam, copy) = (vm.AllNodes[3], vm.AllNodes[2]);
		copy.IsChecked = false;
		// The copy is unticked before ticks are recorded, so that change is not in the list.
		var ticks = Ticks(vm);
		var raised = new List<string>();
		vm.PropertyChanged += (_, e) => raised.Add($"{e.PropertyName} {vm.IsolatedNode?.Name} {vm.IsIsolated}");

		Assert.True(vm.Isolate(beam));
		// A second Isolate of the same node changes nothing and returns false.
		Assert.False(vm.Isolate(beam));
		// Only nodes whose tick changes notify: the plate, CAP's plate, then CAP. The unticked
		// copy and BEAM do not notify.
		Assert.Equal(["PLATE=False isolating", "PLATE=False isolating", "CAP=False isolating"], ticks);   // ASM stays mixed
		Assert.Equal(["IsolatedNode BEAM True", "IsIsolated BEAM True"], raised);
		Assert.Equal("1 part shown: BEAM | isolated: BEAM", SceneSelection.Describe(SceneSelection.For(vm)));
		Assert.True(vm.Unisolate());
		// Unisolate restores the ticks from before isolation, so the copy stays unticked and ASM
		// mixed, which counts as true here.
		Assert.Equal([true, true, false, true, true, true], vm.AllNodes.Select(n => n.IsChecked == true || n.IsChecked == null && n.IsAssembly));
		Assert.Equal("PLATE=True isolating", ticks[3]);
		Assert.False(vm.ChangingIsolation);
		Assert.False(vm.Unisolate());
		Assert.DoesNotContain(raised, r => r.StartsWith("Selected"));
	}

	[Fact]
	public void Rename_changes_the_shown_name_but_not_the_name_in_the_file()
	{
		var vm = Load(sort: true);
		var (asm, plate) = (vm.AllNodes[0], vm.AllNodes[1]);

		// With sorting on, children are ordered by shown name.
		Assert.Equal(["BEAM", "CAP", "PLATE", "PLATE"], asm.Children.Select(c => c.Name));
		// Blank, unchanged and null names are refused with false; " Alpha " is trimmed before use.
		Assert.False(vm.Rename(plate, "  "));
		Assert.False(vm.Rename(plate, "PLATE"));
		Assert.False(vm.Rename(plate, null));
		Assert.True(vm.Rename(plate, " Alpha "));
		Assert.Equal(("Alpha", "PLATE"), (plate.Name, plate.FileName));
		Assert.Equal(["Alpha", "BEAM", "CAP", "PLATE"], asm.Children.Select(c => c.Name));
		// The description keeps file order, not the sorted order of the tree.
		Assert.Equal("4 parts shown: Alpha; PLATE; BEAM; PLATE", SceneSelection.Describe(SceneSelection.For(vm)));
	}

	[Fact]
	public void An_export_face_is_chosen_for_every_copy_and_highlighted()
	{
		var vm = Load();
		var (plate, copy, beam) = (vm.AllNodes[1], vm.AllNodes[2], vm.AllNodes[3]);
		var faces = new FaceSelection(vm);
		var highlights = new ExportFaceHighlights();
		vm.Selected = plate;

		// Start takes the part from vm.Selected.
		faces.Start();
		Assert.Same(plate, faces.Part);
		Assert.False(faces.IsChosen);
		Assert.Equal([plate], SceneSelection.For(vm, faces).Parts);
		faces.PickFace(8);                                              // a hole wall
		Assert.Equal(ExportFaces.NotFlatText, faces.Notice);
		faces.PickFaceAt(new Vec3(100, 50, 0));                         // the bottom face
		Assert.Null(faces.Notice);
		// The chosen face is stored under the part name, so every PLATE copy uses face 0.
		Assert.Equal(0, vm.Model!.ExportFaces.Chosen("PLATE"));
		Assert.Same(plate, faces.End());

		var marked = highlights.For(vm, [plate, copy, beam], showAll: true, faces);
		// The plate's copy takes face 0 through its shared name.
		Assert.Equal([(plate, 0), (copy, 0), (beam, 4)], marked);     // the beam's default: its larger side further along Y
		Assert.Equal("Show Export Faces on · 3 export faces highlighted red", ExportFaceHighlights.Caption(marked.Count));
	}
}
