/*
 * Hosts the main window's docking workspace of tool windows, program editors and extra documents.
 * Initialize registers every view and tool, builds the default arrangement through ResetLayout,
 * and starts a one-second timer that compares JSON snapshots of the layout to detect project
 * changes. Program documents are tracked in two mirrored dictionaries, and only the document
 * activated by ShowProgramDocument keeps a live editor bound to the view model, while the others
 * show a placeholder. Default sizes come from GetDefaultSize and are written into panes by
 * ApplyDefaultSizing, which is queued on the dispatcher after docking, floating or parent changes.
 * Saved layouts round-trip through XmlLayoutSerializer and a WorkspaceNode tree, which is
 * validated and clamped before it is restored.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using AvalonDock;
using AvalonDock.Controls;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

public sealed partial class DockWorkspaceView : UserControl, IDisposable
{
	/// <summary>
	/// Width in device-independent pixels, used both for the left watch pane's dock width in
	/// ResetLayout and for each watch window's default size.
	/// </summary>
	private const double FreeWatchDefaultWidth = 322;
	/// <summary>
	/// Tool ids that share the pane below the documents; when one of them is redocked,
	/// RestoreDefaultLocation reuses any docked pane that already holds one of these ids.
	/// </summary>
	private static readonly string[] BottomToolIds = ["output", "diagnostics", "communication"];
	/// <summary>
	/// Free-watch tool ids that share the leftmost pane; after a reset only the first of them stays
	/// visible.
	/// </summary>
	private static readonly string[] WatchToolIds = ["watch1", "watch2", "watch3", "watch4"];
	/// <summary>
	/// Window-procedure hooks installed on floating windows, kept so each can be removed when its
	/// window closes or when this view is disposed.
	/// </summary>
	private readonly Dictionary<AvalonDock.Controls.LayoutFloatingWindowControl, (HwndSource Source, HwndSourceHook Hook)> captionHooks = [];
	private readonly System.Windows.Threading.DispatcherTimer workspaceTimer = new() { Interval = TimeSpan.FromSeconds(1) };
	/// <summary>
	/// Tool anchorables by content id. After a saved layout is restored, the entries are replaced
	/// by the instances the serializer created, so references to the old objects go stale.
	/// </summary>
	private readonly Dictionary<string, LayoutAnchorable> tools = new(StringComparer.Ordinal);
	/// <summary>
	/// Content for every id the layout may hold: tools, "main", "comments", "batchMonitor" and
	/// "program:" ids. Deserialization, resets and redocking all take their content from here.
	/// </summary>
	private readonly Dictionary<string, FrameworkElement> views = new(StringComparer.Ordinal);
	/// <summary>
	/// Window-menu check items by tool id; RefreshMenu sets their check marks.
	/// </summary>
	private readonly Dictionary<string, MenuItem> menuItems = new(StringComparer.Ordinal);
	/// <summary>
	/// Program id to document and back; both maps must change together. The active program can be
	/// mapped onto mainDocument alongside another id, so callers use Values.Distinct() when they
	/// enumerate documents.
	/// </summary>
	private readonly Dictionary<Guid, LayoutDocument> programDocuments = [];
	private readonly Dictionary<LayoutDocument, Guid> documentPrograms = [];
	/// <summary>
	/// sizingQueued collapses repeated QueueDefaultSizing calls into one dispatcher callback;
	/// sizing stops ApplyDefaultSizing from re-entering through property changes that it triggers
	/// itself.
	/// </summary>
	private bool sizingQueued, sizing;
	/// <summary>
	/// Content id of a tab or title pressed once. ConfigureFloatingDefaults reads it, together with
	/// the grab offset, when a drag tears that content into a floating window.
	/// </summary>
	private string? dragContentId;
	private Point dragGrabPoint;
	/// <summary>
	/// JSON of the last captured layout; the timer reports a change only when a new capture differs
	/// from it.
	/// </summary>
	private string? lastWorkspaceKey;
	/// <summary>
	/// True after a saved layout was restored; it blocks default sizing so the saved pane sizes
	/// survive, until ResetLayout clears it.
	/// </summary>
	private bool preservedLayout;
	private MainWindowViewModel? workspace;
	/// <summary>
	/// mainDocument is the document that currently holds the live program editor; its content id is
	/// not always "main".
	/// </summary>
	private LayoutDocument? mainDocument, commentsDocument, batchMonitorDocument;
	/// <summary>
	/// Set while ShowProgramDocument switches programs, so the ActiveContentChanged raised by its
	/// own activation does not start a second switch.
	/// </summary>
	private bool activatingProgramDocument;
	private Window? owner;
	private KeyEventHandler? keyboardHandler;
	/// <summary>
	/// resetting mutes menu refresh, default sizing and close interception while the layout is
	/// rebuilt or deserialized.
	/// </summary>
	private bool disposed, resetting;

	public DockWorkspaceView() => InitializeComponent();

	/// <summary>
	/// Subscribes the events that trigger default sizing. Initialize calls it after mainDocument
	/// exists, and DisposeDefaultSizing removes every one of these subscriptions.
	/// </summary>
	private void InitializeDefaultSizing()
	{
		Manager.PreviewMouseLeftButtonDown += HeaderMouseDown;
		Manager.PreviewMouseLeftButtonUp += HeaderMouseUp;
		Manager.ContentFloating += BeforeFloating;
		Manager.ContentDocked += AfterDocked;
		Loaded += DefaultsLoaded;
		if (mainDocument != null)
			mainDocument.PropertyChanged += DocumentLayoutChanged;
	}

	/// <summary>
	/// Default size per content id. Example: with the manager measured at 1464x718 (also the
	/// fallbacks), the center width is 1464-230-278-18 = 938, so output gets 938x170, documents get
	/// 938x542 and instructions 278x467. Unknown ids throw ArgumentException.
	/// </summary>
	public Size GetDefaultSize(string id)
	{
		// Before the manager has been measured its actual size is zero or tiny, so fixed fallback
		// dimensions are used instead.
		var managerWidth = Manager.ActualWidth > 600 ? Manager.ActualWidth : 1464;
		var managerHeight = Manager.ActualHeight > 250 ? Manager.ActualHeight : 718;
		// The center width is what remains after the project column (230), the right column (278)
		// and 18 more, and it never drops below 300.
		var centerWidth = Math.Max(300, managerWidth - 230 - 278 - 18);
		return id switch
		{
			"project" => new(230, managerHeight),
			"instructions" => new(278, Math.Max(150, managerHeight - 251)),
			"properties" => new(278, 245),
			"output" or "diagnostics" or "communication" => new(centerWidth, 170),
			"watch1" or "watch2" or "watch3" or "watch4" => new(FreeWatchDefaultWidth, 240),
			"batchMonitor" or "main" or "comments" => new(centerWidth, Math.Max(220, managerHeight - 176)),
			_ when id.StartsWith("program:", StringComparison.Ordinal) => new(centerWidth, Math.Max(220, managerHeight - 176)),
			_ => throw new ArgumentException("Unknown workspace window.", nameof(id))
		};
	}

	private void DefaultsLoaded(object sender, RoutedEventArgs e) => QueueDefaultSizing();

	/// <summary>
	/// Only moves to another parent and changes of floating state trigger resizing; title or
	/// selection changes do not.
	/// </summary>
	private void DocumentLayoutChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName is nameof(ILayoutElement.Parent) or nameof(LayoutContent.IsFloating))
			QueueDefaultSizing();
	}

	/// <summary>
	/// Runs synchronously rather than queued, so the content's floating width and height are
	/// already set when it leaves its pane.
	/// </summary>
	private void BeforeFloating(object? sender, ContentFloatingEventArgs e)
	{
		ApplyDefaultSizing();
		SetFloatingSize(e.Content);
	}

	private void AfterDocked(object? sender, ContentDockedEventArgs e) => QueueDefaultSizing();

	/// <summary>
	/// At most one callback is pending at a time. It runs at Loaded priority, after pending layout
	/// and render work, and it is skipped once the view is disposed or while a reset is running.
	/// </summary>
	private void QueueDefaultSizing()
	{
		if (sizingQueued || disposed || sizing)
			return;
		sizingQueued = true;
		Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
		{
			// The flag is cleared before the checks, so a later request can queue again even when
			// this one is skipped during a reset.
			sizingQueued = false;
			if (!disposed && !resetting)
				ApplyDefaultSizing();
		}));
	}

	/// <summary>
	/// Copies the default size into the content's floating size and, for tools, into the auto-hide
	/// flyout size. An id unknown to GetDefaultSize throws ArgumentException.
	/// </summary>
	private void SetFloatingSize(LayoutContent item)
	{
		var size = GetDefaultSize(item.ContentId);
		item.FloatingWidth = size.Width;
		item.FloatingHeight = size.Height;
		item.IsMaximized = false;
		if (item is LayoutAnchorable tool)
		{
			tool.AutoHideWidth = size.Width;
			tool.AutoHideHeight = size.Height;
		}
	}

	/// <summary>
	/// Works in two passes. First every docked content gets its default floating size. Then every
	/// layout element that contains known content gets dock and floating sizes for its pane. The
	/// method does nothing while a saved layout is preserved, so restored sizes win.
	/// </summary>
	private void ApplyDefaultSizing()
	{
		if (sizing || resetting || preservedLayout || mainDocument == null)
			return;
		sizing = true;
		try
		{
			var main = new List<LayoutContent> { mainDocument };
			if (commentsDocument != null)
				main.Add(commentsDocument);
			if (batchMonitorDocument != null)
				main.Add(batchMonitorDocument);
			main.AddRange(tools.Values);
			foreach (var item in main)
				if (!item.IsFloating)
					SetFloatingSize(item);
			// Works on a snapshot, so size changes that alter the tree during the loop cannot
			// break the enumeration.
			foreach (var element in Manager.Layout.Descendents().ToArray())
			{
				var contents = element.Descendents().OfType<LayoutContent>().Where(c => views.ContainsKey(c.ContentId)).ToArray();
				if (contents.Length == 0)
					continue;
				// A pane takes the largest default among its contents. Example: a pane holding
				// output (938x170) and watch1 (322x240) gets 938x240.
				var size = new Size(contents.Max(c => GetDefaultSize(c.ContentId).Width), contents.Max(c => GetDefaultSize(c.ContentId).Height));
				// Any element that holds a document area stays star-sized in both directions, so
				// the editor takes whatever space is left.
				var hasDocument = element is LayoutDocumentPane || element.Descendents().OfType<LayoutDocumentPane>().Any() || contents.Any(c => c is LayoutDocument);
				var parentOrientation = element.Parent switch { LayoutPanel p => p.Orientation, LayoutAnchorablePaneGroup g => g.Orientation, LayoutDocumentPaneGroup g => g.Orientation, _ => (Orientation?)null };
				var width = new GridLength(1, GridUnitType.Star);
				// A fixed width applies only under a horizontal parent. It is capped at 40% of the
				// manager width but is at least 230. Example: watch1 (322) in a 700-wide manager
				// gets min(322, max(230, 280)) = 280.
				if (!hasDocument && parentOrientation == Orientation.Horizontal)
					width = new GridLength(Math.Min(size.Width, Math.Max(230, Manager.ActualWidth * .4)));
				// A fixed height applies only under a vertical parent, and never to the column
				// holding project or instructions, which fill their column's height.
				var height = !hasDocument && parentOrientation == Orientation.Vertical && !contents.Any(c => c.ContentId is "project" or "instructions") ? new GridLength(size.Height) : new GridLength(1, GridUnitType.Star);
				// Each concrete pane type gets its own case because SetPaneSize is generic over
				// the child type of LayoutPositionableGroup.
				switch (element)
				{
					case LayoutAnchorablePane pane:
						SetPaneSize(pane, size, width, height);
						break;
					case LayoutAnchorablePaneGroup pane:
						SetPaneSize(pane, size, width, height);
						break;
					case LayoutDocumentPane pane:
						SetPaneSize(pane, size, width, height);
						break;
					case LayoutDocumentPaneGroup pane:
						SetPaneSize(pane, size, width, height);
						break;
					case LayoutPanel pane:
						SetPaneSize(pane, size, width, height);
						break;
				}
			}
		}
		finally
		{
			sizing = false;
		}
	}

	/// <summary>
	/// Dock sizes drive the docked split; the floating sizes take effect if the pane is floated
	/// later.
	/// </summary>
	private static void SetPaneSize<T>(LayoutPositionableGroup<T> pane, Size size, GridLength width, GridLength height) where T : class, ILayoutElement
	{
		pane.DockWidth = width;
		pane.DockHeight = height;
		pane.FloatingWidth = size.Width;
		pane.FloatingHeight = size.Height;
		pane.IsMaximized = false;
	}

	/// <summary>
	/// Moves one content back to where ResetLayout would put it, without rebuilding the rest.
	/// Documents go to the first docked document pane. A tool goes to a docked pane of its group
	/// that is still in its default region, or else to a new pane inserted at that region's
	/// position. The call is ignored during import. Double-click on a header and the floating
	/// caption hook both call it.
	/// </summary>
	public void RestoreDefaultLocation(string id)
	{
		if (mainDocument == null || workspace?.IsImporting == true)
			return;
		LayoutContent content = id switch
		{
			"main" => mainDocument,
			"comments" => commentsDocument!,
			"batchMonitor" => batchMonitorDocument!,
			_ when id.StartsWith("program:", StringComparison.Ordinal) => programDocuments.Values.First(d => d.ContentId == id),
			_ => tools[id]
		};
		var layout = Manager.Layout;
		// An auto-hidden tool is first brought back out of the side bar before it is detached from
		// its parent.
		if (content is LayoutAnchorable tool && tool.IsAutoHidden)
			tool.ToggleAutoHide();
		content.Parent?.RemoveChild(content);
		// Document panes inside floating windows are skipped so the content lands in the main
		// window; if no docked pane exists, a new one is appended to the root panel.
		var documents = layout.Descendents().OfType<LayoutDocumentPane>().FirstOrDefault(p => p.FindParent<LayoutFloatingWindow>() == null);
		if (documents == null)
		{
			documents = new LayoutDocumentPane();
			layout.RootPanel.Children.Add(documents);
		}
		if (id is "main" or "comments" or "batchMonitor" || id.StartsWith("program:", StringComparison.Ordinal))
			documents.Children.Add((LayoutDocument)content);
		else
		{
			// Tools of one group share a pane, so a docked pane that holds any sibling in the
			// right region is reused.
			string[] group = id switch { "output" or "diagnostics" or "communication" => BottomToolIds, "watch1" or "watch2" or "watch3" or "watch4" => WatchToolIds, _ => [id] };
			var target = group.Select(key => tools[key].Parent).OfType<LayoutAnchorablePane>().FirstOrDefault(p => p.FindParent<LayoutFloatingWindow>() == null && IsOriginalRegion(p, id));
			if (target == null)
			{
				target = new();
				if (id is "watch1" or "watch2" or "watch3" or "watch4")
				{
					// Watch panes are inserted first in a horizontal root, as in ResetLayout's
					// leftmost column.
					EnsureHorizontalRoot(layout);
					layout.RootPanel.Children.Insert(0, target);
				}
				else if (id == "project")
				{
					EnsureHorizontalRoot(layout);
					// Project goes right after the last root child that contains a watch tool, or
					// at index 0 when there is none (the default of -1 plus 1).
					var watchIndex = layout.RootPanel.Children.Select((child, index) => (child, index)).Where(item => item.child.Descendents().OfType<LayoutContent>().Any(content => content.ContentId.StartsWith("watch", StringComparison.Ordinal))).Select(item => item.index).DefaultIfEmpty(-1).Max();
					layout.RootPanel.Children.Insert(watchIndex + 1, target);
				}
				else if (id is "instructions" or "properties")
				{
					// Instructions and properties share a vertical group, with instructions on top
					// and properties below.
					var otherKey = id == "instructions" ? "properties" : "instructions";
					var other = (tools[otherKey].Parent as LayoutAnchorablePane)?.Parent as LayoutAnchorablePaneGroup;
					if (other == null || other.FindParent<LayoutFloatingWindow>() != null || !IsOriginalRegion(other, id))
					{
						other = new() { Orientation = Orientation.Vertical };
						// When the sibling sits alone in a pane under a LayoutPanel, that pane is
						// wrapped in the new vertical group at the same index, so the two tools
						// end up stacked in place.
						if (tools[otherKey].Parent is LayoutAnchorablePane otherPane && otherPane.FindParent<LayoutFloatingWindow>() == null && IsOriginalRegion(otherPane, id) && otherPane.Parent is LayoutPanel parent)
						{
							var index = parent.Children.IndexOf(otherPane);
							parent.Children.Remove(otherPane);
							other.Children.Add(otherPane);
							parent.Children.Insert(index, other);
						}
						else
						{
							EnsureHorizontalRoot(layout);
							layout.RootPanel.Children.Add(other);
						}
					}
					other.Children.Insert(id == "instructions" ? 0 : other.Children.Count, target);
				}
				else
				{
					// Bottom tools: climb from the document pane through any document pane groups,
					// then place the new pane below that area, either in an existing vertical
					// panel or in a new vertical wrapper that takes the area's slot.
					ILayoutPanelElement area = documents;
					while (area.Parent is LayoutDocumentPaneGroup parent)
						area = parent;
					if (area.Parent is LayoutPanel outer && outer.Orientation == Orientation.Vertical)
						outer.Children.Add(target);
					else if (area.Parent is LayoutPanel inner)
					{
						var index = inner.Children.IndexOf(area);
						inner.Children.Remove(area);
						var wrapper = new LayoutPanel { Orientation = Orientation.Vertical };
						wrapper.Children.Add(area);
						wrapper.Children.Add(target);
						inner.Children.Insert(index, wrapper);
					}
				}
			}
			target.Children.Add((LayoutAnchorable)content);
		}
		content.Content = views[id];
		content.IsSelected = true;
		content.IsActive = true;
		// CollectGarbage drops the panes and groups that the move left empty.
		layout.CollectGarbage();
		ApplyDefaultSizing();
		RefreshMenu();
	}

	/// <summary>
	/// Checks whether a pane still sits where the default layout places this id, by finding its
	/// ancestor directly under the root panel. Project must be at index 1 when any watch tool is
	/// visible and at 0 otherwise, watches at 0, the right tools in the last slot, and bottom tools
	/// in a vertical panel that contains a document pane.
	/// </summary>
	private bool IsOriginalRegion(ILayoutElement element, string id)
	{
		var root = Manager.Layout.RootPanel;
		var item = element;
		while (item.Parent != null && item.Parent != root)
			item = item.Parent;
		// For an element whose ancestors never reach the root panel, IndexOf returns -1 here.
		var rootIndex = root.Children.IndexOf(item as ILayoutPanelElement);
		return id switch
		{
			"project" => rootIndex == (tools.Values.Any(tool => tool.ContentId.StartsWith("watch", StringComparison.Ordinal) && !tool.IsHidden) ? 1 : 0),
			"watch1" or "watch2" or "watch3" or "watch4" => rootIndex == 0,
			"instructions" or "properties" => rootIndex == root.Children.Count - 1,
			_ => element.Parent is LayoutPanel { Orientation: Orientation.Vertical } panel && panel.Descendents().OfType<LayoutDocumentPane>().Any()
		};
	}

	/// <summary>
	/// Wraps a vertical root panel in a new horizontal one, so side columns can be inserted next to
	/// it.
	/// </summary>
	private static void EnsureHorizontalRoot(LayoutRoot root)
	{
		if (root.RootPanel.Orientation == Orientation.Horizontal)
			return;
		var original = root.RootPanel;
		root.RootPanel = new() { Orientation = Orientation.Horizontal };
		root.RootPanel.Children.Add(original);
	}

	/// <summary>
	/// Walks up from the clicked element to the tab or pane title that owns a layout content. A
	/// single click records a possible drag start. A double click redocks that content to its
	/// default location once the current input has finished. Clicks inside any button on the header
	/// are ignored.
	/// </summary>
	private void HeaderMouseDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ChangedButton != MouseButton.Left)
			return;
		dragContentId = null;
		var original = e.OriginalSource as DependencyObject;
		LayoutContent? content = null;
		while (original != null)
		{
			if (original is ButtonBase)
				return;
			content = original is AnchorablePaneTitle pane ? pane.Model : original is LayoutDocumentTabItem doc ? doc.Model : original is LayoutAnchorableTabItem tab ? tab.Model : null;
			if (content != null)
				break;
			// Uses the visual tree where possible and the logical tree for elements, such as text
			// content, that are not visuals.
			original = original is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
				? System.Windows.Media.VisualTreeHelper.GetParent(original)
				: System.Windows.LogicalTreeHelper.GetParent(original);
		}
		if (content == null)
			return;
		// The loop stopped on the header element, so the grab point is measured relative to that
		// tab or title.
		if (e.ClickCount == 1 && original is FrameworkElement source)
		{
			dragContentId = content.ContentId;
			dragGrabPoint = e.GetPosition(source);
		}
		else if (e.ClickCount == 2)
		{
			// Marked handled so the double click goes no further; the move is deferred because it
			// rebuilds the layout under the header being clicked.
			e.Handled = true;
			var id = content.ContentId;
			Dispatcher.BeginInvoke(new Action(() => RestoreDefaultLocation(id)));
		}
	}

	private void HeaderMouseUp(object sender, MouseButtonEventArgs e) => dragContentId = null;

	/// <summary>
	/// Runs for each new floating window. It sizes the window, anchors it to the cursor when a drag
	/// created it, and installs a hook so caption double-click or maximize redocks its contents.
	/// </summary>
	private void ConfigureFloatingDefaults(AvalonDock.Controls.LayoutFloatingWindowControl window)
	{
		var contents = window.Model.Descendents().OfType<LayoutContent>().Where(c => views.ContainsKey(c.ContentId)).ToArray();
		if (contents.Length == 0)
			return;
		// Restored content is placed in its saved bounds; newly detached content keeps the IDE-like default size.
		var restoreSavedBounds = preservedLayout && dragContentId == null;
		// Saved bounds are floored at 180x120, the same as the MinWidth and MinHeight set in
		// FloatingWindowCreated. When a window holds several contents, the largest value wins.
		window.Width = contents.Max(c => restoreSavedBounds ? Math.Max(180, c.FloatingWidth) : GetDefaultSize(c.ContentId).Width);
		window.Height = contents.Max(c => restoreSavedBounds ? Math.Max(120, c.FloatingHeight) : GetDefaultSize(c.ContentId).Height);
		// Anchors only while the mouse is still down and the window contains the dragged content,
		// that is, when a drag tore it off.
		if (dragContentId != null && Mouse.LeftButton == MouseButtonState.Pressed && contents.Any(c => c.ContentId == dragContentId))
			AvalonDockDragAnchor.Set(window, dragGrabPoint, window.Width);
		// Cleared so that a later window created without a drag is not treated as dragged.
		dragContentId = null;
		if (!restoreSavedBounds)
			foreach (var content in contents)
				SetFloatingSize(content);
		window.PreviewMouseLeftButtonDown += HeaderMouseDown;
		// Double-clicking the caption or maximizing a floating window docks its contents back.
		void InstallCaptionHook()
		{
			// Called both from SourceInitialized and directly, because the handle may or may not
			// exist yet; the dictionary check limits it to one hook per window.
			if (captionHooks.ContainsKey(window))
				return;
			var handle = new WindowInteropHelper(window).Handle;
			if (handle == IntPtr.Zero)
				return;
			var source = HwndSource.FromHwnd(handle);
			if (source == null)
				return;
			// For matching messages, handled = true stops the window's own action. The content ids
			// are captured now and restored only after the message returns.
			HwndSourceHook hook = (IntPtr _, int message, IntPtr wParam, IntPtr _, ref bool handled) =>
			{
				if ((message == 0x00A3 && wParam.ToInt64() == 2) || (message == 0x0112 && (wParam.ToInt64() & 0xFFF0) == 0xF030))
				{
					handled = true;
					var ids = window.Model.Descendents().OfType<LayoutContent>().Select(c => c.ContentId).Where(views.ContainsKey).ToArray();
					Dispatcher.BeginInvoke(new Action(() =>
					{
						foreach (var id in ids)
							RestoreDefaultLocation(id);
					}));
				}
				return IntPtr.Zero;
			};
			source.AddHook(hook);
			captionHooks.Add(window, (source, hook));
		}
		window.SourceInitialized += (_, _) => InstallCaptionHook();
		InstallCaptionHook();
		// On close, the mouse handler and hook are removed and sizing is requeued, because the
		// layout has changed.
		window.Closed += (_, _) =>
		{
			window.PreviewMouseLeftButtonDown -= HeaderMouseDown;
			if (captionHooks.Remove(window, out var state))
				state.Source.RemoveHook(state.Hook);
			QueueDefaultSizing();
		};
	}

	/// <summary>
	/// Undoes InitializeDefaultSizing and also removes hooks from floating windows that are still
	/// open.
	/// </summary>
	private void DisposeDefaultSizing()
	{
		Manager.PreviewMouseLeftButtonDown -= HeaderMouseDown;
		Manager.PreviewMouseLeftButtonUp -= HeaderMouseUp;
		Manager.ContentFloating -= BeforeFloating;
		Manager.ContentDocked -= AfterDocked;
		Loaded -= DefaultsLoaded;
		if (mainDocument != null)
			mainDocument.PropertyChanged -= DocumentLayoutChanged;
		foreach (var state in captionHooks.Values)
			state.Source.RemoveHook(state.Hook);
		captionHooks.Clear();
	}

	/// <summary>
	/// Registers the capture, restore and commit callbacks with the view model and takes a baseline
	/// snapshot. Each tick then reserializes the layout and notifies only when the JSON differs,
	/// for example once after a pane is moved. Ticks are skipped during import and while the view
	/// is unloaded.
	/// </summary>
	private void InitializeProjectPersistence()
	{
		// Initialize sets workspace before calling this method.
		workspace!.AttachProjectWorkspace(CaptureProjectLayout, RestoreProjectLayout, CommitDocumentEdits);
		lastWorkspaceKey = JsonSerializer.Serialize(CaptureProjectLayout());
		workspaceTimer.Tick += (_, _) =>
		{
			if (workspace.IsImporting || !IsLoaded)
				return;
			var key = JsonSerializer.Serialize(CaptureProjectLayout());
			if (lastWorkspaceKey != key)
			{
				lastWorkspaceKey = key;
				workspace.NotifyProjectConfigurationChanged();
			}
		};
		workspaceTimer.Start();
	}

	private void CommitDocumentEdits()
	{
		((DeviceCommentsView)views["comments"]).CommitEdits();
		Focus();
	}

	/// <summary>
	/// Serializes the dock layout with AvalonDock's serializer, converts the XML into a
	/// WorkspaceNode tree, and merges it into the ladder editor's reading position, or into an
	/// empty WorkspaceData. PrimaryProgramId is the program bound to the "main" document, or null.
	/// </summary>
	public WorkspaceData CaptureProjectLayout()
	{
		using var writer = new StringWriter(CultureInfo.InvariantCulture);
		new XmlLayoutSerializer(Manager).Serialize(writer);
		var xml = System.Xml.Linq.XElement.Parse(writer.ToString());
		var ladderView = mainDocument?.Content as LadderEditorView
			?? views.Values.OfType<LadderEditorView>().FirstOrDefault(v => v.DataContext == workspace);
		var data = (ladderView?.CaptureReadingPosition() ?? new WorkspaceData()) with { DockLayout = FromXml(xml) };
		// FirstOrDefault on the dictionary yields a default pair when nothing matches; its
		// Guid.Empty value becomes null on the next line.
		var primary = documentPrograms.FirstOrDefault(p => p.Key.ContentId == "main").Value;
		return data with { PrimaryProgramId = primary is Guid id && id != Guid.Empty ? id : null };
	}

	/// <summary>
	/// LastActivationTimeStamp is dropped so that merely activating a window leaves the snapshot
	/// compared by the timer unchanged.
	/// </summary>
	private static WorkspaceNode FromXml(System.Xml.Linq.XElement element) => new()
	{
		Kind = element.Name.LocalName,
		Attributes = element.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.LocalName != "LastActivationTimeStamp")
			.ToDictionary(a => a.Name.LocalName, a => a.Value, StringComparer.Ordinal),
		Children = [.. element.Elements().Select(FromXml)]
	};

	/// <summary>
	/// Rebuilds XML from a stored node tree with limits. Depth may be at most 24, the kind must be
	/// a known layout element, each node may have at most 64 children and 64 attributes, attribute
	/// names may have no prefix, and values may be at most 4096 characters. Every ContentId goes
	/// into ids, which the caller then checks.
	/// </summary>
	private static System.Xml.Linq.XElement ToXml(WorkspaceNode node, int depth, HashSet<string> ids)
	{
		string[] allowed = ["LayoutRoot", "RootPanel", "TopSide", "RightSide", "LeftSide", "BottomSide", "FloatingWindows", "Hidden",
			"LayoutPanel", "LayoutDocumentPane", "LayoutDocumentPaneGroup", "LayoutAnchorablePane", "LayoutAnchorablePaneGroup",
			"LayoutAnchorable", "LayoutDocument", "LayoutAnchorGroup", "LayoutAnchorSide", "LayoutDocumentFloatingWindow", "LayoutAnchorableFloatingWindow"];
		if (depth > 24 || !allowed.Contains(node.Kind, StringComparer.Ordinal) || node.Children.Length > 64 || node.Attributes.Count > 64)
			throw new InvalidDataException("布局包含未知节点或超出层级限制。");
		var element = new System.Xml.Linq.XElement(node.Kind);
		foreach (var attribute in node.Attributes)
		{
			if (attribute.Key.Contains(':') || attribute.Value.Length > 4096)
				throw new InvalidDataException("布局属性无效。");
			// A repeated ContentId throws, and so does the collection exceeding 16+16+240 = 272
			// distinct ids.
			if (attribute.Key == "ContentId" && (!ids.Add(attribute.Value) || ids.Count > 16 + 16 + 240))
				throw new InvalidDataException("布局内容标识重复。");
			element.SetAttributeValue(attribute.Key, attribute.Value);
		}
		foreach (var child in node.Children)
			element.Add(ToXml(child, depth + 1, ids));
		return element;
	}

	/// <summary>
	/// Returns null on success, or a warning when the saved layout was rejected and the default
	/// layout used instead. Steps: validate, create views for referenced programs, check tools and
	/// ids, clamp floating bounds, detach handlers, deserialize, then rebind documents, tools and
	/// handlers.
	/// </summary>
	public string? RestoreProjectLayout(WorkspaceData data)
	{
		string? warning = null;
		try
		{
			if (data.DockLayout == null)
			{
				// A legacy project has no Dock snapshot; keep its single-document model.
				commentsDocument?.Parent?.RemoveChild(commentsDocument);
				batchMonitorDocument?.Parent?.RemoveChild(batchMonitorDocument);
				preservedLayout = false;
				ResetLayout();
			}
			else
			{
				var ids = new HashSet<string>(StringComparer.Ordinal);
				var xml = ToXml(data.DockLayout, 0, ids);
				// Program views must exist before the unknown-id check and the serializer
				// callback. Ids of programs no longer in the project get no view and fail that
				// check.
				foreach (var id in ids)
					if (id.StartsWith("program:", StringComparison.Ordinal) && Guid.TryParseExact(id.AsSpan(8), "N", out var programId) && workspace!.Programs.Any(p => p.DocumentId == programId))
						EnsureProgramView(programId, id);
				// Every registered tool must appear and every id must have a view; otherwise the
				// whole layout is rejected.
				if (tools.Keys.Any(id => !ids.Contains(id)) || ids.Any(id => !views.ContainsKey(id)))
					throw new InvalidDataException("布局引用未知窗口。");
				if (xml.Name.LocalName != "LayoutRoot" || !xml.Descendants("LayoutDocumentPane").Any())
					throw new InvalidDataException("布局缺少文档区域。");
				ClampFloatingBounds(xml);
				preservedLayout = true;
				// The old instances lose their handlers so they do not react while the serializer
				// replaces them.
				resetting = true;
				try
				{
					foreach (var tool in tools.Values)
						tool.PropertyChanged -= ToolStateChanged;
					if (mainDocument != null)
						mainDocument.PropertyChanged -= DocumentLayoutChanged;
					var serializer = new XmlLayoutSerializer(Manager);
					// Each deserialized content receives its registered view; content without a
					// view is cancelled.
					serializer.LayoutSerializationCallback += (_, e) =>
					{
						if (views.TryGetValue(e.Model.ContentId, out var view))
							e.Content = view;
						else
							e.Cancel = true;
					};
					using var reader = System.Xml.XmlReader.Create(new StringReader(xml.ToString()), new()
					{
						DtdProcessing = System.Xml.DtdProcessing.Prohibit,
						XmlResolver = null
					});
					serializer.Deserialize(reader);
					// When the saved layout lacks one of these documents, a detached instance is
					// created so that later Show calls can add it.
					mainDocument = Manager.Layout.Descendents().OfType<LayoutDocument>().FirstOrDefault(d => d.ContentId == "main") ?? new()
					{
						ContentId = "main",
						Content = views["main"],
						CanClose = true,
						CanFloat = true
					};
					commentsDocument = Manager.Layout.Descendents().OfType<LayoutDocument>().FirstOrDefault(d => d.ContentId == "comments") ?? new()
					{
						ContentId = "comments",
						Title = "全局软元件注释",
						Content = views["comments"],
						CanClose = true,
						CanFloat = true
					};
					batchMonitorDocument = Manager.Layout.Descendents().OfType<LayoutDocument>().FirstOrDefault(d => d.ContentId == "batchMonitor");
					if (batchMonitorDocument == null && views.TryGetValue("batchMonitor", out var batchView)) batchMonitorDocument = new() { ContentId = "batchMonitor", Title = "软元件批量监控", Content = batchView, CanClose = true, CanFloat = true, CanMove = true };
					programDocuments.Clear();
					documentPrograms.Clear();
					foreach (var document in Manager.Layout.Descendents().OfType<LayoutDocument>())
					{
						// The "main" document maps to the saved primary program, or to the active
						// one when none was saved. "program:" documents parse their id from the
						// 32-digit "N" text after the 8-character prefix. Any other document gets
						// Guid.Empty and is skipped.
						var id = document.ContentId == "main" ? data.PrimaryProgramId ?? workspace!.ActiveProgramId : document.ContentId.StartsWith("program:", StringComparison.Ordinal) && Guid.TryParseExact(document.ContentId.AsSpan(8), "N", out var restored) ? restored : Guid.Empty;
						if (id != Guid.Empty && workspace!.Programs.Any(p => p.DocumentId == id))
						{
							programDocuments[id] = document;
							documentPrograms[document] = id;
							document.PropertyChanged += DocumentLayoutChanged;
						}
					}
					// If the active program has no restored document, the "main" document is bound
					// to it. First throws when there is none, and the catch then falls back to the
					// default layout.
					if (!programDocuments.TryGetValue(workspace!.ActiveProgramId, out mainDocument!))
					{
						mainDocument = Manager.Layout.Descendents().OfType<LayoutDocument>().First(d => d.ContentId == "main");
						programDocuments[workspace.ActiveProgramId] = mainDocument;
						documentPrograms[mainDocument] = workspace.ActiveProgramId;
					}
					// Tool references are swapped for the deserialized instances; a missing tool
					// throws and triggers the fallback.
					foreach (var id in tools.Keys.ToArray())
					{
						var restored = Manager.Layout.Descendents().OfType<LayoutAnchorable>().FirstOrDefault(d => d.ContentId == id)
							?? throw new InvalidDataException("布局缺少工具窗口：" + id);
						tools[id] = restored;
						restored.PropertyChanged += ToolStateChanged;
					}
				}
				finally
				{
					resetting = false;
				}
				RefreshMenu();
			}
		}
		catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or System.Xml.XmlException or ArgumentException or FormatException)
		{
			warning = "页面布局无法恢复，已使用默认布局：" + ex.Message;
			preservedLayout = false;
			foreach (var tool in tools.Values)
			{
				tool.PropertyChanged -= ToolStateChanged;
				tool.PropertyChanged += ToolStateChanged;
			}
			if (mainDocument != null)
			{
				mainDocument.PropertyChanged -= DocumentLayoutChanged;
				mainDocument.PropertyChanged += DocumentLayoutChanged;
			}
			ResetLayout();
		}
		// Both paths end by binding the active program's editor, restoring the reading position,
		// and taking a new baseline so the restore itself is not reported as a change.
		ShowProgramDocument(workspace!.ActiveProgramId);
		((mainDocument?.Content as LadderEditorView))?.RestoreReadingPosition(data);
		lastWorkspaceKey = JsonSerializer.Serialize(CaptureProjectLayout());
		return warning;
	}

	/// <summary>
	/// Keeps saved floating windows on the current work area. Sizes are clamped between 160x120 and
	/// the work area, positions are clamped so the window fits, and maximized is cleared. Example:
	/// a 1920-wide area at 0, saved width 2500 and left 300 gives width 1920 and left 0. Unparsable
	/// values fall back to 700x500 at the area's top-left.
	/// </summary>
	private static void ClampFloatingBounds(System.Xml.Linq.XElement root)
	{
		var area = SystemParameters.WorkArea;
		foreach (var element in root.DescendantsAndSelf())
		{
			double Number(string name, double fallback) =>
				double.TryParse(element.Attribute(name)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
					? value : fallback;
			if (element.Attribute("FloatingWidth") == null)
				continue;
			var width = Math.Clamp(Number("FloatingWidth", 700), 160, Math.Max(160, area.Width));
			var height = Math.Clamp(Number("FloatingHeight", 500), 120, Math.Max(120, area.Height));
			element.SetAttributeValue("FloatingWidth", width.ToString(CultureInfo.InvariantCulture));
			element.SetAttributeValue("FloatingHeight", height.ToString(CultureInfo.InvariantCulture));
			element.SetAttributeValue("FloatingLeft", Math.Clamp(Number("FloatingLeft", area.Left), area.Left, Math.Max(area.Left, area.Right - width)).ToString(CultureInfo.InvariantCulture));
			element.SetAttributeValue("FloatingTop", Math.Clamp(Number("FloatingTop", area.Top), area.Top, Math.Max(area.Top, area.Bottom - height)).ToString(CultureInfo.InvariantCulture));
			element.SetAttributeValue("IsMaximized", "False");
		}
	}

	/// <summary>
	/// Distinct because one document can be stored under several ids; only documents attached to
	/// the layout count.
	/// </summary>
	public int ProgramDocumentCount => programDocuments.Values.Distinct().Count(d => d.Parent != null);

	public bool HasProgramDocument(Guid id) => programDocuments.TryGetValue(id, out var document) && document.Parent != null;

	/// <summary>
	/// Null when the active content is a tool or an untracked document such as comments.
	/// </summary>
	public Guid? ActiveProgramDocumentId => Manager.Layout.ActiveContent is LayoutDocument doc && documentPrograms.TryGetValue(doc, out var id)
		? id : null;

	/// <summary>
	/// One-time setup; a second call throws InvalidOperationException. Order matters: views and
	/// documents must exist before InitializeDefaultSizing subscribes to mainDocument, ResetLayout
	/// needs mainDocument and every tool, and persistence snapshots the layout that ResetLayout
	/// built.
	/// </summary>
	public void Initialize(MainWindowViewModel viewModel, Window mainWindow, MenuItem windowsMenu, KeyEventHandler onKeyDown)
	{
		ArgumentNullException.ThrowIfNull(viewModel);
		ArgumentNullException.ThrowIfNull(mainWindow);
		ArgumentNullException.ThrowIfNull(windowsMenu);
		if (workspace != null)
			throw new InvalidOperationException("Dock workspace is already initialized.");
		workspace = viewModel;
		owner = mainWindow;
		keyboardHandler = onKeyDown;
		DataContext = viewModel;

		var project = new ProjectExplorerView();
		project.OpenMainDocument += (_, _) => ShowMainDocument();
		project.OpenToolRequested += (_, id) =>
		{
			if (id == "comments")
				ShowCommentsDocument();
			else if (id == "batchMonitor")
				ShowBatchMonitorDocument();
			else if (tools.ContainsKey(id)) ShowTool(id);
		};
		viewModel.DeviceCommentsRequested += ShowCommentsRequested;
		viewModel.SearchPanelRequested += SearchPanelRequested;
		RegisterTool("project", "工程", project, windowsMenu);
		RegisterTool("instructions", "指令库", new InstructionLibraryView(), windowsMenu);
		RegisterTool("properties", "属性", new PropertyInspectorView(), windowsMenu);
		RegisterTool("output", "输出", new OutputPaneView(), windowsMenu);
		var diagnostics = new DiagnosticsPaneView();
		// Any button click that bubbles out of the diagnostics pane brings the editor document
		// forward.
		diagnostics.AddHandler(Button.ClickEvent, new RoutedEventHandler((_, _) => ShowMainDocument()));
		RegisterTool("diagnostics", "诊断", diagnostics, windowsMenu);
		RegisterTool("communication", "通讯日志", new CommunicationLogView(), windowsMenu);
		var watchMenu = new MenuItem { Header = "自由监看" };
		windowsMenu.Items.Add(watchMenu);
		// Without FreeWatch no watch tools or batch monitor exist; code using WatchToolIds checks
		// tools with TryGetValue.
		if (viewModel.FreeWatch != null)
			for (int index = 1; index <= 4; index++)
			{
				var item = viewModel.FreeWatch.Get(index);
				RegisterTool($"watch{index}", item.Title, new FreeWatchView(), watchMenu, item);
			}
		windowsMenu.Items.Add(new Separator());
		var collapse = new MenuItem { Header = "折叠全部工具窗口" };
		collapse.Click += (_, _) => CollapseTools();
		windowsMenu.Items.Add(collapse);
		var reset = new MenuItem { Header = "恢复默认布局" };
		reset.Click += (_, _) => ResetLayout();
		windowsMenu.Items.Add(reset);

		var ladderEditor = new LadderEditorView { DataContext = viewModel };
		views.Add("main", ladderEditor);
		views.Add("comments", new DeviceCommentsView { DataContext = viewModel });
		if (viewModel.FreeWatch != null) views.Add("batchMonitor", new BatchDeviceMonitorView { DataContext = viewModel.FreeWatch.BatchMonitor });
		commentsDocument = new() { ContentId = "comments", Title = "全局软元件注释", Content = views["comments"], CanClose = true, CanFloat = true };
		if (views.TryGetValue("batchMonitor", out var batchView)) batchMonitorDocument = new() { ContentId = "batchMonitor", Title = "软元件批量监控", Content = batchView, CanClose = true, CanFloat = true, CanMove = true, FloatingWidth = 1000, FloatingHeight = 700 };
		mainDocument = new() { ContentId = "main", Content = ladderEditor, CanClose = true, CanFloat = true, CanMove = true, FloatingWidth = 1000, FloatingHeight = 700, Title = viewModel.DocumentTitle };
		// The active program starts in the "main" document.
		programDocuments[viewModel.ActiveProgramId] = mainDocument;
		documentPrograms[mainDocument] = viewModel.ActiveProgramId;
		viewModel.ProgramDocumentRequested += ProgramDocumentRequested;
		viewModel.ProgramCatalogChanged += ProgramCatalogChanged;

		Manager.LayoutFloatingWindowControlCreated += FloatingWindowCreated;
		Manager.DocumentClosing += DocumentClosing;
		Manager.AnchorableClosing += AnchorableClosing;
		Manager.AnchorableHiding += AnchorableHiding;
		Manager.ActiveContentChanged += ActiveContentChanged;
		InitializeDefaultSizing();
		workspace.PropertyChanged += WorkspaceChanged;
		ResetLayout();
		InitializeProjectPersistence();
	}

	/// <summary>
	/// Creates the anchorable and its checkable menu entry. The view's DataContext defaults to the
	/// workspace, and properties is enabled only in ladder view. After a menu click shows or hides
	/// the tool, RefreshMenu sets the check mark to the tool's real state.
	/// </summary>
	private void RegisterTool(string id, string title, FrameworkElement view, MenuItem menu, object? dataContext = null)
	{
		view.DataContext = dataContext ?? workspace;
		if (id == "properties")
			view.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(nameof(MainWindowViewModel.IsLadderView)) { Source = workspace });
		views.Add(id, view);
		var tool = new LayoutAnchorable
		{
			ContentId = id,
			Title = title,
			Content = view,
			CanClose = true,
			CanHide = true,
			CanAutoHide = true,
			CanFloat = true,
			CanMove = true,
			CanDockAsTabbedDocument = true,
			FloatingWidth = id is "output" or "diagnostics" or "communication" ? 800 : 330,
			FloatingHeight = 520,
			AutoHideWidth = 280,
			AutoHideHeight = 220
		};
		tools.Add(id, tool);
		var entry = new MenuItem { Header = title, IsCheckable = true, IsChecked = true };
		entry.Click += (_, _) =>
		{
			if (entry.IsChecked)
				ShowTool(id);
			else
				tools[id].Hide();
			RefreshMenu();
		};
		menu.Items.Add(entry);
		menuItems.Add(id, entry);
		tool.PropertyChanged += ToolStateChanged;
	}

	private void ShowCommentsRequested(object? sender, EventArgs e) => ShowCommentsDocument();

	private void SearchPanelRequested(object? sender, EventArgs e) => ShowMainDocument();

	/// <summary>
	/// If the document is closed, adds it to the first docked document pane (First throws when none
	/// exists), then activates it and brings its floating window forward.
	/// </summary>
	public void ShowCommentsDocument()
	{
		if (commentsDocument == null)
			return;
		if (commentsDocument.Parent == null)
		{
			var host = Manager.Layout.Descendents().OfType<LayoutDocumentPane>().First(p => p.FindParent<LayoutFloatingWindow>() == null);
			commentsDocument.Content = views["comments"];
			host.Children.Add(commentsDocument);
		}
		commentsDocument.IsSelected = true;
		commentsDocument.IsActive = true;
		ActivateFloating(commentsDocument);
	}

	public void ShowMainDocument() => ShowProgramDocument(workspace?.ActiveProgramId ?? Guid.Empty);

	private static string ProgramContentId(Guid id) => "program:" + id.ToString("N");

	private static Border ProgramPlaceholder(string name) => new()
	{
		Background = System.Windows.Media.Brushes.White,
		Child = new TextBlock { Text = name + " 已在独立文档中打开。点击此文档继续编辑。", Margin = new(24), TextWrapping = TextWrapping.Wrap }
	};

	/// <summary>
	/// Reuses an existing view only when its type matches the program's language ("st" gets
	/// StEditorView, anything else LadderEditorView). A mismatched view is unbound and replaced.
	/// First throws when the id is not in Programs.
	/// </summary>
	private FrameworkElement EnsureProgramView(Guid id, string contentId)
	{
		var isSt = workspace!.Programs.First(p => p.DocumentId == id).Language == "st";
		if (views.TryGetValue(contentId, out var existing))
		{
			if (isSt ? existing is StEditorView : existing is LadderEditorView)
				return existing;
		}
		if (existing != null)
			existing.DataContext = null;
		var view = isSt ? new StEditorView() : (FrameworkElement)new LadderEditorView();
		views[contentId] = view;
		return view;
	}

	/// <summary>
	/// New documents start with a placeholder and are registered in both maps, but they are not
	/// added to the layout here.
	/// </summary>
	private LayoutDocument EnsureProgramDocument(Guid id)
	{
		if (programDocuments.TryGetValue(id, out var existing))
			return existing;
		var entry = workspace!.Programs.First(p => p.DocumentId == id);
		var contentId = ProgramContentId(id);
		EnsureProgramView(id, contentId);
		var document = new LayoutDocument { ContentId = contentId, Title = entry.Name, Content = ProgramPlaceholder(entry.Name), CanClose = true, CanFloat = true, CanMove = true, FloatingWidth = 1000, FloatingHeight = 700 };
		document.PropertyChanged += DocumentLayoutChanged;
		programDocuments[id] = document;
		documentPrograms[document] = id;
		return document;
	}

	/// <summary>
	/// Unbinds every other program editor view and gives the other documents placeholders.
	/// </summary>
	private void DeactivateProgramDocuments(LayoutDocument except)
	{
		// Only the editor of the activated document stays bound to the workspace.
		foreach (var pair in views.Where(p => p.Key == "main" || p.Key.StartsWith("program:", StringComparison.Ordinal)))
			if (pair.Key != except.ContentId && pair.Value.DataContext != null)
				pair.Value.DataContext = null;
		foreach (var pair in documentPrograms.Where(p => p.Key != except).ToArray())
		{
			if (pair.Key.Content is FrameworkElement element && element is LadderEditorView or StEditorView)
			{
				element.DataContext = null;
				var name = workspace!.Programs.FirstOrDefault(p => p.DocumentId == pair.Value)?.Name ?? "程序";
				pair.Key.Content = ProgramPlaceholder(name);
			}
		}
	}

	/// <summary>
	/// Switches the workspace to a program and shows its document. When the editor is already bound
	/// and attached, the document is only selected. Otherwise the other editors are unbound,
	/// OpenProgram is asked (a false result stops the switch), the editor is bound, the document is
	/// added to the first docked pane if closed, and it is activated.
	/// </summary>
	private void ShowProgramDocument(Guid id)
	{
		if (workspace == null || id == Guid.Empty || !workspace.Programs.Any(p => p.DocumentId == id))
			return;
		var document = EnsureProgramDocument(id);
		// A nested call still registers the document above before returning here.
		if (activatingProgramDocument)
			return;
		if (workspace.ActiveProgramId == id && document.Parent != null && document.Content is FrameworkElement bound && bound is LadderEditorView or StEditorView && bound.DataContext == workspace)
		{
			if (!document.IsSelected) document.IsSelected = true;
			if (!document.IsActive) document.IsActive = true;
			mainDocument = document;
			return;
		}
		activatingProgramDocument = true;
		try
		{
			DeactivateProgramDocuments(document);
			if (!workspace.OpenProgram(id))
				return;
			var view = EnsureProgramView(id, document.ContentId);
			view.DataContext = workspace;
			document.Content = view;
			document.Title = workspace.DocumentTitle;
			if (document.Parent == null)
				Manager.Layout.Descendents().OfType<LayoutDocumentPane>().First(p => p.FindParent<LayoutFloatingWindow>() == null).Children.Add(document);
			document.IsSelected = true;
			document.IsActive = true;
			mainDocument = document;
			ActivateFloating(document);
		}
		finally { activatingProgramDocument = false; }
	}

	private void ProgramDocumentRequested(object? sender, Guid id) => ShowProgramDocument(id);

	/// <summary>
	/// Keeps documents in step with the program list. On a catalog reset, every editor is unbound,
	/// all program documents except the root are closed, program views are dropped, and the root
	/// becomes "main" for the active program. Documents of removed programs are then closed, the
	/// active program is mapped to mainDocument if unmapped, and titles are refreshed.
	/// </summary>
	private void ProgramCatalogChanged(object? sender, EventArgs e)
	{
		if (workspace == null || mainDocument == null)
			return;
		var valid = workspace.Programs.Select(p => p.DocumentId).ToHashSet();
		if (workspace.IsProgramCatalogReset)
		{
			foreach (var bound in views.Values.Where(v => v is LadderEditorView or StEditorView))
				bound.DataContext = null;
			var root = programDocuments.Values.FirstOrDefault(d => d.ContentId == "main") ?? mainDocument;
			foreach (var doc in programDocuments.Values.Distinct().ToArray())
			{
				if (doc != root)
					doc.Parent?.RemoveChild(doc);
				doc.PropertyChanged -= DocumentLayoutChanged;
			}
			foreach (var key in views.Keys.Where(k => k.StartsWith("program:", StringComparison.Ordinal)).ToArray())
				views.Remove(key);
			programDocuments.Clear();
			documentPrograms.Clear();
			root.ContentId = "main";
			root.Title = workspace.DocumentTitle;
			// The "main" view is replaced when its type does not match the active program's
			// language.
			root.Content = EnsureProgramView(workspace.ActiveProgramId, "main");
			((FrameworkElement)root.Content).DataContext = workspace;
			root.PropertyChanged += DocumentLayoutChanged;
			mainDocument = root;
		}
		foreach (var pair in programDocuments.Where(p => !valid.Contains(p.Key)).ToArray())
		{
			pair.Value.Parent?.RemoveChild(pair.Value);
			pair.Value.PropertyChanged -= DocumentLayoutChanged;
			documentPrograms.Remove(pair.Value);
			programDocuments.Remove(pair.Key);
			// The "main" view is kept because the root document stays open.
			if (pair.Value.ContentId != "main") views.Remove(pair.Value.ContentId);
		}
		if (!programDocuments.ContainsKey(workspace.ActiveProgramId))
		{
			programDocuments[workspace.ActiveProgramId] = mainDocument;
			documentPrograms[mainDocument] = workspace.ActiveProgramId;
		}
		foreach (var pair in programDocuments)
		{
			pair.Value.Title = pair.Key == workspace.ActiveProgramId
				? workspace.DocumentTitle
				: workspace.Programs.First(p => p.DocumentId == pair.Key).Name;
		}
	}


	public void ShowBatchMonitorDocument()
	{
		if (batchMonitorDocument == null) return;
		if (batchMonitorDocument.Parent == null)
		{
			var host = Manager.Layout.Descendents().OfType<LayoutDocumentPane>().First(p => p.FindParent<LayoutFloatingWindow>() == null);
			batchMonitorDocument.Content = views["batchMonitor"];
			host.Children.Add(batchMonitorDocument);
		}
		batchMonitorDocument.IsSelected = true;
		batchMonitorDocument.IsActive = true;
		ActivateFloating(batchMonitorDocument);
	}

	/// <summary>
	/// Shows a hidden tool, adds it on the right if it has no parent, and takes it out of auto-hide
	/// before activating it. An unknown id throws KeyNotFoundException.
	/// </summary>
	public void ShowTool(string id)
	{
		var tool = tools[id];
		if (tool.IsHidden)
			tool.Show();
		if (tool.Parent == null)
			tool.AddToLayout(Manager, AnchorableShowStrategy.Right);
		if (tool.IsAutoHidden)
			tool.ToggleAutoHide();
		tool.IsSelected = true;
		tool.IsActive = true;
		ActivateFloating(tool);
		RefreshMenu();
	}

	/// <summary>
	/// Floating tools are docked first. Tools in an anchorable pane then go to auto-hide, and those
	/// under any other parent are hidden.
	/// </summary>
	public void CollapseTools()
	{
		foreach (var tool in tools.Values)
			if (!tool.IsHidden && !tool.IsAutoHidden)
			{
				if (tool.IsFloating)
					tool.Dock();
				if (tool.Parent is LayoutAnchorablePane)
					tool.ToggleAutoHide();
				else
					tool.Hide();
			}
		RefreshMenu();
	}

	/// <summary>
	/// Rebuilds the default arrangement: watches, project, documents above bottom tools, then
	/// instructions above properties. All content is detached, placed in fresh panes under a new
	/// LayoutRoot, and given its registered view. Comments is kept only if it was open. Before
	/// Initialize creates mainDocument, the method only clears preservedLayout.
	/// </summary>
	public void ResetLayout()
	{
		preservedLayout = false;
		if (mainDocument == null)
			return;
		resetting = true;
		try
		{
			var hadComments = commentsDocument?.Parent != null;
			var all = programDocuments.Values.Distinct().ToList<LayoutContent>();
			if (commentsDocument != null) all.Add(commentsDocument);
			if (batchMonitorDocument != null) all.Add(batchMonitorDocument);
			all.AddRange(tools.Values);
			var content = all.ToArray();
			foreach (var item in content)
				item.Parent?.RemoveChild(item);
			var docs = new LayoutDocumentPane();
			foreach (var doc in programDocuments.Values.Distinct())
				docs.Children.Add(doc);
			if (hadComments && commentsDocument != null)
				docs.Children.Add(commentsDocument);
			if (batchMonitorDocument != null)
				docs.Children.Add(batchMonitorDocument);
			var leftPane = new LayoutAnchorablePane { DockWidth = new GridLength(FreeWatchDefaultWidth), DockMinWidth = 260 };
			foreach (var key in WatchToolIds)
				if (tools.TryGetValue(key, out var item)) leftPane.Children.Add(item);
			var projectPane = new LayoutAnchorablePane { DockWidth = new GridLength(230), DockMinWidth = 150 };
			projectPane.Children.Add(tools["project"]);
			var bottomPane = new LayoutAnchorablePane { DockHeight = new GridLength(170), DockMinHeight = 90 };
			foreach (var key in BottomToolIds)
				if (tools.TryGetValue(key, out var item)) bottomPane.Children.Add(item);
			var rightTop = new LayoutAnchorablePane { DockMinHeight = 100 };
			rightTop.Children.Add(tools["instructions"]);
			var rightBottom = new LayoutAnchorablePane { DockHeight = new GridLength(245), DockMinHeight = 100 };
			rightBottom.Children.Add(tools["properties"]);
			var mainColumn = new LayoutPanel { Orientation = Orientation.Vertical };
			mainColumn.Children.Add(docs);
			mainColumn.Children.Add(bottomPane);
			var rightGroup = new LayoutAnchorablePaneGroup { Orientation = Orientation.Vertical, DockWidth = new GridLength(278), DockMinWidth = 190 };
			rightGroup.Children.Add(rightTop);
			rightGroup.Children.Add(rightBottom);
			var root = new LayoutPanel { Orientation = Orientation.Horizontal };
			root.Children.Add(leftPane);
			root.Children.Add(projectPane);
			root.Children.Add(mainColumn);
			root.Children.Add(rightGroup);
			var layoutRoot = new LayoutRoot { RootPanel = root };
			Manager.Layout = layoutRoot;
			foreach (var item in content)
				item.Content = views[item.ContentId];
			// Only the first free-watch window is shown by default.
			foreach (var id in WatchToolIds.Skip(1))
				if (tools.TryGetValue(id, out var item))
					item.Hide();
			mainDocument.IsSelected = true;
			mainDocument.IsActive = true;
			tools["output"].IsSelected = true;
		}
		finally
		{
			resetting = false;
			RefreshMenu();
			QueueDefaultSizing();
		}
	}

	/// <summary>
	/// Documents cannot be closed while an import runs.
	/// </summary>
	private void DocumentClosing(object? sender, DocumentClosingEventArgs e)
	{
		if (workspace?.IsImporting == true)
			e.Cancel = true;
	}

	/// <summary>
	/// Closing a tool becomes hiding, so its anchorable and menu entry remain usable; during a
	/// reset the close goes ahead.
	/// </summary>
	private void AnchorableClosing(object? sender, AnchorableClosingEventArgs e)
	{
		if (resetting)
			return;
		e.Cancel = true;
		e.Anchorable.Hide();
	}

	/// <summary>
	/// Hiding a watch tool stops its monitoring. Example: "watch3" yields index 3 from the text
	/// after the 5-character prefix.
	/// </summary>
	private void AnchorableHiding(object? sender, AnchorableHidingEventArgs e)
	{
		if (workspace?.IsImporting == true)
			e.Cancel = true;
		if (!e.Cancel && e.Anchorable.ContentId.StartsWith("watch", StringComparison.Ordinal) && int.TryParse(e.Anchorable.ContentId.AsSpan(5), out var index))
			workspace?.FreeWatch?.Get(index).StopMonitoring();
	}

	private void ToolStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		RefreshMenu();
		if (e.PropertyName is nameof(ILayoutElement.Parent) or nameof(LayoutContent.IsFloating))
			QueueDefaultSizing();
	}

	/// <summary>
	/// A tool is checked only when it is visible and attached to the layout.
	/// </summary>
	private void RefreshMenu()
	{
		if (resetting)
			return;
		foreach (var item in menuItems)
			item.Value.IsChecked = !tools[item.Key].IsHidden && tools[item.Key].Parent != null;
	}

	/// <summary>
	/// Import disables the manager and every floating window. Title changes go to the active
	/// program's document, a grid-width change reopens a closed editor document, and a new mnemonic
	/// focus revision brings the editor forward.
	/// </summary>
	private void WorkspaceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(MainWindowViewModel.IsImporting))
		{
			Manager.IsEnabled = workspace?.IsImporting != true;
			foreach (var floating in Manager.FloatingWindows)
				floating.IsEnabled = Manager.IsEnabled;
		}
		if (e.PropertyName == nameof(MainWindowViewModel.DocumentTitle) && workspace != null && programDocuments.TryGetValue(workspace.ActiveProgramId, out var document))
			document.Title = workspace.DocumentTitle;
		if (e.PropertyName == nameof(MainWindowViewModel.GridWidth) && mainDocument?.Parent == null) ShowMainDocument();
		if (e.PropertyName == nameof(MainWindowViewModel.MnemonicFocusRevision)) ShowMainDocument();
	}

	/// <summary>
	/// A user who activates a program tab switches the workspace to that program; changes raised by
	/// ShowProgramDocument itself are skipped.
	/// </summary>
	private void ActiveContentChanged(object? sender, EventArgs e)
	{
		if (!activatingProgramDocument && Manager.Layout.ActiveContent is LayoutDocument document
			&& documentPrograms.TryGetValue(document, out var id))
			ShowProgramDocument(id);
		// Refresh command availability for the newly active content.
		CommandManager.InvalidateRequerySuggested();
	}

	private void FloatingWindowCreated(object? sender, LayoutFloatingWindowControlCreatedEventArgs e)
	{
		var window = e.LayoutFloatingWindowControl;
		// Floating windows share the main window's data context and keyboard shortcuts.
		window.DataContext = workspace;
		window.UseLayoutRounding = true;
		window.SnapsToDevicePixels = true;
		window.MinWidth = 180;
		window.MinHeight = 120;
		ConfigureFloatingDefaults(window);
		if (owner is { } mainWindow)
		{
			// Each binding is cloned, so every floating window owns its own copies of the main
			// window's shortcuts.
			foreach (var binding in mainWindow.InputBindings)
				window.InputBindings.Add((InputBinding)((Freezable)binding).Clone());
		}
		if (keyboardHandler != null)
			window.PreviewKeyDown += keyboardHandler;
		window.Closed += (_, _) =>
		{
			if (keyboardHandler != null)
				window.PreviewKeyDown -= keyboardHandler;
		};
		window.IsEnabled = workspace?.IsImporting != true;
	}

	/// <summary>
	/// Does nothing for docked content; a floating window is restored from minimized and activated.
	/// </summary>
	private void ActivateFloating(LayoutContent content)
	{
		var floating = content.FindParent<LayoutFloatingWindow>();
		if (floating == null)
			return;
		var window = Manager.FloatingWindows.FirstOrDefault(w => w.Model == floating);
		if (window == null)
			return;
		if (window.WindowState == WindowState.Minimized)
			window.WindowState = WindowState.Normal;
		window.Activate();
	}

	/// <summary>
	/// Runs once: it stops the timer and detaches every handler subscribed by Initialize and the
	/// sizing setup.
	/// </summary>
	public void Dispose()
	{
		if (disposed)
			return;
		disposed = true;
		workspaceTimer.Stop();
		DisposeDefaultSizing();
		if (workspace != null)
		{
			workspace.PropertyChanged -= WorkspaceChanged;
			workspace.DeviceCommentsRequested -= ShowCommentsRequested;
			workspace.SearchPanelRequested -= SearchPanelRequested;
			workspace.ProgramDocumentRequested -= ProgramDocumentRequested;
			workspace.ProgramCatalogChanged -= ProgramCatalogChanged;
		}
		Manager.LayoutFloatingWindowControlCreated -= FloatingWindowCreated;
		Manager.DocumentClosing -= DocumentClosing;
		Manager.AnchorableClosing -= AnchorableClosing;
		Manager.AnchorableHiding -= AnchorableHiding;
		Manager.ActiveContentChanged -= ActiveContentChanged;
		foreach (var tool in tools.Values)
			tool.PropertyChanged -= ToolStateChanged;
		foreach (var document in programDocuments.Values.Distinct())
			document.PropertyChanged -= DocumentLayoutChanged;
	}
}
