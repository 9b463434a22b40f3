/*
 * Shared helpers for Turkish formatting, id generation, number parsing, fixed-point storage
 * scales, date strings, text checks and search keys. Parse turns typed text into decimals. Q/D and
 * C/M convert between decimals and stored long integers, both through Scale, which rejects values
 * outside the long range.
 */
namespace StokDepo;

using System.Globalization;

/// <summary>Culture, ids, parsing, storage scale (quantities ×10 000, money in cents) and Turkish search keys.</summary>
public static class N
{
    public static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    public static string Id() => Guid.NewGuid().ToString("N");

    /// <summary>Comma is the decimal separator; a dot is a thousands separator only before a comma, otherwise a decimal point.</summary>
    public static decimal Parse(string text)
    {
        // All spaces are removed, so "1 250,5" is read as 1250,5.
        var s = (text ?? "").Trim().Replace(" ", "");
        int comma = s.IndexOf(',');
        if (comma >= 0)
        {
            // "1.250,5" becomes 1250.5. "1,250.5" and "1,2,3" are rejected, because a dot after
            // the comma or a second comma is invalid.
            if (s.IndexOf('.', comma) >= 0 || s.IndexOf(',', comma + 1) >= 0) throw Invalid(text);
            s = s.Replace(".", "").Replace(',', '.');
        }
        else if (s.IndexOf('.') != s.LastIndexOf('.')) throw Invalid(text);
        // Only a leading sign and a decimal point are allowed, so exponents, currency signs and
        // leftover separators fail.
        if (!decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)) throw Invalid(text);
        return value;
    }
    static InvalidOperationException Invalid(string? text) => new($"Geçerli bir sayı girin: \"{text}\". Ondalık için virgül kullanın (1,5).");

    public static decimal Percent(string text, string label)
    {
        var value = Parse(text);
        // 12,34567 fails, because it has more than 4 decimals. A value of 100,5 fails the 0–100
        // range.
        if (value is < 0 or > 100 || decimal.Round(value, 4) != value) throw new InvalidOperationException($"{label} 0–100 arasında, en fazla 4 ondalık olmalı.");
        return value;
    }

    /// <summary>Quantity, price and rate storage: ×10 000, exact to 4 decimals.</summary>
    public static long Q(decimal value)
    {
        // 1,2345 is stored as 12345, while 1,23456 is rejected instead of being rounded.
        if (decimal.Round(value, 4) != value) throw new InvalidOperationException("Miktar, fiyat ve oranlar en fazla 4 ondalık olabilir.");
        return Scale(value * 10000m);
    }
    public static decimal D(long value) => value / 10000m;

    /// <summary>Money storage in cents, rounded.</summary>
    public static long C(decimal value) => Scale(decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero));
    /// <summary>
    /// C rounds half away from zero: 123,455 becomes 12346 cents, and M turns that back into
    /// 123,46.
    /// </summary>
    public static decimal M(long value) => value / 100m;

    static long Scale(decimal value)
    {
        if (value is > long.MaxValue or < long.MinValue) throw new InvalidOperationException("Tutar veya miktar çok büyük.");
        // Both callers pass whole numbers, so this cast drops no fraction.
        return (long)value;
    }

    /// <summary>
    /// Up to 4 decimals are shown, with no trailing zeros and a Turkish comma: 1.5 shows as "1,5".
    /// </summary>
    public static string Qty(decimal value) => value.ToString("0.####", Tr);
    /// <summary>
    /// 1234.5 formats as "1.234,50 TL". Any currency other than TRY keeps its code unchanged.
    /// </summary>
    public static string Money(decimal value, string currency = "TRY") => value.ToString("N2", Tr) + " " + (currency == "TRY" ? "TL" : currency);

    public static string Date(DateTime value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Any other format throws FormatException.
    /// </summary>
    public static DateTime Date(string value) => DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null, empty and whitespace-only text is rejected. The length limit counts the untrimmed
    /// value, so surrounding spaces count toward max.
    /// </summary>
    public static void Text(string? value, string label, int max = 4000)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException($"{label} boş bırakılamaz.");
        if (value.Length > max) throw new InvalidOperationException($"{label} en fazla {max} karakter olmalı.");
    }

    /// <summary>Search key: Turkish lower case without diacritics.</summary>
    public static string Fold(string? text) => (text ?? "").ToLower(Tr)
        .Replace('ç', 'c').Replace('ğ', 'g').Replace('ı', 'i').Replace('ö', 'o').Replace('ş', 's').Replace('ü', 'u').Replace("\u0307", "");
}
