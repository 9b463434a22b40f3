using System.Windows;
namespace StokDepo;
public sealed class VendorComparisonWindow : Window
{
    public VendorComparisonWindow(Database db, string fileId) { }
}
