/*
 * Keeps this computer's licence state. The constructor loads a token cached in lisans.bin,
 * protected per user on Windows, and accepts it only if Verify passes. RefreshAsync posts the
 * product, device hash and program version to the licence server and stores the reply for the
 * payment window. When the reply is active and verifies, it replaces both the cached file and the
 * in-memory token. Active, Expires and Summary are all derived from the current token, and Message
 * explains the last outcome.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace StokDepo;

/// <summary>Paid licence state of this computer: asks the licence server, keeps its signed token in lisans.bin.</summary>
public sealed class LicenseService
{
    /// <summary>
    /// Verify rejects any token whose product field differs from this value.
    /// </summary>
    const string Product = "stok-depo-1";
    // The maker's public key is not part of this source; this placeholder verifies nothing, so no token is accepted.
    public const string PublicKey = "-----BEGIN PUBLIC KEY-----\n-----END PUBLIC KEY-----";
    /// <summary>
    /// This is fixed extra input for Windows data protection. Changing it makes existing lisans.bin
    /// files undecryptable, and the constructor then silently starts with no token.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VelteRel.StokDepo.License.v1");
    readonly string file, device, key;
    /// <summary>
    /// With testing, the cached file is never read and no request is made. With offline, the cached
    /// token is used but the server is never asked.
    /// </summary>
    readonly bool testing, offline;
    readonly Uri? endpoint;
    readonly HttpClient http;
    LicenseToken? token;

    /// <param name="offline">only the cached token counts; no request is made</param>
    /// <param name="address">licence server address; null reads STOKDEPO_LICENSE_URL</param>
    public LicenseService(string root, bool testing = false, string? device = null, string? publicKey = null, HttpMessageHandler? transport = null, bool offline = false, string? address = null)
    {
        this.testing = testing; this.offline = offline;
        file = Path.Combine(root, "lisans.bin");
        this.device = device ?? DeviceId();
        key = publicKey ?? PublicKey;
        endpoint = UpdateService.Address(address ?? UpdateService.Setting("STOKDEPO_LICENSE_URL"), transport);
        // The client disposes the handler only when it created one itself; a transport passed in
        // stays owned by the caller. Each request is cut off after 20 seconds.
        http = new HttpClient(transport ?? new HttpClientHandler(), transport == null) { Timeout = TimeSpan.FromSeconds(20) };
        // The cache holds "payload.signature". Any other number of parts, or a read, decrypt or
        // verify failure, leaves token null without an error.
        if (!testing && File.Exists(file))
            try { var parts = Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(file))).Split('.'); if (parts.Length == 2) token = Verify(parts[0], parts[1], this.device, key); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { }
    }

    /// <summary>
    /// Expiry is checked again on every read, so a token loaded at start lapses during a long
    /// session even without a refresh.
    /// </summary>
    public bool Active => token is { } t && t.expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public DateTimeOffset? Expires => token is null ? null : DateTimeOffset.FromUnixTimeSeconds(token.expires);
    /// <summary>
    /// A lifetime token shows its owner. Any other token shows its local expiry date, for example
    /// "Paket 31.12.2025 tarihine kadar açık".
    /// </summary>
    public string Summary => token is null ? "" : token.lifetime ? "Süresiz kullanım · " + token.owner : "Paket " + Expires!.Value.ToLocalTime().ToString("dd.MM.yyyy", N.Tr) + " tarihine kadar açık";
    public string Message { get; private set; } = "Bu bilgisayar için aktif ödeme bulunamadı.";
    /// <summary>Last server reply: plans, prices and checkout_url for the payment window.</summary>
    public LicenseReply? Reply { get; private set; }

    public async Task<bool> RefreshAsync()
    {
        // These modes return the state of the already loaded token without touching the network.
        if (testing || offline) return Active;
        if (endpoint is null) { Message = "Lisans sunucusu ayarlanmadı (STOKDEPO_LICENSE_URL); ödeme kontrol edilemedi."; return Active; }
        try
        {
            using var response = await http.PostAsync(endpoint, new StringContent(JsonSerializer.Serialize(new { product = Product, device, version = UpdateService.Current.ToString(3) }), Encoding.UTF8, "application/json"));
            // The reply is kept even when it reports no licence, because the payment window still
            // needs its plans and checkout address. A JSON null body becomes an empty reply.
            var reply = Reply = await response.Content.ReadFromJsonAsync<LicenseReply>() ?? new();
            var fresh = reply.ok && reply.active ? Verify(reply.payload, reply.signature, device, key) : null;
            if (fresh != null)
            {
                // Writing to a .tmp file and then moving it over lisans.bin means a failed write
                // leaves the previous token file intact.
                var temp = file + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(temp, Protect(Encoding.UTF8.GetBytes(reply.payload + "." + reply.signature)));
                File.Move(temp, file, true);
                token = fresh;
                Message = "Ödeme doğrulandı: " + Summary;
            }
            else Message = reply.ok && reply.active ? "Lisans doğrulanamadı. Destek ile iletişime geçin." : reply.message.Length > 0 ? reply.message : reply.error.Length > 0 ? reply.error : "Bu bilgisayar için aktif ödeme bulunamadı.";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            // Network, timeout and JSON failures keep the previously loaded token, so the return
            // value still reflects it.
            Message = "Lisans sunucusuna ulaşılamadı. İnternet bağlantınızı kontrol edip yeniden deneyin.";
        }
        return Active;
    }

    /// <summary>The token if the RSA PKCS#1 SHA-256 signature and every licence rule hold, else null.</summary>
    public static LicenseToken? Verify(string payloadBase64, string signatureBase64, string device, string publicKeyPem)
    {
        try
        {
            var payload = Convert.FromBase64String(payloadBase64);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            // The signature is checked over the raw payload bytes before any JSON parsing, so
            // unsigned content never reaches the deserializer.
            if (!rsa.VerifyData(payload, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
            var t = JsonSerializer.Deserialize<LicenseToken>(payload);
            // now is read once, so the expiry test and the 30-day lifetime window use the same
            // instant. Major 0 accepts any program major version. For example, a lifetime token
            // expiring in 45 days fails, because 45 days exceeds the 30-day limit.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // lifetime tokens name an owner and must be renewed online at least every 30 days
            return t != null && t.product == Product && t.device == device && t.expires > now && (t.major == 0 || t.major == UpdateService.Current.Major)
                && (!t.lifetime || t.owner.Length > 0 && t.expires - now <= 30 * 86400) ? t : null;
        }
        catch (Exception e) when (e is FormatException or ArgumentException or CryptographicException or JsonException) { return null; }
    }

    /// <summary>
    /// On other systems the bytes are stored and read unchanged.
    /// </summary>
    static byte[] Protect(byte[] data) => OperatingSystem.IsWindows() ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser) : data;
    static byte[] Unprotect(byte[] data) => OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser) : data;

    static string DeviceId()
    {
        string? id = null;
        // The 64-bit registry view is used so a 32-bit process reads the same MachineGuid. If it
        // is missing, the machine name is used instead.
        if (OperatingSystem.IsWindows()) { using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"); id = k?.GetValue("MachineGuid") as string; }
        // The server only ever sees this lowercase 64-character SHA-256 hex of the id, and the
        // same input always gives the same device value.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id ?? Environment.MachineName)));
    }
}
