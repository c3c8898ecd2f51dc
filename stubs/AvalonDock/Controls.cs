// Compile stand-in for the AvalonDock docking library (not served by the package registry): the
// header controls and the floating window control, each pointing at its layout model.
using System.Windows;
using System.Windows.Controls;
using AvalonDock.Layout;

namespace AvalonDock.Controls;

public class LayoutFloatingWindowControl(LayoutFloatingWindow model) : Window
{
	public LayoutFloatingWindow Model { get; } = model;
}

public class AnchorablePaneTitle : Control
{
	public LayoutAnchorable? Model { get; set; }
}

public class LayoutDocumentTabItem : Control
{
	public LayoutContent? Model { get; set; }
}

public class LayoutAnchorableTabItem : Control
{
	public LayoutContent? Model { get; set; }
}
