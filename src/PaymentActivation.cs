using System.IO;
using System.IO.Pipes;
using System.Windows;

namespace StokDepo;

/// <summary>Single instance: a second start hands a payment return (or a plain "show me") to the running program over a per-user named pipe.</summary>
public sealed class PaymentActivation : IDisposable
{
    static readonly string Pipe = "VelteRel.StokDepo." + Environment.UserName;
    readonly CancellationTokenSource stop = new();

    /// <param name="activated">called off the UI thread; true = payment return</param>
    public PaymentActivation(Action<bool> activated) => _ = Listen(activated);

    /// <summary>The payment page's return link starts the program with a stokdepo: address.</summary>
    public static bool IsReturn(string[] args) => args.Any(a => a.StartsWith("stokdepo:", StringComparison.OrdinalIgnoreCase));

    async Task Listen(Action<bool> activated)
    {
        var message = new byte[1];
        while (!stop.IsCancellationRequested)
            try
            {
                // Only one server instance exists, and a new one is made on each pass. The using
                // disposes it before the next wait. The user name in the pipe name plus
                // CurrentUserOnly keep users apart.
                await using var server = new NamedPipeServerStream(Pipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(stop.Token);
                // Only a full one-byte read counts: a client that connects and closes without
                // writing is ignored. Byte 1 means a payment return; any other byte means just
                // show the window.
                if (await server.ReadAsync(message, stop.Token) == 1) activated(message[0] == 1);
            }
            catch (OperationCanceledException) { return; }
            catch (IOException) { await Task.Delay(200); }
    }

    /// <summary>False when no running program took the message.</summary>
    public static async Task<bool> Forward(bool paymentReturn)
    {
        try
        {
            await using var client = new NamedPipeClientStream(".", Pipe, PipeDirection.Out, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // Waits up to 2000 ms for a running program. A timeout means none is listening, so the
            // call returns false.
            await client.ConnectAsync(2000);
            await client.WriteAsync(new[] { (byte)(paymentReturn ? 1 : 0) });
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException) { return false; }
    }

    public static void BringForward(Window window)
    {
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        // Setting Topmost on and then off raises the window above others without leaving it always
        // on top.
        window.Show(); window.Activate(); window.Topmost = true; window.Topmost = false; window.Focus();
    }

    public void Dispose() => stop.Cancel();
}
