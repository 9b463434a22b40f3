using System.Windows;
namespace StokDepo;
public sealed class OutputWindow : Window
{
    public OutputWindow(Settings settings, Document document) { }
    public OutputWindow(Settings settings, Report report, string fileName, Func<List<PrintPage>>? pages = null) { }
}
