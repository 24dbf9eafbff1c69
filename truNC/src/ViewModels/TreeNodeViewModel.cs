/*
 * One row of the assembly tree: the model node it stands for, its display name, its tick and the
 * flags the tree binds to. The tree itself is worked by MainViewModel, which builds every node once
 * when a file is loaded: ticking a node asks the view model, which ticks the node's parts, works
 * out each assembly's tick from its children (true, false or null when mixed) and raises
 * "IsChecked" for every node that changed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using truNC.Model;

namespace truNC.ViewModels;

/// <summary>A node of the assembly tree as the window shows it.</summary>
public sealed class TreeNodeViewModel : INotifyPropertyChanged
{
    readonly MainViewModel _owner;
    string _name;
    bool _isHidden, _isSelected, _isExpanded, _isRenaming;

    internal TreeNodeViewModel(MainViewModel owner, AssemblyNode node, TreeNodeViewModel? parent)
    {
        _owner = owner;
        Node = node;
        Parent = parent;
        _name = node.Name;
    }

    public AssemblyNode Node { get; }

    /// <summary>The name in the file, which export faces are stored under; Rename leaves it alone.</summary>
    public string FileName => Node.Name;

    public TreeNodeViewModel? Parent { get; }

    public bool IsAssembly => Node.Kind == NodeKind.Assembly;

    /// <summary>The name shown and exported; changed through MainViewModel.Rename.</summary>
    public string Name
    {
        get => _name;
        internal set { _name = value; Raise(nameof(Name)); }
    }

    /// <summary>A part is ticked or not; an assembly is null when its children are mixed.</summary>
    public bool? IsChecked
    {
        get => Tick;
        // The box's value is a request: the view model may refuse it (a hidden part), and raises
        // IsChecked either way, so the box shows the stored tick.
        set => _owner.Check(this, value);
    }

    /// <summary>The stored tick, set by the view model only.</summary>
    internal bool? Tick { get; set; } = true;

    /// <summary>Greyed in the tree, unticked, not drawn and not exported.</summary>
    public bool IsHidden
    {
        get => _isHidden;
        internal set { if (_isHidden != value) { _isHidden = value; Raise(nameof(IsHidden)); } }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; Raise(nameof(IsSelected)); } }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set { if (_isExpanded != value) { _isExpanded = value; Raise(nameof(IsExpanded)); } }
    }

    public bool IsRenaming
    {
        get => _isRenaming;
        set { if (_isRenaming != value) { _isRenaming = value; Raise(nameof(IsRenaming)); } }
    }

    /// <summary>Every child in the file, in file order, listed or not.</summary>
    internal List<TreeNodeViewModel> AllChildren { get; } = [];

    /// <summary>The children the tree lists, in display order.</summary>
    public ObservableCollection<TreeNodeViewModel> Children { get; } = [];

    /// <summary>The other copies of this part that Hide Duplicates leaves out of the tree.</summary>
    public IEnumerable<TreeNodeViewModel> HiddenCopies => Copies;
    internal List<TreeNodeViewModel> Copies { get; } = [];

    /// <summary>This node, then every node below it in file order, listed or not.</summary>
    public IEnumerable<TreeNodeViewModel> SelfAndDescendants()
    {
        yield return this;
        foreach (var child in AllChildren)
            foreach (var node in child.SelfAndDescendants())
                yield return node;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Raise(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
