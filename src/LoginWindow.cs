/*
 * Builds a window that either signs a user in or, when the database reports it needs setup,
 * creates the company and first admin account. A nested LoginForm holds the controls and does the
 * work: SaveAsync validates the input, shows the recovery code and calls Database off the UI
 * thread, Recover opens password recovery, and FocusFirst sets the first focused field. In setup
 * mode the recovery code is made once, when the window is built, and shown for confirmation before
 * Setup stores it. At login, an account without a stored recovery code is offered a new one.
 */
using System.Windows;
using System.Windows.Controls;

namespace StokDepo;

public sealed class LoginWindow : FormWindow
{
    public LoginWindow(Database db) : base("Stok Depo", 560, 680)
    {
        // The setup code is generated here, up front, so the code shown in RecoveryCodeWindow is
        // the same one passed to db.Setup.
        LoginForm form = new() { db = db, window = this, setup = db.NeedsSetup, setupCode = Database.NewRecoveryCode() };
        ShowInTaskbar = true; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Message.Text = form.setup ? "İlk kurulum: işletme adını ve yönetici hesabını oluşturun. Ardından verilen kurtarma kodunu saklayın." : "Kullanıcı adınız ve şifrenizle giriş yapın.";
        // The company box exists only in setup mode; it stays null at login, which SaveAsync and
        // FocusFirst both handle.
        if (form.setup) form.company = Input("Firma adı");
        form.user = Input("Kullanıcı adı", form.setup ? "admin" : ""); form.user.MaxLength = 60;
        form.password = new PasswordBox { MaxLength = 200 };
        Field(form.setup ? "Şifre · en az 8 karakter" : "Şifre", form.password);
        // Setup adds a confirmation field; login gets the forgot-password button instead.
        if (form.setup) { form.repeat = new PasswordBox { MaxLength = 200 }; Field("Şifre tekrar", form.repeat); }
        else Actions.Children.Add(Ui.Button("Şifremi unuttum", form.Recover, false));
        SaveButton.Content = form.setup ? "Kurulumu tamamla" : "Giriş yap";
        OnSave = form.SaveAsync;
        Loaded += form.FocusFirst;
    }
    private sealed class LoginForm
    {
        public Database db;
        public LoginWindow window;
        public TextBox user;
        public PasswordBox password;
        public TextBox company;
        public bool setup;
        public PasswordBox repeat;
        public string setupCode;

        internal void Recover(object sender, RoutedEventArgs e)
        {
            RecoveryWindow w = new(db, user.Text) { Owner = window };
            if (w.ShowDialog() == true)
            {
                // Keeps the typed name when recovery returns no user name.
                user.Text = w.RecoveredUser ?? user.Text;
                password.Clear();
                window.Message.Text = "Şifreniz yenilendi. Yeni şifrenizle giriş yapın.";
            }
        }
        internal async Task SaveAsync()
        {
            string name = user.Text.Trim();
            string pass = password.Password;
            string firm = company?.Text ?? "";
            N.Text(name, "Kullanıcı adı", 60);
            if (setup)
            {
                N.Text(firm, "Firma adı", 200);
                Database.ValidatePassword(pass);
                if (repeat.Password != pass)
                {
                    throw new InvalidOperationException("Şifreler aynı değil.");
                }

                // If the user does not confirm the code, this throws and Setup is never called, so
                // nothing is written.
                if (new RecoveryCodeWindow(name, setupCode) { Owner = window }.ShowDialog() != true)
                {
                    throw new InvalidOperationException("Kurulumu tamamlamak için kurtarma kodunuzu saklayın.");
                }

                await Task.Run(() => db.Setup(firm, name, pass, setupCode));
            }
            else
            {
                await Task.Run(() => db.Login(name, pass));
                // This runs only after Login has returned; declining the offered code leaves the
                // login in place and stores nothing.
                if (!await Task.Run(db.HasRecoveryCode))
                {
                    string code = Database.NewRecoveryCode();
                    if (new RecoveryCodeWindow(db.Session.Name, code) { Owner = window }.ShowDialog() == true)
                    {
                        await Task.Run(() => db.SetRecoveryCode(pass, code));
                    }
                }
            }
        }
        internal void FocusFirst(object sender, RoutedEventArgs e)
        {
            if (setup)
            {
                company.Focus();
                return;
            }

            user.Focus();
        }
    }

}
