/*
 * Prepares a supplier email without sending it. SavePdf renders a report to a PDF in an
 * attachments folder under the given root. OpenAsync then opens a draft carrying that file,
 * through classic Outlook automation or an opener supplied by the caller. A shared busy flag
 * allows only one draft to be opening at a time; an overlapping call returns a Pending result at
 * once instead of waiting.
 */
using System.IO;
using System.Net.Mail;

namespace StokDepo;

public sealed record EmailDraft(string To, string Subject, string Body, string AttachmentPath)
{
    public void Validate() { if (!MailAddress.TryCreate(To, out var mail) || mail.Address != To) throw new InvalidOperationException("Önce tedarikçinin geçerli e-posta adresini girin."); }
    /// <summary>
    /// Each part is percent-encoded, so spaces, &amp; or ? inside the subject or body cannot break
    /// the query string.
    /// </summary>
    public string Mailto() => "mailto:" + Uri.EscapeDataString(To) + "?subject=" + Uri.EscapeDataString(Subject) + "&body=" + Uri.EscapeDataString(Body);
}
public sealed record DraftResult(bool Opened, bool Pending, string Message);

/// <summary>Saves the PDF and opens one mail draft at a time; never sends.</summary>
public static class EmailDraftService
{
    static int busy;
    public static async Task<string> SavePdf(string root, Settings settings, Report report, string number)
    {
        var bytes = await Outputs.Work(() => Outputs.Pdf(Outputs.Build(settings, report)));
        // For number "S-12" the file is E-posta-ekleri/S-12-Onay.pdf under root. Saving the same
        // number again overwrites the earlier file.
        var path = Path.Combine(root, "E-posta-ekleri", number + "-Onay.pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }
    public static async Task<DraftResult> OpenAsync(EmailDraft draft, Func<EmailDraft, Task<DraftResult>>? open = null)
    {
        // Exchange sets busy to 1 and returns the previous value, so only the caller that saw 0
        // proceeds. The finally block below resets the flag even when opening fails.
        if (Interlocked.Exchange(ref busy, 1) == 1) return new(false, true, "Önceki e-posta taslağı hâlâ açılıyor; lütfen bekleyin.");
        // A supplied open function replaces the Outlook path. Any exception it throws becomes a
        // non-opened, non-pending result carrying the error text.
        try { return await (open ?? Outlook)(draft); }
        catch (Exception e) { return new(false, false, "E-posta taslağı açılamadı: " + e.Message); }
        finally { Volatile.Write(ref busy, 0); }
    }
    // Classic Outlook through COM; new Outlook and webmail have no such automation.
    static Task<DraftResult> Outlook(EmailDraft d) => Task.Run(() =>
    {
        // The ProgID lookup returns null when classic Outlook is not registered on the machine,
        // and always returns null off Windows.
        var type = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("Outlook.Application") : null;
        if (type == null) return new DraftResult(false, false, "Klasik Outlook bulunamadı. Diğer e-posta / PDF klasörü veya Metni kopyala seçeneğini kullanın.");
        dynamic outlook = Activator.CreateInstance(type)!; dynamic mail = outlook.CreateItem(0);
        // Display(false) shows the draft without blocking this worker thread. Sending is left to
        // the user.
        mail.To = d.To; mail.Subject = d.Subject; mail.Body = d.Body; mail.Attachments.Add(d.AttachmentPath); mail.Display(false);
        return new DraftResult(true, false, "Outlook taslağı açıldı; kontrol edip kendiniz gönderin.");
    });
}
