/*
 * Supplies font bytes to PDFsharp. The class installs itself as the global font resolver when the
 * module loads. It maps every family to a Regular or Bold face, ignoring italic, and reads the
 * matching TrueType file from the Windows fonts folder, or from the DejaVu folder on other
 * systems.
 */
using System.IO;
using System.Runtime.CompilerServices;
using PdfSharp.Fonts;

namespace StokDepo;
/// <summary>Gives PDFsharp the "Segoe UI" the outputs name: the Windows font, else DejaVu Sans (fonts-dejavu-core).</summary>
sealed class PdfFonts : IFontResolver {
#pragma warning disable CA2255 // the program is an application; install before any XFont
    /// <summary>
    /// The ??= keeps any resolver already set. It must run before the first font is used, so module
    /// load is the point chosen.
    /// </summary>
    [ModuleInitializer] internal static void Install() => GlobalFontSettings.FontResolver ??= new PdfFonts();
    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new(bold ? "Bold" : "Regular");
    /// <summary>
    /// A missing font file makes ReadAllBytes throw, which fails the PDF build.
    /// </summary>
    public byte[] GetFont(string face) => File.ReadAllBytes(OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), face == "Bold" ? "segoeuib.ttf" : "segoeui.ttf")
        : Path.Combine("/usr/share/fonts/truetype/dejavu", face == "Bold" ? "DejaVuSans-Bold.ttf" : "DejaVuSans.ttf"));
}
