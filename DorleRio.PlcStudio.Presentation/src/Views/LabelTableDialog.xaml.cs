/*
 * Two WPF pieces live here: a dialog that edits a label table through LabelTableViewModel, and an
 * element that draws one ladder grid cell. Every dialog button routes its work through Run, which
 * first commits any pending grid edit and scans the visual tree for validation errors, then shows
 * expected I/O and format failures in Feedback. CSV import and export convert bytes through
 * LabelCsv. LadderCellDrawing listens to its bound cell view model and redraws on any property
 * change. OnRender picks one drawing branch by element kind and places text through the scaled
 * Text helper.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Presentation.ViewModels;
namespace DorleRio.PlcStudio.Presentation.Views;
public partial class LabelTableDialog : Window
{
	private readonly LabelTableViewModel model;
	private readonly string projectName;
	public LabelTableDialog(MainWindowViewModel workspace, Guid? programId)
	{
		InitializeComponent();
		model=new(workspace,programId); DataContext=model; projectName=workspace.ProjectName;
		// A null programId means the global table. Otherwise First throws
		// InvalidOperationException if no program has that DocumentId.
		Title=programId is null?"全局标签 · Global1":$"局部标签 · {workspace.Programs.First(p=>p.DocumentId==programId).Name}";
		ClassColumn.ItemsSource=model.Classes;
		foreach(DataGridColumn column in Table.Columns)
		{
			if(column is DataGridTextColumn text) { text.ElementStyle=(Style)FindResource("LabelText"); text.EditingElementStyle=(Style)FindResource("LabelInput"); }
			if(column is DataGridComboBoxColumn combo) { combo.ElementStyle=(Style)FindResource("LabelChoice"); combo.EditingElementStyle=(Style)FindResource("LabelChoice"); }
		}
		// Local tables hide the remark, association, system and attribute columns.
		if(programId is not null) foreach(var c in new[]{RemarkColumn,AssociationColumn,SystemColumn,AttributesColumn}) c.Visibility=Visibility.Collapsed;
		// Keeps the window at least 40 px smaller than the work area in each direction.
		Width=Math.Min(Width,SystemParameters.WorkArea.Width-40); Height=Math.Min(Height,SystemParameters.WorkArea.Height-40);
	}
	/// <summary>
	/// The cell edit is committed before the row edit, and &amp;&amp; stops at the first failure.
	/// Focus() runs only for its side effect, and the tuple's second item, !HasErrors, is the
	/// result.
	/// </summary>
	private bool Commit()=>Table.CommitEdit(DataGridEditingUnit.Cell,true)&&Table.CommitEdit(DataGridEditingUnit.Row,true)&&(Focus(),!HasErrors(this)).Item2;
	private void SelectType_Click(object sender,RoutedEventArgs e) { if(sender is FrameworkElement element && element.DataContext is LabelTableRow row) Run(()=>{var editor=new LabelDataTypeDialog(row.DataType){Owner=this};if(editor.ShowDialog()==true)row.DataType=editor.SelectedType; }); }
	private static bool HasErrors(DependencyObject node)
	{
		// A depth-first search that returns at the first element whose validation reports an
		// error.
		if(Validation.GetHasError(node))return true; for(int i=0;i<VisualTreeHelper.GetChildrenCount(node);i++) if(HasErrors(VisualTreeHelper.GetChild(node,i)))return true; return false;
	}
	/// <summary>
	/// Only the listed exception types are reported in Feedback. Any other exception propagates to
	/// the caller.
	/// </summary>
	private void Run(Action action){try{if(!Commit()){Feedback.Text="请先修正表格或分配范围的输入。";return;}action();}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or FormatException or InvalidOperationException or ArgumentException){Feedback.Text=ex.Message;}}
	/// <summary>
	/// Selects the last row and scrolls it into view.
	/// </summary>
	private void Add_Click(object sender,RoutedEventArgs e)=>Run(()=>{model.Add();Table.SelectedItem=model.Rows[^1];Table.ScrollIntoView(Table.SelectedItem);});
	/// <summary>
	/// The selection is copied to an array first, because removing rows changes SelectedItems while
	/// it is being enumerated.
	/// </summary>
	private void Delete_Click(object sender,RoutedEventArgs e)=>Run(()=>{foreach(var row in Table.SelectedItems.OfType<LabelTableRow>().ToArray())model.Rows.Remove(row);});
	private void Apply_Click(object sender,RoutedEventArgs e)=>Run(()=>{model.Apply();Feedback.Text="标签及分配范围已应用，请保存工程；逻辑更改需重新编译下载。";});
	private void Confirm_Click(object sender,RoutedEventArgs e)=>Run(()=>{model.Apply();DialogResult=true;});
	/// <summary>
	/// Reading the file only loads rows into the model. The message tells the user that Apply
	/// validates types and addresses.
	/// </summary>
	private void Import_Click(object sender,RoutedEventArgs e)=>Run(()=>{var open=new OpenFileDialog{Filter="标签CSV|*.csv",Title="导入标签表（替换当前表的未应用内容）"};if(open.ShowDialog(this)==true){model.Load(LabelCsv.Read(File.ReadAllBytes(open.FileName),model.ProgramId));Feedback.Text="已读入标签表。点击应用验证类型和地址后保存到工程。";}});
	/// <summary>
	/// The default file name depends on whether the table is global or local.
	/// </summary>
	private void Export_Click(object sender,RoutedEventArgs e)=>Run(()=>{var save=new SaveFileDialog{Filter="标签CSV|*.csv",FileName=model.ProgramId is null?"Global1.csv":"局部标签.csv"};if(save.ShowDialog(this)==true)File.WriteAllBytes(save.FileName,LabelCsv.Write(model.Snapshot(),model.ProgramId,projectName));});
}
public sealed class LadderCellDrawing:FrameworkElement
{
	public LadderGridCellViewModel? Cell {get=>(LadderGridCellViewModel?)GetValue(CellProperty); set=>SetValue(CellProperty,value);}
	/// <summary>
	/// White ink is used on selected cells.
	/// </summary>
	private Brush Ink=>Cell?.IsSelected==true?Brushes.White:Brushes.Black;
	private static void CellChanged(DependencyObject sender,DependencyPropertyChangedEventArgs args)
	{
		LadderCellDrawing element = (LadderCellDrawing)sender;
		// Passing string.Empty subscribes to changes of every property, not a single named one.
		// Detaching from the old cell keeps a replaced view model from triggering redraws.
		if(args.OldValue is LadderGridCellViewModel old) PropertyChangedEventManager.RemoveHandler(old,element.CellPropertyChanged,string.Empty);
		if(args.NewValue is LadderGridCellViewModel current) PropertyChangedEventManager.AddHandler(current,element.CellPropertyChanged,string.Empty);
		element.InvalidateVisual();
	}
	private void CellPropertyChanged(object? sender,System.ComponentModel.PropertyChangedEventArgs args) => InvalidateVisual();
	/// <summary>
	/// AffectsRender redraws when the cell object is swapped. CellChanged covers changes inside the
	/// same object.
	/// </summary>
	public static readonly DependencyProperty CellProperty=DependencyProperty.Register(nameof(Cell),typeof(LadderGridCellViewModel),typeof(LadderCellDrawing),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender,CellChanged));
	protected override void OnRender(DrawingContext drawingContext)
	{
		base.OnRender(drawingContext); LadderGridCellViewModel? cell=Cell; if(cell is null)return;
		// y is the wire row: the annotation area sits above it. c is the horizontal centre.
		double w=ActualWidth,h=ActualHeight,y=cell.WireOffset+cell.AnnotationOffset,c=w/2;
		Pen pen=new(Ink,1.2); void Line(double a,double b,double d,double f)=>drawingContext.DrawLine(pen,new(a,b),new(d,f));
		// Vertical links are drawn at x = 0, above and/or below the wire row, unless suppressed.
		if(!cell.DisplaySuppressVertical&&cell.HasVerticalUp&&!cell.DisplaySuppressUp)Line(0,0,0,y); if(!cell.DisplaySuppressVertical&&cell.HasVerticalDown&&!cell.DisplaySuppressDown)Line(0,y,0,h);
		// An empty cell draws only its left and/or right half-wire, each meeting at the centre.
		if(cell.IsEmpty){if(cell.HasLeftWire)Line(0,y,c,y); if(cell.HasRightWire)Line(c,y,w,y);return;}
		// The contact range check depends on the declared order of LadderElementKind; reordering the
		// enum changes which kinds count as contacts.
		bool coil=cell.Kind is LadderElementKind.Coil or LadderElementKind.TimerOnDelay;
		bool contact=cell.Kind is >=LadderElementKind.NormallyOpenContact and <=LadderElementKind.FallingEdgeContact;
		bool block=LadderInstructionLayout.IsBracket(cell.Kind);
		bool branch=cell.Kind is LadderElementKind.LogicRisingEdge or LadderElementKind.LogicFallingEdge or LadderElementKind.LogicInvert;
		// r is half the symbol gap. It is 9 for coils, w/2-6 for contacts and blocks, 0 for logic
		// branches and 27 otherwise. For example, w = 60 gives a contact r = 24, so the right wire
		// starts at 54.
		double blockLeft=Math.Max(0,w-cell.BlockWidth),r=coil?9:contact||block?w/2-6:branch?0:27;
		// For blocks and contacts the left wire stops at the left bracket, 6 px inside blockLeft.
		if(cell.HasLeftWire)Line(0,y,block||contact?blockLeft+6:c-r,y); if(cell.HasRightWire)Line(c+r,y,w,y);
		if(coil)
		{
			// A coil is two 22 px bars at c±9.
			Line(c-9,y-11,c-9,y+11);Line(c+9,y-11,c+9,y+11);
		}
		else if(block)
		{
			// Square brackets: the left one is at blockLeft+6 and the right one is at w-6, each
			// with 6 px serifs.
			Line(blockLeft+6,y-11,blockLeft+6,y+11);Line(blockLeft+6,y-11,blockLeft+12,y-11);Line(blockLeft+6,y+11,blockLeft+12,y+11);
			Line(w-6,y-11,w-6,y+11);Line(w-12,y-11,w-6,y-11);Line(w-12,y+11,w-6,y+11);
			double x=blockLeft;
			// Tokens are laid left to right from blockLeft, each in a slot sized by SlotWidth.
			// Only tokens after the first get operand colouring.
			for(int i=0;i<cell.BlockTokens.Count;i++)
			{
				string token=cell.BlockTokens[i]; double blockWidth=LadderInstructionLayout.SlotWidth(token,i,cell.TextScale);
				Text(drawingContext,token,x+blockWidth/2,y-11,16,i>0); x+=blockWidth;
			}
			// Blocks return here, so no operand or parameter is drawn beneath them.
			return;
		}
		else if(contact)
		{
			StreamGeometry bridge=new();
			using(StreamGeometryContext context=bridge.Open())
			{
				// Two bowed arcs, one inside each edge of the contact span.
				context.BeginFigure(new(blockLeft+10,y-11),false,false); context.BezierTo(new(blockLeft+4,y-4),new(blockLeft+4,y+4),new(blockLeft+10,y+11),true,false);
				context.BeginFigure(new(w-10,y-11),false,false); context.BezierTo(new(w-4,y-4),new(w-4,y+4),new(w-10,y+11),true,false);
			}
			drawingContext.DrawGeometry(null,pen,bridge);
			Text(drawingContext,cell.Operand,(blockLeft+w)/2,y-11,16,true);
			if(cell.Kind==LadderElementKind.TimerOnDelay)Text(drawingContext,cell.Parameter,(blockLeft+w)/2,cell.AnnotationOffset,16,true);
			return;
		}
		else if(branch)
		{
			// A diagonal slash across the wire marks inversion.
			if(cell.Kind==LadderElementKind.LogicInvert)Line(c-11,y+9,c+11,y-9);
			else if(cell.Kind is LadderElementKind.LogicRisingEdge or LadderElementKind.LogicFallingEdge)
			{
				// MEP (rising edge of the result) points up and MEF points down.
				double d=cell.Kind==LadderElementKind.LogicRisingEdge?-1:1;Line(c,y-d*12,c,y+d*12);Line(c,y+d*12,c-4,y+d*5);Line(c,y+d*12,c+4,y+d*5);
			}
			return;
		}
		else
		{
			// Box 2r wide and 22 px tall, centred on the wire.
			drawingContext.DrawRectangle(null,pen,new(c-r,y-11,r*2,22));
			string id=cell.Kind switch{LadderElementKind.TimerOnDelay=>"TON",LadderElementKind.CounterUp=>"CTU",LadderElementKind.CompareEqual=>"=",LadderElementKind.Move=>"MOV",_=>"?"};
			Text(drawingContext,id,c,y-7,11);
		}
		// The operand goes in the annotation band above the symbol. A non-blank parameter goes 15
		// px above the bottom edge.
		Text(drawingContext,cell.Operand,c,cell.AnnotationOffset+2,14,true); if(!string.IsNullOrWhiteSpace(cell.Parameter))Text(drawingContext,cell.Parameter,c,h-15,11,true);
	}
	private void Text(DrawingContext dc,string value,double center,double top,double size,bool operand=false)
	{
		double scale=LadderDisplaySettings.GetTextScale(this);
		// Operand text that LabelResolver accepts as an identifier is drawn in violet, or plum
		// when selected. All other text uses Ink.
		Brush brush=!operand||!LabelResolver.IsIdentifier(value)?Ink:Cell?.IsSelected==true?Brushes.Plum:Brushes.DarkViolet;
		FormattedText text=new(value,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,LadderInstructionLayout.Typeface,size*scale,brush,VisualTreeHelper.GetDpi(this).PixelsPerDip);
		// Raises the text by half its extra height from scaling, clamped at 0. For example, size
		// 16 at scale 1.5 moves it up 4 px.
		top=Math.Max(0,top-size*(scale-1)/2);
		dc.DrawText(text,new(center-text.Width/2,top));
	}
}
