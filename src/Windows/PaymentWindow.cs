using System.Windows;
namespace StokDepo;
public sealed class PaymentWindow : Window
{
    public PaymentWindow(Database db) { }
    public Task Check() => Task.CompletedTask;
}
