using System.Windows;
using System.Windows.Controls;

namespace StokDepo;

public partial class MainWindow : Window
{
    private async System.Threading.Tasks.Task ShowDocumentOutput(Document d)
    {
        var document = await Task.Run(() => db.GetDocument(d.Id)) ?? throw new InvalidOperationException("Belge bulunamadı.");
        new OutputWindow(db.ReadSettings(), document) { Owner = this }.ShowDialog();
    }

    private async Task ShowReportOutput(string s, string q, RecordFilter f)
    {
        var report = await Task.Run(() => db.ListReport(s, q, f, true));
        if (report.Rows.Count == 0) { ShowSelectionHint(); return; }
        new OutputWindow(db.ReadSettings(), report, "Stok-Depo-Rapor", null) { Owner = this }.ShowDialog();
    }
}
