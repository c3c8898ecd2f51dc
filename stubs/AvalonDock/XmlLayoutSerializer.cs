// Compile stand-in for the AvalonDock docking library (not served by the package registry): writes
// the layout tree as plain XML (one element per layout class, properties as attributes) and reads it
// back, asking the callback for each content's view.
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;

namespace AvalonDock.Layout.Serialization;

public sealed class LayoutSerializationCallbackEventArgs(LayoutContent model, object? previousContent) : CancelEventArgs
{
	public LayoutContent Model { get; } = model;
	public object? Content { get; set; } = previousContent;
}

public sealed class XmlLayoutSerializer(DockingManager manager)
{
	private static readonly GridLengthConverter GridLengths = new();

	public DockingManager Manager { get; } = manager;

	public event EventHandler<LayoutSerializationCallbackEventArgs>? LayoutSerializationCallback;

	public void Serialize(TextWriter writer)
	{
		var root = Manager.Layout;
		// The root gets only RootPanel, an always-empty FloatingWindows element and Hidden.
		// AvalonDock's layout XML also carries the anchor sides and any floating windows.
		var xml = new XElement("LayoutRoot",
			Write(root.RootPanel, "RootPanel"),
			new XElement("FloatingWindows"),
			new XElement("Hidden", root.Hidden.Select(item => Write(item, null))));
		xml.Save(writer, SaveOptions.DisableFormatting);
	}

	public void Deserialize(XmlReader reader)
	{
		var xml = XElement.Load(reader);
		var root = new LayoutRoot();
		if (xml.Element("RootPanel") is { } panel)
			root.RootPanel = (LayoutPanel)Read(panel, "LayoutPanel")!;
		foreach (var item in xml.Element("Hidden")?.Elements("LayoutAnchorable") ?? [])
			if (Read(item, null) is LayoutAnchorable anchorable)
				root.Hidden.Add(anchorable);
		var active = root.Descendents().OfType<LayoutContent>().FirstOrDefault(c => activeIds.Contains(c.ContentId));
		Manager.Layout = root;
		root.ActiveContent = active;
	}

	private readonly HashSet<string> activeIds = [];

	private static string Text(object value) => value switch
	{
		GridLength length => GridLengths.ConvertToInvariantString(length)!,
		double number => number.ToString(CultureInfo.InvariantCulture),
		_ => value.ToString()!
	};

	private static XElement Write(ILayoutElement element, string? name)
	{
		var xml = new XElement(name ?? element.GetType().Name);
		void Add(string attribute, object? value)
		{
			if (value != null)
				xml.SetAttributeValue(attribute, Text(value));
		}
		switch (element)
		{
			case LayoutContent content:
				Add("ContentId", content.ContentId);
				Add("Title", content.Title);
				Add("IsSelected", content.IsSelected);
				Add("IsActive", content.IsActive ? true : null);
				Add("CanClose", content.CanClose);
				Add("FloatingWidth", content.FloatingWidth);
				Add("FloatingHeight", content.FloatingHeight);
				Add("FloatingLeft", content.FloatingLeft);
				Add("FloatingTop", content.FloatingTop);
				Add("IsMaximized", content.IsMaximized);
				if (content is LayoutAnchorable tool)
				{
					Add("AutoHideWidth", tool.AutoHideWidth);
					Add("AutoHideHeight", tool.AutoHideHeight);
				}
				return xml;
			case LayoutPanel panel: Add("Orientation", panel.Orientation); break;
			case LayoutAnchorablePaneGroup group: Add("Orientation", group.Orientation); break;
			case LayoutDocumentPaneGroup group: Add("Orientation", group.Orientation); break;
		}
		var positioned = (ILayoutPositionable)element;
		Add("DockWidth", positioned.DockWidth);
		Add("DockHeight", positioned.DockHeight);
		Add("DockMinWidth", positioned.DockMinWidth);
		Add("DockMinHeight", positioned.DockMinHeight);
		foreach (var child in ((ILayoutContainer)element).Children)
			xml.Add(Write(child, null));
		return xml;
	}

	/// <summary>Returns null for content the callback cancels and for unknown elements.</summary>
	private ILayoutElement? Read(XElement xml, string? kind)
	{
		string? Get(string attribute) => xml.Attribute(attribute)?.Value;
		double Number(string attribute, double fallback) => double.TryParse(Get(attribute), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
		bool Flag(string attribute, bool fallback) => bool.TryParse(Get(attribute), out var value) ? value : fallback;
		Orientation Direction() => Enum.TryParse<Orientation>(Get("Orientation"), out var value) ? value : Orientation.Horizontal;
		ILayoutElement? element = (kind ?? xml.Name.LocalName) switch
		{
			"LayoutPanel" => new LayoutPanel { Orientation = Direction() },
			"LayoutAnchorablePaneGroup" => new LayoutAnchorablePaneGroup { Orientation = Direction() },
			"LayoutDocumentPaneGroup" => new LayoutDocumentPaneGroup { Orientation = Direction() },
			"LayoutAnchorablePane" => new LayoutAnchorablePane(),
			"LayoutDocumentPane" => new LayoutDocumentPane(),
			"LayoutAnchorable" => new LayoutAnchorable { AutoHideWidth = Number("AutoHideWidth", 0), AutoHideHeight = Number("AutoHideHeight", 0) },
			"LayoutDocument" => new LayoutDocument(),
			_ => null
		};
		if (element is LayoutContent content)
		{
			content.ContentId = Get("ContentId") ?? "";
			content.Title = Get("Title");
			content.IsSelected = Flag("IsSelected", false);
			content.CanClose = Flag("CanClose", true);
			content.FloatingWidth = Number("FloatingWidth", 0);
			content.FloatingHeight = Number("FloatingHeight", 0);
			content.FloatingLeft = Number("FloatingLeft", 0);
			content.FloatingTop = Number("FloatingTop", 0);
			content.IsMaximized = Flag("IsMaximized", false);
			// The callback always starts with a null Content here. AvalonDock passes the view that
			// the content with the same ContentId had in the layout being replaced.
			var callback = new LayoutSerializationCallbackEventArgs(content, null);
			LayoutSerializationCallback?.Invoke(this, callback);
			if (callback.Cancel)
				return null;
			content.Content = callback.Content;
			if (Flag("IsActive", false))
				activeIds.Add(content.ContentId);
			return content;
		}
		if (element == null)
			return null;
		var positioned = (ILayoutPositionable)element;
		if (Get("DockWidth") is { } width)
			positioned.DockWidth = (GridLength)GridLengths.ConvertFromInvariantString(width)!;
		if (Get("DockHeight") is { } height)
			positioned.DockHeight = (GridLength)GridLengths.ConvertFromInvariantString(height)!;
		positioned.DockMinWidth = Number("DockMinWidth", 25);
		positioned.DockMinHeight = Number("DockMinHeight", 25);
		foreach (var child in xml.Elements())
			if (Read(child, null) is { } item)
				positioned.AddChild(item);
		return element;
	}
}
