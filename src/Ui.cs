/*
 * Builds the WPF pieces the app's windows share: brushes from hex strings, text blocks, buttons,
 * cards, combo boxes and data grids, plus window setup, confirmation and error dialogs, and a
 * one-field prompt. The helpers keep no state of their own. Each call creates new controls, and
 * the window helpers only set properties and handlers on the window passed in.
 */
using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Data;using System.Windows.Media;using System.Windows.Media.Imaging;
using System.Windows.Input;
namespace StokDepo;
/// <summary>
/// Button attaches the click handler before returning it. Primary buttons get the teal fill with a
/// matching border and white text, while others keep the default style. Brush fails if the hex
/// string cannot be converted.
/// </summary>
public static class Ui{public static Brush Brush(string hex)=>(Brush)new BrushConverter().ConvertFromString(hex)!;public static TextBlock Text(string text,double size=14,bool bold=false)=>new(){Text=text,FontSize=size,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.Wrap};public static TextBlock Note(string text)=>new(){Text=text,Foreground=Brush("#657C86"),TextWrapping=TextWrapping.Wrap,Margin=new(0,6,0,16),LineHeight=22};public static Button Button(string text,RoutedEventHandler action,bool primary=false){var b=new Button{Content=text};if(primary){b.Background=Brush("#087E79");b.Foreground=Brushes.White;b.BorderBrush=b.Background;}b.Click+=action;return b;}public static Border Card(UIElement child)=>new(){Background=Brushes.White,CornerRadius=new(12),Padding=new(20),BorderBrush=Brush("#E0E8EB"),BorderThickness=new(1),Child=child};
/// <summary>
/// Requested sizes are clamped to the screen work area, and the minimum size never exceeds the
/// resulting size. For example, a 740 by 720 request on a 1366 by 680 work area opens at 740 by 680
/// with a 460 by 350 minimum. Escape closes the window and marks the key handled.
/// </summary>
public static void Size(Window w,string title,double width=740d,double height=720d){w.Title=title;w.Background=Brush("#F4F7F8");w.Foreground=Brush("#172F3A");w.FontFamily=new("Segoe UI");w.FontSize=14;w.Icon=BitmapFrame.Create(new Uri("pack://application:,,,/Assets/app.ico"));w.Width=Math.Min(width,SystemParameters.WorkArea.Width);w.Height=Math.Min(height,SystemParameters.WorkArea.Height);w.MinWidth=Math.Min(460,w.Width);w.MinHeight=Math.Min(350,w.Height);w.MaxHeight=SystemParameters.WorkArea.Height;w.WindowStartupLocation=WindowStartupLocation.CenterOwner;w.ShowInTaskbar=false;w.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape){w.Close();e.Handled=true;}};}
/// <summary>
/// The exception is recorded for support before the message box is shown, so the record is made
/// whatever the user then does.
/// </summary>
public static void Error(Window w,Exception ex){SupportReport.Record(ex);MessageBox.Show(w,ex.Message,"İşlem tamamlanamadı",MessageBoxButton.OK,MessageBoxImage.Warning);}
public static bool Confirm(Window w,string text)=>MessageBox.Show(w,text,"Stok Depo",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes;
public static DataGrid Grid(params (string Title,string Path,double Width)[] columns){var grid=new DataGrid();
var style=new Style(typeof(TextBlock));
style.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.NoWrap));
style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis));
// Each cell uses its own text as a tooltip, so values cut off by the ellipsis can still be read in
// full.
style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,new Binding("Text"){RelativeSource=new(RelativeSourceMode.Self)}));
// A negative width means star sizing with its magnitude and a 180 minimum, so -2 gives a 2*
// column. Any other width is fixed pixels with a 70 minimum.
foreach(var(Title,Path,Width)in columns)grid.Columns.Add(new DataGridTextColumn{Header=Title,Binding=new Binding(Path),ElementStyle=style,Width=Width<0?new DataGridLength(-Width,DataGridLengthUnitType.Star):new DataGridLength(Width),MinWidth=Width<0?180:70});
// Headers get the same single-line, ellipsis-trimmed text with a tooltip as the cells.
var template=new DataTemplate();
var text=new FrameworkElementFactory(typeof(TextBlock));
text.SetBinding(TextBlock.TextProperty,new Binding());
text.SetBinding(FrameworkElement.ToolTipProperty,new Binding());
text.SetValue(TextBlock.TextWrappingProperty,TextWrapping.NoWrap);
text.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);
template.VisualTree=text;
// The header style is based on the application's own header style resource, so adding the template
// keeps the theme. FindResource throws if that resource is absent.
grid.ColumnHeaderStyle=new(typeof(DataGridColumnHeader),(Style)Application.Current.FindResource(typeof(DataGridColumnHeader)));
grid.ColumnHeaderStyle.Setters.Add(new Setter(DataGridColumnHeader.ContentTemplateProperty,template));
return grid;}
/// <summary>
/// OnSave is set to a completed task, so the dialog has nothing else to save. The result is the
/// trimmed input when ShowDialog returns true, and null otherwise.
/// </summary>
public static string? Ask(Window owner,string title,string label,string value=""){var dialog=new FormWindow(title,520,300){Owner=owner};var input=dialog.Input(label,value);dialog.OnSave=()=>Task.CompletedTask;return dialog.ShowDialog()==true?input.Text.Trim():null;}
public static Rect Screen=>SystemParameters.WorkArea;
public static decimal PercentValue(TextBox input,string label)=>N.Percent(input.Text,label);
/// <summary>
/// The given value is applied both as the text and as the selected item.
/// </summary>
public static ComboBox Combo(IEnumerable<string> values,string value,bool editable=false)=>new(){ItemsSource=values,Text=value,IsEditable=editable,SelectedItem=value};}
/// <summary>Keyboard shortcut command that runs the given action.</summary>
public sealed class ActionCommand(Action execute):ICommand{public event EventHandler? CanExecuteChanged{add{}remove{}}public bool CanExecute(object? parameter)=>true;public void Execute(object? parameter)=>execute();}
