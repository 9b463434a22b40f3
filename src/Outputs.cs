/*
 * Lays a report out as pages of positioned text cells and logo images, measured in points on a 595
 * by 842 page. It then renders those same pages either to PDF bytes with PdfSharp or to a WPF
 * paginator for preview and printing. Build wraps text using a scratch PdfSharp page, repeats a
 * page banner and column header, and splits tall rows across pages. It then appends notes and a
 * numbered footer. Sale turns a document's lines and totals into a Report for Build, and Work runs
 * such preparation on one background STA thread and returns a task for the result.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace StokDepo;
public static class Outputs {
    /// <summary>
    /// Feeds the single worker thread started in the static constructor, so queued actions run one
    /// at a time in the order they were added.
    /// </summary>
    private static readonly BlockingCollection<Action> Queue = new();
    public static List<PrintPage> Build(Settings company, Report report) {
        // Every column needs a positive width and a matching header, because widths are later
        // divided by their sum and indexed alongside headers.
        if (report.Widths.Length==0 || report.Widths.Any(w=>w<=0) || report.Widths.Length!=report.Headers.Length) throw new InvalidOperationException("Rapor sütunlarını kontrol edin.");
        using var doc = new PdfDocument(); using var measure = XGraphics.FromPdfPage(doc.AddPage()); var normal = new XFont("Segoe UI",9); var large = new XFont("Segoe UI",20,XFontStyleEx.Bold); var title = new XFont("Segoe UI",13,XFontStyleEx.Bold); var pages = new List<PrintPage>(); var cells = new List<PrintCell>(); double y=0, headerBottom=0;
        // Widths are scaled to fill 511 points, from x=42 to x=553; for example, widths 1 and 3
        // become 127.75 and 383.25.
        double[] widths = report.Widths.Select(w=>w*511/report.Widths.Sum()).ToArray(); using var logo = company.LogoBytes == null ? null : XImage.FromStream(new MemoryStream(company.LogoBytes,false));
        // Only the first SummaryCount non-blank notes are counted, at 15 points per wrapped line,
        // so the totals block can be kept on the same page as the last row.
        var notesHeight = report.Notes.Take(report.SummaryCount).Where(n=>!string.IsNullOrWhiteSpace(n)).Sum(n=>Wrap(n,501,normal).Count*15);
        // Replaces the cell list so later cells land on the new page, resets y to 40, and records
        // in headerBottom where content starts below the banner.
        void NewPage() {
            cells = new List<PrintCell>(); var page = new PrintPage(cells); pages.Add(page); y=40;
            // The logo fits a 96 by 60 box with its aspect ratio kept and is right-aligned at 553;
            // for example, 200 by 100 pixels gives scale 0.48, so 96 by 48 drawn at x=457.
            if (logo != null) { var scale = Math.Min(96.0 / logo.PixelWidth, 60.0 / logo.PixelHeight); double width = logo.PixelWidth*scale, height = logo.PixelHeight*scale; page.Images.Add(new PrintImage(553-width, 40, width, height, company.LogoBytes!)); }
            // With a logo the company name is narrowed to 399 points so it stays left of the
            // image.
            double left = logo == null ? 511 : 399; foreach (var line in Wrap(company.Company, left, large)) { cells.Add(new PrintCell(42,y,left,25,line,20,true)); y += 26; }
            // Pushes the following text below the logo area, whose top is 40 and whose height is
            // at most 60.
            if (logo != null) y = Math.Max(y, 106);
            foreach (var line in Wrap(report.Title,511,title)) { cells.Add(new PrintCell(42,y+6,511,19,line,13,true,"#087E79")); y+=21; }
            y+=11; foreach (var line in Wrap(company.Phone + "  " + company.TaxInfo,511,normal)) { cells.Add(new PrintCell(42,y,511,12,line,9,false)); y+=12; }
            y+=12; foreach (var line in Wrap(report.Subtitle,511,normal)) { cells.Add(new PrintCell(42,y,511,13,line,9,true)); y+=13; }
            y+=14; headerBottom = y;
        }
        // Starts a new page first when fewer than about 54 points remain, then draws the 27-point
        // header row across all columns.
        void Header() { if (y>720) NewPage(); double x=42; for(var i=0;i<widths.Length;i++){ cells.Add(new PrintCell(x,y,widths[i],27,report.Headers[i],8,true,"#355C68","#E6F1F2")); x+=widths[i]; } y+=27; }
        void NextPage() { NewPage(); Header(); }
        // Wraps greedily word by word; a word wider than the width is broken by character, a blank
        // paragraph yields an empty line, and null text is treated as empty.
        List<string> Wrap(string text,double width,XFont font) {
            var lines = new List<string>();
            foreach (var paragraph in (text ?? "").Replace("\r","").Split('\n')) {
                if (paragraph.Length == 0) { lines.Add(""); continue; }
                string line = "";
                foreach (var word in paragraph.Split(' ')) {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (measure.MeasureString(candidate, font).Width <= width) line = candidate;
                    else {
                        if (line.Length > 0) { lines.Add(line); line = ""; }
                        foreach (var c in word) {
                            // The length check puts at least one character on each line, even when
                            // a single character is wider than the limit, so the loop always
                            // advances.
                            if (line.Length > 0 && measure.MeasureString(line + c, font).Width > width) { lines.Add(line); line = ""; }
                            line += c;
                        }
                    }
                }
                if (line.Length > 0) lines.Add(line);
            }
            return lines;
        }
        NewPage();
        if (!string.IsNullOrWhiteSpace(report.Introduction)) {
            foreach (var line in Wrap(report.Introduction,501,normal)) { if (y>750) NewPage(); cells.Add(new PrintCell(47,y,501,15,line,9)); y+=15; }
            y+=15;
        }
        Header();
        for (int r=0;r<report.Rows.Count;r++) {
            var values = report.Rows[r]; if (values.Length != widths.Length) throw new InvalidOperationException("Rapor sütunları eşleşmiyor.");
            // Each value wraps to its column width less 5 points of padding per side, and the
            // tallest column sets the row height.
            var wrapped = values.Select((value, i)=>Wrap(value, widths[i]-10, normal)).ToArray(); int maxLines = wrapped.Max(w=>w.Count);
            // For the last row, a page break is taken before the row when the row, an 18-point gap
            // and the summary notes fit on a fresh page but not in the space left, so the totals
            // are not separated from the final row.
            if (r==report.Rows.Count-1 && notesHeight > 0 && maxLines*13+10+18+notesHeight <= 774-headerBottom-27 && y + maxLines*13+10+18+notesHeight > 774) { NextPage(); }
            int emitted=0;
            while (emitted < maxLines) { 
                // Counts how many 13-point lines fit above 774 after 10 points of padding; for
                // example, y=700 gives (774-700-10)/13 = 4.9, so 4 lines.
                int maxRows = (int)((774-y-10)/13); if (maxRows < 1) { NextPage(); maxRows = (int)((774-y-10)/13); }
                // Reached when the banner and header alone fill a fresh page, which would
                // otherwise loop forever.
                if (maxRows < 1) throw new InvalidOperationException("Belge başlığı çok uzun; firma ve başlık bilgilerini kısaltın.");
                int count = Math.Min(maxRows, maxLines-emitted); double h = count*13+10; double x=42;
                for (int col=0; col<wrapped.Length; col++) {
                    // A shaded background cell spans the whole chunk, alternating fill by row
                    // index, and the text lines are drawn inset by 5 points.
                    cells.Add(new PrintCell(x,y,widths[col],h,"",9,false,"#243C48",r%2==0?"#FBFCFD":"#FFFFFF"));
                    for (int line=0; line<count && emitted+line<wrapped[col].Count; line++) cells.Add(new PrintCell(x+5,y+5+line*13,widths[col]-10,13,wrapped[col][emitted+line],9));
                    x += widths[col];
                }
                // A row too tall for the page continues on the next page, beneath a repeated
                // header.
                y += h; emitted += count; if (emitted < maxLines) NextPage();
            }
        }
        y += 18;
        // Moves the notes to a new page when they would fit on a fresh one but overflow the 785
        // limit here.
        if (notesHeight > 0 && notesHeight <= 785-headerBottom-12 && y + notesHeight > 785) { NewPage(); y += 12; }
        // Notes print in order: report notes, the company output note, then the address; blank
        // ones are dropped, and every wrapped line of a note starting with the grand-total prefix
        // is bold.
        foreach (var note in report.Notes.Concat(new[]{company.OutputNote}).Concat(company.Address.Length>0?new[]{"İşletme adresi: "+company.Address}:Array.Empty<string>()).Where(n=>!string.IsNullOrWhiteSpace(n))) foreach (var line in Wrap(note,501,normal)) { if(y>770){NewPage();y+=12;} cells.Add(new PrintCell(47,y,501,15,line,9,note.StartsWith("GENEL TOPLAM"))); y+=15; }
        // The footer is added only after layout ends, so every page shows the final page count.
        for (int i=0;i<pages.Count;i++) pages[i].Cells.Add(new PrintCell(42,805,511,15,$"Stok Depo 4.0.3   ·   {DateTime.Now:dd.MM.yyyy HH:mm}                                                Sayfa {i+1} / {pages.Count}",8,false,"#768B93"));
        return pages;
    }
    static Outputs() {
        // A background thread does not keep the process alive; it blocks on the queue and runs
        // each action as it arrives.
        var worker = new Thread(() => { foreach (var action in Queue.GetConsumingEnumerable()) action(); }) { IsBackground = true, Name = "Stok Depo belge hazırlığı" };
        // Requests an STA apartment, which WPF objects created by queued work require.
        worker.TrySetApartmentState(ApartmentState.STA); worker.Start();
    }
    /// <summary>Runs document preparation on a persistent STA thread.</summary>
    public static Task<T> Work<T>(Func<T> action) {
        // Asynchronous continuations keep awaiting code from running on the worker thread and
        // holding up the queue.
        var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Exceptions are passed to the returned task instead of ending the worker loop.
        Queue.Add(() => { try { source.SetResult(action()); } catch (Exception ex) { source.SetException(ex); } });
        return source.Task;
    }
    public static Report Sale(Document d) {
        var title = d.TypeName.Length > 0 ? d.TypeName : "İşlem belgesi";
        var subtitle = $"{d.Number}   ·   {d.Date:dd.MM.yyyy}   ·   {d.PartyName}" + (d.Canceled ? "   ·   İPTAL" : "");
        var headers = new[]{"Ürün / hizmet","Miktar","Birim","Fiyat","İsk. %","KDV %","Tutar"}; var widths = new[]{184d,48,44,68,45,45,77};
        // The first column appends each optional attribute only when it is present.
        var rows = d.Lines.Select(l=>new[]{l.Name + (l.InputUnit.Length>0?" · "+l.ConversionText:"") + (l.Extra>0?" · Ek gider: "+N.Money(l.Extra,d.Currency):"") + (l.TaxIncluded?" · Fiyat KDV dahil":"") + (l.Lot.Length>0?" · Lot: "+l.Lot:"") + (l.Serial.Length>0?" · Seri: "+l.Serial:"") + (l.Shelf.Length>0?" · Raf: "+l.Shelf:"") + (l.Expiry.HasValue?" · SKT: "+l.Expiry.Value.ToString("dd.MM.yyyy"):""),N.Qty(l.Quantity),l.Unit,N.Qty(l.Price),N.Qty(l.Discount),N.Qty(l.Tax),l.Total.ToString("N2",N.Tr)}).ToList();
        // The order of these notes matters: SummaryCount counts from the start of the list.
        var notes = new List<string>{"Ara toplam: "+N.Money(d.Lines.Sum(l=>l.Gross),d.Currency),"İskonto: "+N.Money(d.Lines.Sum(l=>l.DiscountAmount),d.Currency),"KDV hariç toplam: "+N.Money(d.Lines.Sum(l=>l.Net),d.Currency)};
        notes.AddRange(d.Lines.GroupBy(l=>l.Tax).OrderBy(g=>g.Key).Select(g=>$"KDV %{N.Qty(g.Key)}: {N.Money(g.Sum(l=>l.TaxAmount),d.Currency)} · Matrah {N.Money(g.Sum(l=>l.Net),d.Currency)}"));
        notes.Add("Toplam KDV: "+N.Money(d.Lines.Sum(l=>l.TaxAmount),d.Currency));
        notes.Add("GENEL TOPLAM: "+d.TotalText); notes.Add(d.Currency!="TRY"?"İşlem kuru: "+N.Qty(d.Rate)+" · TL karşılığı: "+N.Money(d.BaseAmount,"TRY"):""); notes.Add(d.Due!=null?$"Vade: {d.Due:dd.MM.yyyy}":""); notes.Add(d.Note);
        // SummaryCount covers 3 fixed lines, one line per distinct tax rate, the total tax, the
        // grand total and, for a non-TRY currency, the rate line; for example, two rates in TRY
        // give 7.
        return new Report(title,subtitle,headers,widths,rows,notes){SummaryCount=5+d.Lines.Select(l=>l.Tax).Distinct().Count()+(d.Currency!="TRY"?1:0)};
    }
    public static byte[] Pdf(List<PrintPage> pages) {
        // Expects colors written as "#RRGGBB".
        XColor Color(string s)=>XColor.FromArgb(Convert.ToInt32(s.Substring(1,2),16),Convert.ToInt32(s.Substring(3,2),16),Convert.ToInt32(s.Substring(5,2),16));
        using var doc=new PdfDocument(); doc.Info.Title="Stok Depo işlem dökümü"; doc.Info.Creator="Stok Depo 4.0.3 / VelteRel";
        foreach (var page in pages) {
            // Each page is set to 595 by 842 points, the coordinate space Build lays out in.
            var p=doc.AddPage(); p.Width=XUnit.FromPoint(595); p.Height=XUnit.FromPoint(842); using var g=XGraphics.FromPdfPage(p);
            foreach (var image in page.Images) { using var stream = new MemoryStream(image.Bytes,false); using var x = XImage.FromStream(stream); g.DrawImage(x,image.X,image.Y,image.Width,image.Height); }
            // Filled cells draw their rectangle and inset the text by 5 and 7 points; unfilled
            // cells draw text at their origin.
            foreach(var c in page.Cells){ if(c.Fill!=null)g.DrawRectangle(new XSolidBrush(Color(c.Fill)),c.X,c.Y,c.Width,c.Height); if(c.Text.Length>0)g.DrawString(c.Text,new XFont("Segoe UI",c.Size,c.Bold?XFontStyleEx.Bold:XFontStyleEx.Regular),new XSolidBrush(Color(c.Color)),new XRect(c.X+(c.Fill!=null?5:0),c.Y+(c.Fill!=null?7:0),c.Width,c.Height),XStringFormats.TopLeft); }
        }
        using var ms=new MemoryStream(); doc.Save(ms,false); return ms.ToArray();
    }
    public static DocumentPaginator Wpf(List<PrintPage> pages)=>new PreviewPaginator(pages);
    /// <summary>
    /// Multiplying by 96/72 converts points to WPF device-independent pixels.
    /// </summary>
    sealed class PreviewPaginator : DocumentPaginator { List<PrintPage> pages; public PreviewPaginator(List<PrintPage> pages){ this.pages=pages; PageSize=new Size(595*96.0/72,842*96.0/72); } public override bool IsPageCountValid=>true; public override int PageCount=>pages.Count; public override IDocumentPaginatorSource? Source=>null; public override Size PageSize{get;set;}
        /// <summary>
        /// Out-of-range page numbers return DocumentPage.Missing.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber){ if(pageNumber<0||pageNumber>=pages.Count)return DocumentPage.Missing; var host=new FixedPage{Width=595*96.0/72,Height=842*96.0/72,Background=Brushes.White};
            foreach(var image in pages[pageNumber].Images){ var visual=new Image{Source=CompanyLogo.Decode(image.Bytes),Width=image.Width*96/72,Height=image.Height*96/72,Stretch=Stretch.Uniform}; FixedPage.SetLeft(visual,image.X*96/72); FixedPage.SetTop(visual,image.Y*96/72); host.Children.Add(visual); }
            // Mirrors the PDF rendering; wrapping is off because Build has already split the text
            // into lines.
            foreach(var c in pages[pageNumber].Cells){ var box=new Border{Width=c.Width*96/72,Height=c.Height*96/72,Background=c.Fill==null?null:Ui.Brush(c.Fill)}; if(c.Text.Length>0)box.Child=new TextBlock{Text=c.Text,FontFamily=new FontFamily("Segoe UI"),FontSize=c.Size*96/72,FontWeight=c.Bold?FontWeights.Bold:FontWeights.Normal,Foreground=Ui.Brush(c.Color),TextWrapping=TextWrapping.NoWrap,Margin=c.Fill!=null?new Thickness(5*96.0/72,7*96.0/72,0,0):new Thickness(0)}; FixedPage.SetLeft(box,c.X*96/72); FixedPage.SetTop(box,c.Y*96/72); host.Children.Add(box); }
            // Measuring and arranging give the fixed page a layout before it is handed out as a
            // DocumentPage.
            host.Measure(PageSize); host.Arrange(new Rect(PageSize)); host.UpdateLayout(); return new DocumentPage(host,PageSize,new Rect(PageSize),new Rect(PageSize)); }
    }
}
