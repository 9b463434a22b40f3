/*
 * Edits an order's confirmation text and delivers it as a PDF for printing, as an Outlook draft
 * with the PDF attached, or as an opened PDF folder plus a mailto link. The constructor validates
 * the order, keeps a copy and prefills recipient, subject and text from the party and company
 * settings. Every button except copy goes through Run, which blocks re-entry, disables the form
 * and shows any exception in Message. Report re-reads the stored order and rejects it if its
 * revision differs, so the PDF always matches what is saved.
 */
using System;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace StokDepo;

public sealed class OrderConfirmationWindow : FormWindow
{
    public OrderConfirmationWindow(Database db, TradeFile order, bool openDraft = false) : base("Sipariş onay yazısı", 780, 790)
    {
        this.db = db;
        OrderConfirmation.Validate(order);
        // The copy's Revision is the baseline that Report and the save handler check against.
        file = order.Copy();
        var settings = db.ReadSettings();
        Message.Text = "Onay yazısını düzenleyin; logo, malzemeler, fiyatlar ve terminler PDF'ye eklenir. E-posta yalnızca taslak olarak açılır; kendiliğinden gönderilmez.";
        var partner = db.GetParty(file.PartyId);
        recipient = Input("Tedarikçi e-posta", partner?.Email ?? "");
        subject = Input("E-posta konusu", file.Number + " · Sipariş onayı");
        // A saved, non-empty message wins; otherwise the default text is built from the order and
        // company name.
        message = Input("Sipariş onay metni", file.ConfirmationMessage.Length > 0 ? file.ConfirmationMessage : OrderConfirmation.DefaultMessage(file, settings.Company), true);
        message.Height = 240;
        SaveButton.Content = "Metni kaydet";
        // Saving needs both write permission and an active trial; the PDF and email buttons are
        // not gated this way.
        SaveButton.IsEnabled = db.Session.CanWrite && db.Trial.Active;
        Actions.Children.Add(Ui.Button("PDF / yazdır", async (_, _) => await Run(async () => {
            var current = db.ReadSettings();
            var report = await Report();
            new OutputWindow(current, report, file.Number + "-Onay") { Owner = this }.ShowDialog();
        }), false));
        Actions.Children.Add(Ui.Button("PDF ekli Outlook taslağı", async (_, _) => await Run(DraftWithPdf), false));
        Actions.Children.Add(Ui.Button("Diğer e-posta / PDF klasörü", async (_, _) => await Run(async () =>
        {
            var report = await Report();
            var pdf = await EmailDraftService.SavePdf(db.Root, db.ReadSettings(), report, file.Number);
            var draft = new EmailDraft(recipient.Text.Trim(), subject.Text, message.Text, pdf);
            draft.Validate();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{pdf}\"") { UseShellExecute = true });
            var mailto = draft.Mailto();
            // The mailto link is opened only up to 12000 characters; longer ones are skipped,
            // leaving the copy button, while the folder still opens.
            if (mailto.Length <= 12000) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mailto) { UseShellExecute = true });
            Message.Text = "PDF klasörü açıldı. Dosyayı e-postaya kendiniz ekleyin. Tarayıcı kullanıyorsanız Metni kopyala düğmesinden yararlanın.";
        }), false));
        Actions.Children.Add(Ui.Button("Metni kopyala", (_, _) =>
        {
            try { Clipboard.SetText($"{subject.Text}\n\n{message.Text}"); Message.Text = "Konu ve metin kopyalandı. PDF'yi ayrıca ekleyin."; }
            catch (Exception exception) { Message.Text = exception.Message; }
        }, false));
        OnSave = async () =>
        {
            var text = message.Text;
            // The text is read on the UI thread first, because a WPF TextBox cannot be read from
            // the worker thread.
            await Task.Run(() => db.SaveOrderMessage(file.Id, file.Revision, text));
        };
        // Closing is cancelled while an action is running, so it cannot finish against a closed
        // window.
        Closing += (_, e) => { if (running) e.Cancel = true; };
        if (openDraft) Loaded += async (_, _) => await Run(DraftWithPdf);
    }
    async Task<Report> Report()
    {
        var current = await Task.Run(() => db.GetTrade(file.Id)) ?? throw new InvalidOperationException("Sipariş bulunamadı.");
        // For example, a copy at revision 3 fails once the stored order is at revision 4.
        if (current.Revision != file.Revision) throw new InvalidOperationException("Sipariş değişmiş. Bu pencereyi kapatıp güncel siparişi yeniden açın.");
        return OrderConfirmation.Report(current, message.Text);
    }
    async Task Run(Func<Task> action)
    {
        // A second click while an action runs, or while the base form is Busy, is silently
        // ignored.
        if (running || Busy) return;
        running = true;
        Fields.IsEnabled = false;
        Actions.IsEnabled = false;
        try { await action(); }
        catch (Exception exception) { Message.Text = exception.Message; }
        finally { running = false; Fields.IsEnabled = true; Actions.IsEnabled = true; }
    }
    async Task DraftWithPdf()
    {
        var report = await Report();
        var address = recipient.Text.Trim();
        if (!MailAddress.TryCreate(address, out var mail) || mail.Address != address) throw new InvalidOperationException("Önce tedarikçinin geçerli e-posta adresini girin.");
        var pdf = await EmailDraftService.SavePdf(db.Root, db.ReadSettings(), report, file.Number);
        var result = await EmailDraftService.OpenAsync(new EmailDraft(address, subject.Text, message.Text, pdf));
        Message.Text = $"{result.Message} PDF: {pdf}";
    }
    readonly Database db;
    readonly TradeFile file;
    readonly TextBox recipient, subject, message;
    bool running;
}
