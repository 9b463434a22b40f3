/*
 * Checks a remote update announcement and keeps the user's preferences in guncelleme.json under
 * the given root. The constructor loads preferences, resolves the address from
 * STOKDEPO_UPDATE_URL, and builds an HttpClient with a timeout and a body size limit. CheckAsync
 * decides whether to run, fetches the manifest, and hands the body to Parse. Parse returns a
 * release only when the manifest offers a newer version for the architecture. A successful check
 * stores LastCheckUtc through Save.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace StokDepo;

/// <summary>Checks the update announcement; never downloads or runs anything.</summary>
public sealed class UpdateService : IDisposable
{
    public static Version Current => typeof(UpdateService).Assembly.GetName().Version!;
    readonly string file;
    readonly Uri? endpoint;
    readonly HttpClient http;
    public UpdatePreferences Preferences { get; }

    public UpdateService(string root, HttpMessageHandler? transport)
    {
        file = Path.Combine(root, "guncelleme.json");
        // A missing, unreadable or malformed file falls back to defaults, and so does a file
        // containing JSON null.
        try { Preferences = JsonSerializer.Deserialize<UpdatePreferences>(File.ReadAllText(file)) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { Preferences = new(); }
        // A null endpoint makes CheckAsync report that no address is set. The client disposes the
        // handler only when it created it, so an injected transport stays owned by the caller.
        endpoint = Address(Setting("STOKDEPO_UPDATE_URL"), transport);
        // redirects are refused and bodies are capped at 64 000 bytes
        http = new HttpClient(transport ?? new HttpClientHandler { AllowAutoRedirect = false }, transport == null) { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 64000 };
    }

    public void SetAutomatic(bool automatic) { Preferences.Automatic = automatic; Save(); }
    void Save() => File.WriteAllText(file, JsonSerializer.Serialize(Preferences));

    public async Task<UpdateResult> CheckAsync(bool manual, string? architecture)
    {
        // Manual checks always run. An automatic check is skipped when it is switched off or the
        // last check is under 24 hours old; for example, a check 23 hours ago skips.
        if (!manual && (!Preferences.Automatic || Preferences.LastCheckUtc > DateTime.UtcNow.AddDays(-1))) return new(null, "Otomatik kontrol şimdi yapılmadı.", false);
        if (endpoint is null) return new(null, "Güncelleme adresi ayarlanmadı (STOKDEPO_UPDATE_URL); sürüm kontrol edilemedi.", false);
        try
        {
            using var response = await http.GetAsync(endpoint);
            // A refused redirect arrives as a 3xx status and ends here like any non-200 response.
            if (response.StatusCode != HttpStatusCode.OK) return new(null, "Güncelleme bilgisi alınamadı. Programı kullanmaya devam edebilirsiniz.", false);
            // Without an explicit architecture, only an x86 OS reports "x86". Every other OS
            // architecture, Arm64 included, reports "x64".
            var release = Parse(await response.Content.ReadAsStringAsync(), Current, architecture ?? (RuntimeInformation.OSArchitecture == Architecture.X86 ? "x86" : "x64"));
            // The time is saved only after a 200 response parses, so failed attempts leave
            // LastCheckUtc unchanged and the next automatic check retries.
            Preferences.LastCheckUtc = DateTime.UtcNow; Save();
            return new(release, release is null ? "Stok Depo güncel. Kurulu sürüm: " + Current.ToString(3) + "." : "Yeni sürüm " + release.Version + " yayımlandı.", true);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new(null, "Güncelleme sunucusuna ulaşılamadı veya yanıt okunamadı. Programı kullanmaya devam edebilirsiniz.", false);
        }
    }

    /// <summary>The offered release for this architecture if it is newer than current; throws JsonException on a body that is not a manifest.</summary>
    public static UpdateRelease? Parse(string json, Version current, string architecture)
    {
        // Default deserializer options match property names case-sensitively, so the manifest keys
        // must be written exactly as the lowercase record parameters. A body of null also yields
        // no release.
        var m = JsonSerializer.Deserialize<Manifest>(json);
        // No release is returned unless enabled is true, the version parses and is greater than
        // current, the architecture has a non-empty url, and sha256 is exactly 64 hex characters.
        if (m is not { enabled: true } || !Version.TryParse(m.version, out var version) || version <= current
            || m.downloads?.GetValueOrDefault(architecture) is not { url.Length: > 0 } d || d.sha256 is not { Length: 64 } sha || !sha.All(char.IsAsciiHexDigit)) return null;
        return new(version.ToString(), d.url, sha.ToLowerInvariant(), m.notes ?? "", architecture);
    }

    /// <summary>
    /// True only for an absolute https URL without a user-info part.
    /// </summary>
    public static bool SafeDownload(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && u.UserInfo.Length == 0;

    /// <summary>
    /// An empty variable counts as unset. Address below accepts only absolute http or https values
    /// and otherwise returns null unless a transport is injected.
    /// </summary>
    internal static string? Setting(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;
    // An injected transport answers any address, so tests need no setting.
    internal static Uri? Address(string? value, HttpMessageHandler? transport) =>
        Uri.TryCreate(value, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) ? u : transport is null ? null : new Uri("http://localhost/");

    public void Dispose() => http.Dispose();

    /// <summary>
    /// The lowercase parameter names are the JSON property names the manifest must use.
    /// </summary>
    sealed record Manifest(bool enabled, string? version, string? notes, Dictionary<string, Download>? downloads);
    sealed record Download(string? url, string? sha256);
}
