/*
 * The assembly tree of one open file. Load builds one node per model node, in file order, all
 * ticked, and the nodes stay the same objects from then on: hiding, sorting and Hide Duplicates
 * only change which of them the tree lists (Roots and each node's Children) and in what order.
 * Ticks are worked out in one place, SetTicks: it sets the parts, unticks hidden ones unless hidden
 * parts may be exported, works out every assembly from its children, and raises "IsChecked" for
 * every node whose tick changed, once all ticks are final. Isolate ticks one subtree alone and
 * Unisolate puts the earlier ticks back, both with ChangingIsolation set, so the window redraws
 * once.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using truNC.Model;

namespace truNC.ViewModels;

/// <summary>The tree of one file, with its ticks, hidden parts, isolation and selection.</summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    List<TreeNodeViewModel> _all = [];
    bool _sortTree, _showHidden, _allowHiddenExport, _hideDuplicates;
    TreeNodeViewModel? _selected;
    /// <summary>Each copy Hide Duplicates leaves out, with the copy the tree shows for it.</summary>
    readonly Dictionary<TreeNodeViewModel, TreeNodeViewModel> _shownFor = [];
    /// <summary>The ticks before Isolate, for Unisolate.</summary>
    List<(TreeNodeViewModel Node, bool Tick)> _beforeIsolate = [];

    public CadModel? Model { get; private set; }

    public bool HasFile => Model != null;

    /// <summary>The file on screen and how many parts it has, for the status bar.</summary>
    public string FileStatusText => Model == null ? ""
        : $"{Path.GetFileName(Model.Path)}: {Count(_all.Count(n => !n.IsAssembly), "part")}";

    /// <summary>The top-level nodes the tree lists.</summary>
    public ObservableCollection<TreeNodeViewModel> Roots { get; } = [];

    /// <summary>Every node of the file in file order, listed or not.</summary>
    public IReadOnlyList<TreeNodeViewModel> AllNodes => _all;

    public TreeNodeViewModel? Selected
    {
        get => _selected;
        set
        {
            if (ReferenceEquals(_selected, value)) return;
            _selected = value;
            Raise(nameof(Selected));
        }
    }

    /// <summary>Lists every node's children by name instead of in file order.</summary>
    public bool SortTree
    {
        get => _sortTree;
        set { if (_sortTree != value) { _sortTree = value; Relist(); Raise(nameof(SortTree)); } }
    }

    /// <summary>Lists the hidden nodes too, greyed.</summary>
    public bool ShowHidden
    {
        get => _showHidden;
        set { if (_showHidden != value) { _showHidden = value; Relist(); Raise(nameof(ShowHidden)); } }
    }

    /// <summary>Hidden nodes may stay ticked, and are then exported though not drawn.</summary>
    public bool AllowHiddenExport
    {
        get => _allowHiddenExport;
        set
        {
            _allowHiddenExport = value;
            // Nothing new to tick: SetTicks still applies its hidden rule, so turning this off
            // unticks every hidden part that was ticked while it was on.
            if (!value) SetTicks([]);
        }
    }

    /// <summary>Lists one copy of each group of duplicates; the others become its HiddenCopies.</summary>
    public bool HideDuplicates
    {
        get => _hideDuplicates;
        set { _hideDuplicates = value; Relist(); }
    }

    public TreeNodeViewModel? IsolatedNode { get; private set; }

    public bool IsIsolated => IsolatedNode != null;

    /// <summary>True while Isolate or Unisolate changes the ticks.</summary>
    public bool ChangingIsolation { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Builds the tree of the model, every part ticked.</summary>
    public void Load(CadModel model)
    {
        Model = model;
        _all = [];
        void Add(AssemblyNode node, TreeNodeViewModel? parent)
        {
            var vm = new TreeNodeViewModel(this, node, parent);
            _all.Add(vm);
            parent?.AllChildren.Add(vm);
            foreach (var child in node.Children) Add(child, vm);
        }
        foreach (var root in model.Roots) Add(root, null);
        Relist();
        Raise(nameof(Model));
        Raise(nameof(HasFile));
        Raise(nameof(FileStatusText));
    }

    /// <summary>Hides every node the file marks hidden.</summary>
    public void HideFromFile() => Hide(_all.Where(n => n.Node.HiddenInFile));

    public void Hide(TreeNodeViewModel node) => Hide(WithCopies(node));

    public void Unhide(TreeNodeViewModel node)
    {
        foreach (var n in node.SelfAndDescendants()) n.IsHidden = false;
        Relist();
    }

    void Hide(IEnumerable<TreeNodeViewModel> nodes)
    {
        // Hiding an assembly hides everything below it, and each hidden part loses its tick; a
        // later Unhide leaves the tick off, for the user to give back.
        var subtree = nodes.SelectMany(n => n.SelfAndDescendants()).ToList();
        foreach (var n in subtree) n.IsHidden = true;
        SetTicks(subtree.Select(n => (n, false)));
        Relist();
    }

    public void ExpandAll() { foreach (var n in _all) n.IsExpanded = true; }

    public void CollapseAll() { foreach (var n in _all) n.IsExpanded = false; }

    public void CheckAll() => SetTicks(_all.Select(n => (n, true)));

    public void UncheckAll() => SetTicks(_all.Select(n => (n, false)));

    /// <summary>Ticks the node's subtree alone; false when nothing changed.</summary>
    public bool Isolate(TreeNodeViewModel node)
    {
        if (IsIsolated) return false;
        ChangingIsolation = true;
        // Only the parts' ticks are kept: Unisolate hands them back to SetTicks, which works the
        // assemblies out from them again, mixed ones included.
        _beforeIsolate = _all.Where(Leaf).Select(n => (n, n.Tick == true)).ToList();
        var inside = node.SelfAndDescendants().ToHashSet();
        SetTicks(_all.Select(n => (n, inside.Contains(n))));
        IsolatedNode = node;
        ChangingIsolation = false;
        Raise(nameof(IsolatedNode));
        Raise(nameof(IsIsolated));
        return true;
    }

    /// <summary>Puts back the ticks from before Isolate; false when nothing is isolated.</summary>
    public bool Unisolate()
    {
        if (!IsIsolated) return false;
        ChangingIsolation = true;
        SetTicks(_beforeIsolate);
        IsolatedNode = null;
        ChangingIsolation = false;
        Raise(nameof(IsolatedNode));
        Raise(nameof(IsIsolated));
        return true;
    }

    /// <summary>Renames the node; false for a blank or unchanged name.</summary>
    public bool Rename(TreeNodeViewModel node, string? newName)
    {
        var name = newName?.Trim();
        if (string.IsNullOrEmpty(name) || name == node.Name) return false;
        node.Name = name;
        // Relisted, since the new name may sort elsewhere and join or leave a group of duplicates.
        Relist();
        return true;
    }

    /// <summary>The node the tree shows for a part: the part, or the copy standing for it; null when neither is listed.</summary>
    public TreeNodeViewModel? ShownFor(TreeNodeViewModel part)
    {
        if (_shownFor.TryGetValue(part, out var shown)) return shown;
        for (var n = part; n != null; n = n.Parent)
            if (!Listed(n)) return null;
        return part;
    }

    /// <summary>A tick from the tree's box: parts below an assembly take it; null is ignored.</summary>
    internal void Check(TreeNodeViewModel node, bool? value)
    {
        if (value is bool on) SetTicks(WithCopies(node).Select(n => (n, on)), raise: node);
    }

    /// <summary>
    /// The node's subtree and every copy a row in it stands for under Hide Duplicates, which
    /// takes the row's tick or Hide too: unticking the one POST row listed for three posts
    /// unticks all three.
    /// </summary>
    static IEnumerable<TreeNodeViewModel> WithCopies(TreeNodeViewModel node) =>
        node.SelfAndDescendants().SelectMany(n => n.Copies.Prepend(n)).ToList();

    /// <summary>
    /// Sets the ticks of the given nodes without children of their own; a hidden one stays
    /// unticked unless hidden parts may be exported. Then every assembly takes its children's tick,
    /// and "IsChecked" is raised for each node that changed (and for <paramref name="raise"/>, so
    /// a refused box snaps back).
    /// </summary>
    void SetTicks(IEnumerable<(TreeNodeViewModel Node, bool Tick)> ticks, TreeNodeViewModel? raise = null)
    {
        var changed = new List<TreeNodeViewModel>();
        void Store(TreeNodeViewModel n, bool? tick)
        {
            if (n.Tick == tick) return;
            n.Tick = tick;
            changed.Add(n);
        }
        // Only parts hold a tick of their own; a tick given to an assembly arrives here as ticks for
        // its parts. A hidden part takes no tick unless hidden parts may be exported.
        foreach (var (n, tick) in ticks.Where(t => Leaf(t.Node)))
            Store(n, tick && !(n.IsHidden && !AllowHiddenExport));
        // Hidden parts outside the given ticks are checked too, for the call that turns
        // AllowHiddenExport off.
        foreach (var n in _all.Where(Leaf).Where(n => n.IsHidden && n.Tick == true && !AllowHiddenExport))
            Store(n, false);
        // Children come after their parent in file order, so going backwards settles them first:
        // an assembly is ticked when all its children are, unticked when none is, else null.
        for (int i = _all.Count - 1; i >= 0; i--)
        {
            var a = _all[i];
            if (Leaf(a)) continue;
            Store(a, a.AllChildren.All(c => c.Tick == true) ? true : a.AllChildren.All(c => c.Tick == false) ? false : null);
        }
        if (raise != null && !changed.Contains(raise)) changed.Add(raise);
        foreach (var n in changed) n.Raise(nameof(TreeNodeViewModel.IsChecked));
    }

    static bool Leaf(TreeNodeViewModel n) => n.AllChildren.Count == 0;

    /// <summary>
    /// Lists the nodes again: the hidden ones only with ShowHidden, one copy of each group of
    /// duplicates with HideDuplicates, sorted by name with SortTree.
    /// </summary>
    void Relist()
    {
        // The duplicates map is rebuilt on every relisting, since hiding, unhiding or renaming a part
        // changes its groups (Find leaves hidden parts out and matches by the shown name). The first
        // copy of a group in file order is listed and every other copy maps to it: three posts give
        // one POST row, with the other two as its Copies.
        _shownFor.Clear();
        foreach (var n in _all) n.Copies.Clear();
        if (HideDuplicates)
            foreach (var group in Duplicates.Find(this))
                foreach (var copy in group.Copies.Skip(1))
                {
                    _shownFor[copy] = group.Copies[0];
                    group.Copies[0].Copies.Add(copy);
                }
        Fill(Roots, _all.Where(n => n.Parent == null));
        foreach (var n in _all) Fill(n.Children, n.AllChildren);
    }

    void Fill(ObservableCollection<TreeNodeViewModel> list, IEnumerable<TreeNodeViewModel> nodes)
    {
        var listed = nodes.Where(Listed);
        if (SortTree) listed = listed.OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase);
        var wanted = listed.ToList();
        // An unchanged list is left alone, so the tree keeps its rows as they are.
        if (wanted.SequenceEqual(list)) return;
        list.Clear();
        foreach (var n in wanted) list.Add(n);
    }

    bool Listed(TreeNodeViewModel n) => !(n.IsHidden && !ShowHidden) && !_shownFor.ContainsKey(n);

    static string Count(int n, string what) => $"{n} {what}{(n == 1 ? "" : "s")}";

    void Raise(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
