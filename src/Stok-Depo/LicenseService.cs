namespace StokDepo;

/// <summary>Paid licence state of this computer.</summary>
public sealed class LicenseService
{
    readonly bool testing;
    public LicenseService(string root, bool testing = false) { this.testing = testing; }
    public bool Active { get; private set; }
}
