// Compile stand-in for the AvalonDock docking library (not served by the package registry): the
// manager shows every docked content of its layout as one tab and keeps the active content selected.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using AvalonDock.Controls;
using AvalonDock.Layout;

[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock")]
[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock.Layout")]
[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock.Controls")]

namespace AvalonDock;

public class DockingManager : ContentControl
{
	private readonly TabControl tabs = new();
	private LayoutRoot layout = null!;
	private bool refreshQueued, refreshing;

	public DockingManager()
	{
		Content = tabs;
		tabs.SelectionChanged += TabSelected;
		Layout = new LayoutRoot();
	}

	public LayoutRoot Layout
	{
		get => layout;
		set
		{
			if (layout != null)
			{
				layout.Updated -= TreeUpdated;
				layout.ActiveContentChanged -= LayoutActiveContentChanged;
			}
			layout = value;
			layout.Updated += TreeUpdated;
			layout.ActiveContentChanged += LayoutActiveContentChanged;
			Refresh();
			ActiveContentChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Always empty in this stub, since nothing floats. AvalonDock lists the floating window
	/// controls it has open.
	/// </summary>
	public IEnumerable<LayoutFloatingWindowControl> FloatingWindows => [];

#pragma warning disable CS0067 // the stand-in never floats content
	public event EventHandler<ContentFloatingEventArgs>? ContentFloating;
	public event EventHandler<ContentDockedEventArgs>? ContentDocked;
	public event EventHandler<LayoutFloatingWindowControlCreatedEventArgs>? LayoutFloatingWindowControlCreated;
#pragma warning restore CS0067
	public event EventHandler<DocumentClosingEventArgs>? DocumentClosing;
	public event EventHandler<AnchorableClosingEventArgs>? AnchorableClosing;
	public event EventHandler<AnchorableHidingEventArgs>? AnchorableHiding;
	public event EventHandler? ActiveContentChanged;

	private void LayoutActiveContentChanged(object? sender, EventArgs e) => ActiveContentChanged?.Invoke(this, EventArgs.Empty);

	/// <summary>Changes arrive in bursts, so the tabs are rebuilt once per dispatcher pass.</summary>
	private void TreeUpdated(object? sender, EventArgs e)
	{
		if (refreshQueued || refreshing)
			return;
		refreshQueued = true;
		Dispatcher.BeginInvoke(new Action(() =>
		{
			refreshQueued = false;
			Refresh();
		}));
	}

	/// <summary>
	/// Rebuilds the tabs when the docked contents or their views changed; otherwise only titles and
	/// the selection are brought up to date, so a view keeps its focus while the layout changes.
	/// </summary>
	private void Refresh()
	{
		refreshing = true;
		try
		{
			var contents = layout.RootPanel.Descendents().OfType<LayoutContent>().ToArray();
			var same = contents.Length == tabs.Items.Count && contents.Select((content, index) => tabs.Items[index] is TabItem { Tag: LayoutContent shown } item
				&& shown == content && item.Content == content.Content).All(match => match);
			if (!same)
			{
				foreach (TabItem old in tabs.Items)
					old.Content = null;
				tabs.Items.Clear();
				// A view can stand in one tab only; a second content naming the same view shows empty.
				var views = new HashSet<object>(ReferenceEqualityComparer.Instance);
				foreach (var content in contents)
					tabs.Items.Add(new TabItem { Content = content.Content is { } view && views.Add(view) ? view : null, Tag = content });
			}
			foreach (TabItem item in tabs.Items)
			{
				var content = (LayoutContent)item.Tag;
				item.Header = CreateHeader(content);
				if (content == layout.ActiveContent)
					tabs.SelectedItem = item;
			}
			if (tabs.SelectedItem == null && tabs.Items.Count > 0)
				tabs.SelectedIndex = 0;
		}
		finally
		{
			refreshing = false;
		}
	}

	private object CreateHeader(LayoutContent content)
	{
		var header = new StackPanel { Orientation = Orientation.Horizontal };
		header.Children.Add(new TextBlock { Text = content.Title ?? content.ContentId, VerticalAlignment = VerticalAlignment.Center });
		if (content.CanClose)
		{
			var close = new Button { Content = "×", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(3, 0, 3, 0) };
			close.Click += (_, _) => Close(content);
			header.Children.Add(close);
		}
		return header;
	}

	/// <summary>A document leaves the layout; a tool is hidden, as AvalonDock does unless a handler cancels.</summary>
	private void Close(LayoutContent content)
	{
		// AvalonDock also raises DocumentClosed after a document is removed; this stub has no such
		// event.
		if (content is LayoutDocument document)
		{
			var closing = new DocumentClosingEventArgs(document);
			DocumentClosing?.Invoke(this, closing);
			if (!closing.Cancel)
				document.Parent?.RemoveChild(document);
		}
		else if (content is LayoutAnchorable anchorable)
		{
			var closing = new AnchorableClosingEventArgs(anchorable);
			AnchorableClosing?.Invoke(this, closing);
			if (closing.Cancel)
				return;
			var hiding = new AnchorableHidingEventArgs(anchorable);
			AnchorableHiding?.Invoke(this, hiding);
			if (!hiding.Cancel)
				anchorable.Hide();
		}
	}

	private void TabSelected(object sender, SelectionChangedEventArgs e)
	{
		if (!refreshing && e.Source == tabs && tabs.SelectedItem is TabItem { Tag: LayoutContent content })
			content.IsActive = true;
	}
}

public sealed class ContentFloatingEventArgs(LayoutContent content) : EventArgs
{
	public LayoutContent Content { get; } = content;
}

public sealed class ContentDockedEventArgs(LayoutContent content) : EventArgs
{
	public LayoutContent Content { get; } = content;
}

public sealed class LayoutFloatingWindowControlCreatedEventArgs(LayoutFloatingWindowControl control) : EventArgs
{
	public LayoutFloatingWindowControl LayoutFloatingWindowControl { get; } = control;
}

public sealed class DocumentClosingEventArgs(LayoutDocument document) : CancelEventArgs
{
	public LayoutDocument Document { get; } = document;
}

public sealed class AnchorableClosingEventArgs(LayoutAnchorable anchorable) : CancelEventArgs
{
	public LayoutAnchorable Anchorable { get; } = anchorable;
}

public sealed class AnchorableHidingEventArgs(LayoutAnchorable anchorable) : CancelEventArgs
{
	public LayoutAnchorable Anchorable { get; } = anchorable;
}
