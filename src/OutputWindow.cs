/*
 * Shows a report or a sale document as WPF pages. Pages are built off the UI thread when the
 * window loads, and that single list then feeds the preview, the print dialog and PDF export. The
 * toolbar stays disabled until loading ends, and is disabled again while each action runs, so
 * printing or saving cannot start before pages exist or overlap.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace StokDepo;

/// <summary>Page-by-page preview of a report or document, with print and PDF save.</summary>
public sealed class OutputWindow : Window
{
    /// <summary>
    /// A sale document is turned into a report, and its number becomes the default PDF file name.
    /// </summary>
    public OutputWindow(Settings settings, Document document) : this(settings, Outputs.Sale(document), document.Number) { }

    public OutputWindow(Settings settings, Report report, string fileName, Func<List<PrintPage>>? pages = null)
    {
        Ui.Size(this, report.Title, 900, 940);
        DockPanel root = new() { Margin = new Thickness(22) };
        Content = root;
        WrapPanel tools = new() { IsEnabled = false };
        DockPanel.SetDock(tools, Dock.Bottom); root.Children.Add(tools);
        DocumentPageView view = new();
        root.Children.Add(new Border { Background = Ui.Brush("#D9E2E5"), Padding = new Thickness(12), Child = view });
        TextBlock count = Ui.Text("Hazırlanıyor…");
        count.Margin = new Thickness(10, 0, 10, 0);
        List<PrintPage> list = [];
        // The index is clamped into range: with 3 pages, asking for page 5 shows "Sayfa 3 / 3". An
        // empty list shows "Sayfa 1 / 0".
        void Show(int i) { view.PageNumber = Math.Clamp(i, 0, Math.Max(0, list.Count - 1)); count.Text = $"Sayfa {view.PageNumber + 1} / {list.Count}"; }
        async Task Run(Func<Task> action)
        {
            // Errors are shown in a dialog, and the finally block re-enables the tools even after
            // a failed load, which leaves an empty page list.
            tools.IsEnabled = false;
            try { await action(); }
            catch (Exception ex) { Ui.Error(this, ex); }
            finally { tools.IsEnabled = true; }
        }
        tools.Children.Add(Ui.Button("‹", (_, _) => Show(view.PageNumber - 1)));
        tools.Children.Add(count);
        tools.Children.Add(Ui.Button("›", (_, _) => Show(view.PageNumber + 1)));
        tools.Children.Add(Ui.Button("Yazdır", async (_, _) => await Run(() =>
        {
            PrintDialog dialog = new();
            // Settings.Printer is the preferred queue; empty or not found keeps the Windows default.
            if (settings.Printer.Length > 0 && new LocalPrintServer().GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
                .FirstOrDefault(q => q.Name.Equals(settings.Printer, StringComparison.OrdinalIgnoreCase) || q.FullName.Equals(settings.Printer, StringComparison.OrdinalIgnoreCase)) is { } queue)
                dialog.PrintQueue = queue;
            // The page list already built is printed; cancelling the dialog prints nothing.
            if (dialog.ShowDialog() == true) dialog.PrintDocument(Outputs.Wpf(list), report.Title);
            return Task.CompletedTask;
        }), true));
        tools.Children.Add(Ui.Button("PDF olarak kaydet", async (_, _) => await Run(async () =>
        {
            SaveFileDialog dialog = new() { Filter = "PDF belgesi|*.pdf", FileName = fileName + ".pdf" };
            if (dialog.ShowDialog(this) != true) return;
            // The PDF is rendered in the background from the same page list the preview shows, so
            // the file matches the preview.
            var bytes = await Outputs.Work(() => Outputs.Pdf(list));
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
        })));
        tools.Children.Add(Ui.Button("Kapat", (_, _) => Close()));
        Loaded += async (_, _) => await Run(async () =>
        {
            // Pages supplied by the caller take precedence over building them from the report.
            list = await Outputs.Work(() => pages?.Invoke() ?? Outputs.Build(settings, report));
            view.DocumentPaginator = Outputs.Wpf(list);
            Show(0);
        });
    }
}
