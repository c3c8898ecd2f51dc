// Compile stand-in for the AvalonDock docking library (not served by the package registry): the
// layout model. Elements hold their children and parent; hidden tools wait in LayoutRoot.Hidden.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace AvalonDock.Layout;

public interface ILayoutElement : INotifyPropertyChanged
{
	ILayoutContainer? Parent { get; }
	LayoutRoot? Root { get; }
}

public interface ILayoutContainer : ILayoutElement
{
	IEnumerable<ILayoutElement> Children { get; }
	void RemoveChild(ILayoutElement element);
}

/// <summary>An element that can stand in a LayoutPanel.</summary>
public interface ILayoutPanelElement : ILayoutElement
{
}

public enum AnchorableShowStrategy { Most = 0, Left = 1, Right = 2, Top = 4, Bottom = 8 }

public abstract class LayoutElement : ILayoutElement
{
	private ILayoutContainer? parent;

	public event PropertyChangedEventHandler? PropertyChanged;

	public ILayoutContainer? Parent
	{
		get => parent;
		internal set { if (parent != value) { parent = value; OnPropertyChanged(); } }
	}

	public LayoutRoot? Root
	{
		get
		{
			ILayoutElement? item = this;
			while (item != null && item is not LayoutRoot)
				item = item.Parent;
			return item as LayoutRoot;
		}
	}

	protected void OnPropertyChanged([CallerMemberName] string? name = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		Root?.OnTreeChanged();
	}

	protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
			return false;
		field = value;
		OnPropertyChanged(name);
		return true;
	}
}

/// <summary>Children whose Parent follows the collection they stand in.</summary>
public sealed class LayoutChildren<T>(ILayoutContainer owner) : ObservableCollection<T> where T : class, ILayoutElement
{
	protected override void InsertItem(int index, T item)
	{
		if (item.Parent is { } old && old != owner)
			old.RemoveChild(item);
		base.InsertItem(index, item);
		((LayoutElement)(object)item).Parent = owner;
		owner.Root?.OnTreeChanged();
	}

	protected override void RemoveItem(int index)
	{
		var item = this[index];
		base.RemoveItem(index);
		((LayoutElement)(object)item).Parent = null;
		owner.Root?.OnTreeChanged();
	}

	protected override void SetItem(int index, T item)
	{
		RemoveItem(index);
		InsertItem(index, item);
	}

	protected override void ClearItems()
	{
		while (Count > 0)
			RemoveItem(Count - 1);
	}
}

public abstract class LayoutGroup<T> : LayoutElement, ILayoutContainer where T : class, ILayoutElement
{
	protected LayoutGroup() => Children = new(this);

	public LayoutChildren<T> Children { get; }

	IEnumerable<ILayoutElement> ILayoutContainer.Children => Children;

	public void RemoveChild(ILayoutElement element)
	{
		if (element is T item)
			Children.Remove(item);
	}

	internal void AddChild(ILayoutElement element)
	{
		if (element is T item)
			Children.Add(item);
	}
}

internal interface ILayoutPositionable
{
	GridLength DockWidth { get; set; }
	GridLength DockHeight { get; set; }
	double DockMinWidth { get; set; }
	double DockMinHeight { get; set; }
	void AddChild(ILayoutElement element);
}

public abstract class LayoutPositionableGroup<T> : LayoutGroup<T>, ILayoutPositionable where T : class, ILayoutElement
{
	private GridLength dockWidth = new(1, GridUnitType.Star), dockHeight = new(1, GridUnitType.Star);
	private double dockMinWidth = 25, dockMinHeight = 25, floatingWidth, floatingHeight;
	private bool isMaximized;

	public GridLength DockWidth { get => dockWidth; set => Set(ref dockWidth, value); }
	public GridLength DockHeight { get => dockHeight; set => Set(ref dockHeight, value); }
	public double DockMinWidth { get => dockMinWidth; set => Set(ref dockMinWidth, value); }
	public double DockMinHeight { get => dockMinHeight; set => Set(ref dockMinHeight, value); }
	public double FloatingWidth { get => floatingWidth; set => Set(ref floatingWidth, value); }
	public double FloatingHeight { get => floatingHeight; set => Set(ref floatingHeight, value); }
	public bool IsMaximized { get => isMaximized; set => Set(ref isMaximized, value); }

	void ILayoutPositionable.AddChild(ILayoutElement element) => AddChild(element);
}

public abstract class LayoutOrientableGroup<T> : LayoutPositionableGroup<T> where T : class, ILayoutElement
{
	private Orientation orientation;

	public Orientation Orientation { get => orientation; set => Set(ref orientation, value); }
}

public sealed class LayoutPanel : LayoutOrientableGroup<ILayoutPanelElement>, ILayoutPanelElement
{
}

public sealed class LayoutDocumentPane : LayoutPositionableGroup<LayoutContent>, ILayoutPanelElement
{
}

public sealed class LayoutDocumentPaneGroup : LayoutOrientableGroup<LayoutDocumentPane>, ILayoutPanelElement
{
}

public sealed class LayoutAnchorablePane : LayoutPositionableGroup<LayoutAnchorable>, ILayoutPanelElement
{
}

public sealed class LayoutAnchorablePaneGroup : LayoutOrientableGroup<LayoutAnchorablePane>, ILayoutPanelElement
{
}

/// <summary>A window holding floated content. The stand-in never floats content.</summary>
public abstract class LayoutFloatingWindow : LayoutGroup<ILayoutElement>
{
}

public abstract class LayoutContent : LayoutElement
{
	private string contentId = "";
	private string? title;
	private object? content;
	private bool isSelected, isMaximized, canClose = true, canFloat = true, canMove = true;
	private double floatingWidth, floatingHeight, floatingLeft, floatingTop;

	public string ContentId { get => contentId; set => Set(ref contentId, value); }
	public string? Title { get => title; set => Set(ref title, value); }
	public object? Content { get => content; set => Set(ref content, value); }
	public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }
	public bool IsMaximized { get => isMaximized; set => Set(ref isMaximized, value); }
	public bool CanClose { get => canClose; set => Set(ref canClose, value); }
	public bool CanFloat { get => canFloat; set => Set(ref canFloat, value); }
	public bool CanMove { get => canMove; set => Set(ref canMove, value); }
	public double FloatingWidth { get => floatingWidth; set => Set(ref floatingWidth, value); }
	public double FloatingHeight { get => floatingHeight; set => Set(ref floatingHeight, value); }
	public double FloatingLeft { get => floatingLeft; set => Set(ref floatingLeft, value); }
	public double FloatingTop { get => floatingTop; set => Set(ref floatingTop, value); }
	public bool IsFloating => this.FindParent<LayoutFloatingWindow>() != null;

	/// <summary>Activating content makes it the root's active content.</summary>
	public bool IsActive
	{
		get => Root?.ActiveContent == this;
		set
		{
			if (Root is not { } root)
				return;
			if (value)
				root.ActiveContent = this;
			else if (root.ActiveContent == this)
				root.ActiveContent = null;
			OnPropertyChanged();
		}
	}
}

public sealed class LayoutDocument : LayoutContent
{
}

public sealed class LayoutAnchorable : LayoutContent
{
	private double autoHideWidth, autoHideHeight;
	private bool isAutoHidden, canHide = true, canAutoHide = true, canDockAsTabbedDocument = true;
	private ILayoutContainer? previousContainer;

	public double AutoHideWidth { get => autoHideWidth; set => Set(ref autoHideWidth, value); }
	public double AutoHideHeight { get => autoHideHeight; set => Set(ref autoHideHeight, value); }
	public bool CanHide { get => canHide; set => Set(ref canHide, value); }
	public bool CanAutoHide { get => canAutoHide; set => Set(ref canAutoHide, value); }
	public bool CanDockAsTabbedDocument { get => canDockAsTabbedDocument; set => Set(ref canDockAsTabbedDocument, value); }
	public bool IsAutoHidden => isAutoHidden;
	public bool IsHidden => Parent is LayoutRoot;

	/// <summary>
	/// In this stub only the flag flips and PropertyChanged fires. AvalonDock moves the tool out of
	/// its pane into an anchor side.
	/// </summary>
	public void ToggleAutoHide()
	{
		isAutoHidden = !isAutoHidden;
		OnPropertyChanged(nameof(IsAutoHidden));
	}

	/// <summary>Moves the tool into the root's hidden list, remembering the pane it left.</summary>
	public void Hide()
	{
		if (IsHidden || Root is not { } root)
			return;
		previousContainer = Parent;
		Parent?.RemoveChild(this);
		root.Hidden.Add(this);
		OnPropertyChanged(nameof(IsHidden));
	}

	/// <summary>Puts a hidden tool back into the pane it left, or beside the layout when that pane is gone.</summary>
	public void Show()
	{
		if (Parent is not LayoutRoot root)
			return;
		root.Hidden.Remove(this);
		if (previousContainer is LayoutAnchorablePane pane && pane.Root == root)
			pane.Children.Add(this);
		else
			AddTo(root, AnchorableShowStrategy.Right);
		IsSelected = true;
		OnPropertyChanged(nameof(IsHidden));
	}

	public void AddToLayout(DockingManager manager, AnchorableShowStrategy strategy) => AddTo(manager.Layout, strategy);

	private void AddTo(LayoutRoot root, AnchorableShowStrategy strategy)
	{
		var pane = new LayoutAnchorablePane();
		pane.Children.Add(this);
		// Left and Top put the new pane first in the root panel, and every other strategy appends
		// it, whatever the panel's orientation. AvalonDock docks the tool along the named side of
		// the layout.
		if (strategy is AnchorableShowStrategy.Left or AnchorableShowStrategy.Top)
			root.RootPanel.Children.Insert(0, pane);
		else
			root.RootPanel.Children.Add(pane);
	}

	/// <summary>Docks floating content back; the stand-in keeps all content docked.</summary>
	public void Dock()
	{
		// This clears only the auto-hidden flag.
		if (isAutoHidden)
			ToggleAutoHide();
	}
}

public sealed class LayoutRoot : LayoutElement, ILayoutContainer
{
	private LayoutPanel rootPanel = null!;
	private LayoutContent? activeContent;

	public LayoutRoot()
	{
		Hidden = new(this);
		RootPanel = new LayoutPanel();
	}

	public LayoutPanel RootPanel
	{
		get => rootPanel;
		set
		{
			if (rootPanel != null)
				rootPanel.Parent = null;
			rootPanel = value;
			if (value.Parent is { } old && old != this)
				old.RemoveChild(value);
			value.Parent = this;
			OnPropertyChanged();
		}
	}

	public LayoutChildren<LayoutAnchorable> Hidden { get; }

	public LayoutContent? ActiveContent
	{
		get => activeContent;
		set
		{
			if (activeContent == value)
				return;
			activeContent = value;
			if (value != null)
				value.IsSelected = true;
			OnPropertyChanged();
			ActiveContentChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// In this stub the root's children are only the root panel and the hidden tools. AvalonDock's
	/// root also holds its four anchor sides and its floating windows.
	/// </summary>
	public IEnumerable<ILayoutElement> Children => [rootPanel, .. Hidden];

	internal event EventHandler? ActiveContentChanged;

	/// <summary>Raised after any change below the root, so the manager can redraw.</summary>
	internal event EventHandler? Updated;

	internal void OnTreeChanged() => Updated?.Invoke(this, EventArgs.Empty);

	public void RemoveChild(ILayoutElement element)
	{
		if (element is LayoutAnchorable anchorable)
			Hidden.Remove(anchorable);
	}

	/// <summary>Drops panes and groups left empty, keeping the root panel and one document pane.</summary>
	public void CollectGarbage()
	{
		bool removed;
		do
		{
			removed = false;
			foreach (var group in this.Descendents().OfType<ILayoutContainer>().Where(e => e is not LayoutRoot && e != rootPanel).ToArray())
			{
				if (group.Children.Any() || group.Parent == null)
					continue;
				if (group is LayoutDocumentPane && this.Descendents().OfType<LayoutDocumentPane>().Count() == 1)
					continue;
				group.Parent.RemoveChild(group);
				removed = true;
			}
		}
		while (removed);
		if (ActiveContent?.Root != this)
			ActiveContent = null;
	}
}

public static class LayoutExtensions
{
	public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
	{
		if (element is not ILayoutContainer container)
			yield break;
		foreach (var child in container.Children)
		{
			yield return child;
			foreach (var item in child.Descendents())
				yield return item;
		}
	}

	public static T? FindParent<T>(this ILayoutElement element) where T : class
	{
		for (var parent = element.Parent; parent != null; parent = parent.Parent)
			if (parent is T found)
				return found;
		return null;
	}
}
