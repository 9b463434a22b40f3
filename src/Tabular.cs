/*
 * Converts between tables held as lists of string arrays and files. It writes semicolon-separated
 * CSV and reads either CSV or the sheet1 part of an .xlsx, skipping blank rows in both cases. It
 * writes an import template in either format and turns read rows into ImportRow previews. Template
 * and Csv write headers in the order of Columns, and Preview's map uses the same indexes. The
 * import path is Read followed by Preview.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace StokDepo;

/// <summary>CSV and XLSX tables for product import and list export.</summary>
public static class Tabular
{
    /// <summary>
    /// The order fixes the map indexes Preview reads: 0 name, 1 barcode, 2 category, 3 unit, 4 buy,
    /// 5 sell, 6 tax, 7 critical, 8 opening stock, 9 note.
    /// </summary>
    public static readonly string[] Columns = ["Ürün adı", "Barkod", "Kategori", "Birim", "Alış fiyatı", "Satış fiyatı", "KDV %", "Kritik stok", "Başlangıç stoğu", "Açıklama"];

    /// <summary>Excel compatible CSV: UTF-8 with BOM, ';' separated, quoted when needed.</summary>
    public static void Csv(string path, IEnumerable<string[]> rows) =>
        File.WriteAllLines(path, rows.Select(r => string.Join(";", r.Select(v => v.IndexOfAny([';', '"', '\n', '\r']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\""))), new UTF8Encoding(true));

    /// <summary>Rows of a .csv or the first sheet of a .xlsx; rows without any value are left out. The file is only read.</summary>
    public static List<string[]> Read(string path)
    {
        // Sharing ReadWrite lets the file be opened even while another process holds it open for
        // writing.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)) return Sheet(file);
        using var memory = new MemoryStream();
        file.CopyTo(memory);
        // The bytes are kept so the same content can be decoded a second time with code page 1254.
        // StreamReader also strips a UTF-8 BOM when one is present.
        byte[] bytes = memory.ToArray();
        string text;
        // UTF-8 (Excel'in "CSV UTF-8" biçimi); geçersiz baytlarda Türkçe Windows'un ANSI kod sayfası 1254.
        try { text = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true)).ReadToEnd(); }
        catch (DecoderFallbackException) { text = CodePagesEncodingProvider.Instance.GetEncoding(1254)!.GetString(bytes); }
        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        // The loop runs one position past the end and treats that position as '\n', so the last
        // row is flushed even when the file has no final line break.
        for (int i = 0; i <= text.Length; i++)
        {
            char c = i < text.Length ? text[i] : '\n';
            // Inside quotes, ';' and line breaks are kept as text and "" becomes one quote. A
            // quote opens a quoted field only at the start of a cell; elsewhere it is kept as
            // text. Characters after a closing quote are appended, so "ab"c reads as abc.
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"' && cell.Length == 0) quoted = true;
            else if (c == ';') { row.Add(cell.ToString()); cell.Clear(); }
            else if (c is '\r' or '\n')
            {
                // CRLF counts as one break, and a lone CR also ends a row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear();
                // A line like ";;" yields only empty cells and is dropped, and so is a line
                // holding just "".
                if (row.Any(s => s.Length > 0)) rows.Add([.. row]);
                row.Clear();
            }
            else cell.Append(c);
        }
        return rows;
    }

    /// <summary>
    /// Loads the shared string table first, then streams the rows of sheet1.xml and turns each row
    /// into an array of cell texts indexed by column.
    /// </summary>
    static List<string[]> Sheet(Stream file)
    {
        using var zip = new ZipArchive(file, ZipArchiveMode.Read);
        var shared = new List<string>();
        // Each shared string joins all its t descendants, so rich-text runs come out as one
        // string. Without the part the list stays empty.
        if (zip.GetEntry("xl/sharedStrings.xml") is { } entry)
            using (var s = entry.Open())
            {
                var root = XDocument.Load(s).Root!;
                shared.AddRange(root.Elements(root.Name.Namespace + "si").Select(si => string.Concat(si.Descendants(root.Name.Namespace + "t").Select(t => t.Value))));
            }
        var rows = new List<string[]>();
        // The worksheet is found by its fixed part name, not through the workbook's sheet order.
        using var reader = XmlReader.Create((zip.GetEntry("xl/worksheets/sheet1.xml") ?? throw new InvalidOperationException("Excel dosyasında ilk sayfa bulunamadı.")).Open());
        while (!reader.EOF)
        {
            // XNode.ReadFrom leaves the reader on the node after the row, which is why Read is
            // called only on the skip branch.
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "row") { reader.Read(); continue; }
            var row = (XElement)XNode.ReadFrom(reader);
            var ns = row.Name.Namespace;
            var cells = new List<string>();
            foreach (var c in row.Elements(ns + "c"))
            {
                var reference = (string?)c.Attribute("r");
                // Column letters are read in base 26: "C5" gives 3, index 2, and "AA10" gives
                // 1*26+1=27, index 26. A cell without r goes to the next free index. Skipped
                // columns are filled with "" so values keep their column positions.
                int column = reference == null ? cells.Count : reference.TakeWhile(char.IsLetter).Aggregate(0, (a, ch) => a * 26 + char.ToUpperInvariant(ch) - 'A' + 1) - 1;
                while (cells.Count < column) cells.Add("");
                var v = (string?)c.Element(ns + "v") ?? "";
                // Type "s" indexes the shared strings. A date without a t attribute is a number in
                // the sheet and comes out as its serial number. Any other type, such as "b" or
                // "str", returns the raw v text.
                cells.Add((string?)c.Attribute("t") switch
                {
                    "s" => shared[int.Parse(v, CultureInfo.InvariantCulture)],
                    "inlineStr" => string.Concat(c.Descendants(ns + "t").Select(t => t.Value)),
                    // numbers as Excel shows them (15 digits), so binary noise like 0.30000000000000004 is not read
                    null or "n" when v.Length > 0 => double.Parse(v, CultureInfo.InvariantCulture).ToString("G15", CultureInfo.InvariantCulture),
                    _ => v
                });
            }
            // Trailing empty cells are kept; only rows with no value at all are dropped.
            if (cells.Any(s => s.Length > 0)) rows.Add([.. cells]);
        }
        return rows;
    }

    /// <summary>Empty import template (.xlsx or .csv by extension): header and one example row.</summary>
    public static void Template(string path, decimal defaultTax)
    {
        // The example amounts use a decimal comma, as in "12,50".
        string[][] rows = [Columns, ["Örnek ürün", "", "Genel", "Adet", "12,50", "15", N.Qty(defaultTax), "5", "10", "Bu örnek satırı silin"]];
        // Any extension other than .xlsx is written as CSV.
        if (!Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)) { Csv(path, rows); return; }
        const string package = "http://schemas.openxmlformats.org/package/2006/", office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        // StreamWriter writes UTF-8 without a BOM, which matches the declared encoding.
        void Part(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml); }
        // The next four parts form a minimal package: content types, root relationship, workbook,
        // and a workbook relationship that ties the sheet named Ürünler to sheet1.xml, the part
        // Sheet later reads.
        Part("[Content_Types].xml", $"<Types xmlns=\"{package}content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        Part("_rels/.rels", $"<Relationships xmlns=\"{package}relationships\"><Relationship Id=\"rId1\" Type=\"{office}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Part("xl/workbook.xml", $"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"{office}\"><sheets><sheet name=\"Ürünler\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Part("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{package}relationships\"><Relationship Id=\"rId1\" Type=\"{office}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        // Every cell is written as an inline string, numbers included, so no sharedStrings part is
        // needed. SecurityElement.Escape escapes &, <, >, quotes and apostrophes.
        Part("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" +
            string.Concat(rows.Select(r => "<row>" + string.Concat(r.Select(v => $"<c t=\"inlineStr\"><is><t>{SecurityElement.Escape(v)}</t></is></c>")) + "</row>")) + "</sheetData></worksheet>");
    }

    /// <summary>Products of rows[1..] by map (10 entries, -1 = not imported); Row counts the header as 1. Every row has a product; faulty rows carry an error.</summary>
    public static List<ImportRow> Preview(List<string[]> rows, int[] map, decimal defaultTax)
    {
        var result = new List<ImportRow>();
        var barcodes = new HashSet<string>(StringComparer.Ordinal);
        // Row 0 is the header. Each result's Row is r+1, so the first data row reports 2, matching
        // the spreadsheet row number.
        for (int r = 1; r < rows.Count; r++)
        {
            // An unmapped column (-1) or an index beyond a short row gives "", and all values are
            // trimmed.
            string Value(int i) => map[i] < 0 || map[i] >= rows[r].Length ? "" : rows[r][map[i]].Trim();
            decimal Number(int i, string label)
            {
                // An empty cell counts as 0. The result of N.Q is not used, and only
                // InvalidOperationException is turned into a row error.
                var value = Value(i).Length == 0 ? 0 : N.Parse(Value(i));
                if (value < 0) throw new InvalidOperationException(label + " negatif olamaz.");
                N.Q(value);
                return value;
            }
            var p = new Product { Name = Value(0), Barcode = Value(1), Note = Value(9) };
            // An empty category or unit keeps the Product's default.
            if (Value(2).Length > 0) p.Category = Value(2);
            if (Value(3).Length > 0) p.Unit = Value(3);
            var error = "";
            try
            {
                N.Text(p.Name, "Ürün adı", 200); N.Text(p.Category, "Kategori", 60); N.Text(p.Unit, "Birim", 60);
                if (p.Barcode.Length > 120 || p.Note.Length > 4000) throw new InvalidOperationException("Barkod veya açıklama çok uzun.");
                p.Buy = Number(4, "Alış fiyatı"); p.Sell = Number(5, "Satış fiyatı"); p.Critical = Number(7, "Kritik stok"); p.Stock = Number(8, "Başlangıç stoğu");
                // An empty tax cell takes defaultTax. Otherwise the text goes through N.Percent.
                p.Tax = Value(6).Length == 0 ? defaultTax : N.Percent(Value(6), "KDV");
                // The barcode check runs last, so a row that failed an earlier check never
                // registers its barcode. For example, if row 2 has a bad price and barcode X, a
                // later row 3 with X is not flagged. Comparison is ordinal and covers this file
                // only.
                if (p.Barcode.Length > 0 && !barcodes.Add(p.Barcode)) throw new InvalidOperationException("Bu barkod dosyada başka bir satırda da var. Doğru barkodu girin veya boş bırakın.");
            }
            catch (InvalidOperationException x) { error = x.Message; }
            // Valid rows carry an empty error string.
            result.Add(new ImportRow(r + 1, p, error));
        }
        return result;
    }
}
