/*
 * Runs password recovery with a one-time code: RecoveryWindow collects the user name, the current
 * code and the new password twice, and checks them before using the database. It checks the code
 * on a background thread, then shows RecoveryCodeWindow with a replacement code made in advance.
 * Only after that window is confirmed does RecoverPassword run with the old code, the new password
 * and the replacement code. RecoveryCodeWindow can also be used alone to show a code, copy it or
 * save it to a text file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace StokDepo;

/// <summary>Sıfırdan oluşturulan kod yalnızca işlem tamamlandıktan ve kaydedildikten sonra etkinleşir.</summary>
public sealed class RecoveryCodeWindow : FormWindow
{
    public string Code { get; }
    public string UserName { get; }

    public RecoveryCodeWindow(string user, string code) : base("Kurtarma kodunuzu saklayın", 660, 540)
    {
        // Kept as properties so the caller can read them after the dialog closes.
        Code = code; UserName = user;
        Message.Text = "Şifrenizi unutursanız bu kodla yeni şifre belirleyebilirsiniz. Kodu güvenli bir yerde saklayın ve kimseyle paylaşmayın.";
        Fields.Children.Add(Ui.Text("Kullanıcı adı: " + user, 16, true));
        var box = new TextBox { Text = code, IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 17,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 12), Padding = new Thickness(14), Background = Ui.Brush("#E8F5F1") };
        Fields.Children.Add(box);
        var actions = new WrapPanel();
        Fields.Children.Add(actions);
        actions.Children.Add(Ui.Button("Kodu kopyala", (_, _) =>
        {
            // Clipboard failures show up in the message line, so the window stays open.
            try { Clipboard.SetText(code); Message.Text = "Kod kopyalandı. Güvenli bir yere yapıştırıp saklayın."; }
            catch (Exception ex) { Message.Text = "Kopyalanamadı: " + ex.Message; }
        }));
        actions.Children.Add(Ui.Button("TXT olarak kaydet", (_, _) =>
        {
            var dialog = new SaveFileDialog { Filter = "Kurtarma bilgileri|*.txt", FileName = "Stok-Depo-Kurtarma-Kodu.txt" };
            // A cancelled save dialog leaves the message unchanged.
            if (dialog.ShowDialog(this) != true) { return; }
            try { WriteFile(dialog.FileName, user, code); Message.Text = "Kurtarma bilgileri kaydedildi. Bu dosyayı başkalarıyla paylaşmayın."; }
            catch (Exception ex) { Message.Text = "Dosya kaydedilemedi: " + ex.Message; }
        }));
        Fields.Children.Add(Ui.Note("Bu pencerenin ardından işlemi tamamladığınızda kod etkinleşir. Kodla şifre yenileyince veya yeni kod oluşturunca eski kod geçersiz olur."));
        var saved = new CheckBox { Content = Ui.Text("Kurtarma kodunu güvenli bir yerde sakladım.", 13, false) };
        Fields.Children.Add(saved);
        SaveButton.Content = "Devam et";
        // Stays disabled until the user ticks the confirmation box.
        SaveButton.IsEnabled = false;
        saved.Checked += (_, _) => SaveButton.IsEnabled = true;
        saved.Unchecked += (_, _) => SaveButton.IsEnabled = false;
        // Checks the box again at save time, so the window cannot finish unless the user confirmed
        // saving the code.
        OnSave = () => { if (saved.IsChecked != true) { throw new InvalidOperationException("Önce kurtarma kodunu saklayın."); } return Task.CompletedTask; };
    }

    /// <summary>
    /// Writes the user name, the code and the local creation time as plain text with \n line
    /// endings, overwriting any file at the path.
    /// </summary>
    internal static void WriteFile(string path, string user, string code) =>
        File.WriteAllText(path, $"STOK DEPO — KURTARMA BİLGİLERİ\n\nKullanıcı adı: {user}\nKurtarma kodu: {code}\n\nBu bilgileri kimseyle paylaşmayın. Kodu oluşturma işlemini programda tamamlayın.\nŞifrenizi unuttuğunuzda giriş ekranındaki Şifremi unuttum düğmesini kullanın.\nKod kullanıldığında veya yenilendiğinde eski kod geçersiz olur.\nOluşturma: {DateTime.Now:dd.MM.yyyy HH:mm}\n");
}

/// <summary>Kodla şifreyi yenileme.</summary>
public sealed class RecoveryWindow : FormWindow
{
    public string RecoveredUser { get; private set; }

    public RecoveryWindow(Database db, string initialUser = "") : base("Şifremi unuttum", 620, 700)
    {
        Message.Text = "Kullanıcı adınızı ve sakladığınız kurtarma kodunu girin. İşletme kayıtlarınız ve lisansınız korunarak yeni şifre belirlenir.";
        var user = Input("Kullanıcı adı", initialUser); user.MaxLength = 60;
        var code = Input("Kurtarma kodu · SD- ile başlar"); code.MaxLength = 150;
        var password = new PasswordBox { MaxLength = 200 };
        Field("Yeni şifre · en az 8 karakter", password);
        var repeat = new PasswordBox { MaxLength = 200 };
        Field("Yeni şifre tekrar", repeat);
        Fields.Children.Add(Ui.Note("Kod dosyasında kullanıcı adınız da bulunur. Kurtarma kodunuz yoksa başka bir yöneticiden yardım isteyin. Tek yönetici sizseniz destek: 0500 000 00 00."));
        SaveButton.Content = "Şifremi yenile";

        // Yeni kod önceden üretilir; yalnız işlem tamamlandıktan sonra etkinleşir.
        var next = Database.NewRecoveryCode();
        OnSave = async () =>
        {
            var name = user.Text.Trim(); var old = code.Text; var pass = password.Password;
            // The name, password rules and match check run before any database call, so bad input
            // never reaches the code check.
            N.Text(name, "Kullanıcı adı", 60); Database.ValidatePassword(pass);
            if (pass != repeat.Password) { throw new InvalidOperationException("Şifreler aynı değil."); }
            // The name shown in the confirmation comes from the record returned by the check, not
            // from the typed text.
            var recoveryUser = (await Task.Run(() => db.CheckRecoveryCode(name, old))).Name;
            var confirmation = new RecoveryCodeWindow(recoveryUser, next) { Owner = this };
            // If the user does not confirm, the method throws before RecoverPassword runs.
            if (confirmation.ShowDialog() != true) { throw new InvalidOperationException("İşlem tamamlanmadı; mevcut şifreniz ve kodunuz değişmedi."); }
            // Receives the typed name and old code again along with the new password and the code
            // already shown to the user.
            var recovered = await Task.Run(() => db.RecoverPassword(name, old, pass, next));
            RecoveredUser = recovered.Name;
        };
    }
}
