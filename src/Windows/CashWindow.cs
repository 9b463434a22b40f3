namespace StokDepo;
public sealed class CashWindow : FormWindow
{
    public CashWindow(Database db, CashEntry? entry = null) : base("Para / borç kaydı") { }
}
