/*
 * Lets the user choose, clear and preview a company logo, holding the pending image bytes in a
 * field until the form is saved. The constructor loads the current settings, takes the stored logo
 * as the starting choice and shows it. Choosing a file checks its size, passes it through
 * CompanyLogo.Normalize and displays it. Preview renders a sample report with the pending logo.
 * OnSave writes the pending bytes, or null for removal, through db.SetCompanyLogo on a background
 * task.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;

namespace StokDepo;

public sealed class CompanyLogoWindow : FormWindow
{
    readonly Database db;
    readonly Settings settings;
    readonly Image preview;
    byte[]? chosen;

    public CompanyLogoWindow(Database db) : base("Firma logosu",620,630)
    {
        this.db=db;
        settings=db.ReadSettings();chosen=settings.LogoBytes;
        Message.Text="Logo teklif, sipariş ve diğer PDF / yazdırma çıktılarında görünür. İsteğe bağlıdır; tam yedeğe dahildir.";
        preview=new(){Height=150,Stretch=Stretch.Uniform,Margin=new(16)};Fields.Children.Add(new Border{Background=Brushes.White,BorderBrush=Ui.Brush("#D4E3E4"),BorderThickness=new(1),Child=preview});
        ShowLogo();
        var box=new WrapPanel();Fields.Children.Add(box);box.Children.Add(Ui.Button("PNG / JPEG seç",(_,_)=>Choose()));box.Children.Add(Ui.Button("Logoyu kaldır",(_,_)=>{chosen=null;ShowLogo();Message.Text="Kaldırmayı uygulamak için Kaydet düğmesine basın.";}));box.Children.Add(Ui.Button("Belgede önizle",(_,_)=>Preview()));
        Fields.Children.Add(Ui.Note("Görsel oranı korunur ve büyük resimler küçültülür. Logo değiştirmek daha önce dışarı kaydedilmiş PDF dosyalarını değiştirmez."));
        // The field is copied to a local before Task.Run, so the background write uses the value
        // held when saving began; settings.LogoKey is passed along with it.
        OnSave=async()=>{var bytes=chosen;await Task.Run(()=>db.SetCompanyLogo(bytes,settings.LogoKey));};
    }
    void ShowLogo()=>preview.Source=chosen==null?null:CompanyLogo.Decode(chosen);
    void Choose()
    {
        try
        {
            var dialog=new OpenFileDialog{Filter="Firma logosu|*.png;*.jpg;*.jpeg"};
            if(dialog.ShowDialog(this)!=true)return;
            // The size is checked before the whole file is read into memory. This exception and
            // any read or decode failure are caught below and shown in Message instead of closing
            // the window.
            if(new FileInfo(dialog.FileName).Length>10*1024*1024)throw new InvalidOperationException("En fazla 10 MB logo seçin.");
            chosen=CompanyLogo.Normalize(File.ReadAllBytes(dialog.FileName));ShowLogo();
            Message.Text="Önizleme hazır. Logoyu saklamak için Kaydet düğmesine basın.";
        }
        catch(Exception e){Message.Text=e.Message;}
    }
    void Preview()
    {
        // Settings are read again and only their logo bytes are replaced with the pending choice,
        // so the preview can show a logo that has not been saved yet.
        var copy=db.ReadSettings();copy.LogoBytes=chosen;
        var report=new Report("Satın alma talebi","Firma logosu önizlemesi",["Malzeme","Miktar"],[400d,111d],[["Örnek malzeme","2 Adet"]],["Bu belge yalnızca önizlemedir."]);
        new OutputWindow(copy,report,"Stok-Depo-Rapor",null){Owner=this}.ShowDialog();
    }
}
