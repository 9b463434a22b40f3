/*
 * Tests the licence, payment-return and update services against a handler that replaces the
 * network, so each test chooses the answers and can count the requests. Licence tokens are
 * serialized to JSON and signed with a per-test RSA key using SHA-256 and PKCS#1 padding. They are
 * then handed to LicenseService as a base64 payload and signature, with that key's PEM as the
 * public key. Each test owns a temporary root that Dispose removes. Services built on the same
 * root share what is stored there, which is how a second instance reads back a paid token and the
 * update preferences.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace StokDepo.Tests;

public sealed class ServicesTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("stokdepo-services-").FullName;
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Every request is answered synchronously by the given function, and Requests counts the calls
    /// that reached it, which the caching and throttling tests compare.
    /// </summary>
    sealed class Transport(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public int Requests;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Requests++;
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// Wraps any anonymous object as a 200 response with a JSON body.
    /// </summary>
    static HttpResponseMessage Json(object body) => new(HttpStatusCode.OK) { Content = JsonContent.Create(body) };
    /// <summary>
    /// Signs the exact UTF-8 bytes that are sent as the payload, so verification checks the same
    /// bytes that were signed.
    /// </summary>
    static (string payload, string signature) Sign(RSA rsa, LicenseToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(token);
        return (Convert.ToBase64String(bytes), Convert.ToBase64String(rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }
    static readonly string Device = new('e', 64);

    [Fact]
    public async Task RefusingServerLeavesTheProgramUnlicensedWithItsMessage()
    {
        // answers like stubs/license_server.py: plans and a checkout address, never a token
        var transport = new Transport(_ => Json(new { ok = true, active = false, message = "", checkout_url = "http://127.0.0.1:8402/odeme", plans = new[] { new { id = "monthly", name = "Aylık kullanım", months = 1, price = 79m } } }));
        // A transport is given but no key, so the refusal still surfaces the server's checkout
        // address through Reply, along with a no-active-payment message.
        var license = new LicenseService(root, false, Device, null, transport);
        Assert.False(await license.RefreshAsync());
        Assert.Contains("aktif ödeme bulunamadı", license.Message);
        Assert.Equal("http://127.0.0.1:8402/odeme", license.Reply!.checkout_url);
        // Without a transport, the service reports that it is not set up instead of failing.
        var unset = new LicenseService(root, false, Device);
        Assert.False(await unset.RefreshAsync());
        Assert.Contains("ayarlanmadı", unset.Message);
    }

    [Fact]
    public void VerifyAppliesEveryLicenceRule()
    {
        using var rsa = RSA.Create(2048);
        var key = rsa.ExportSubjectPublicKeyInfoPem();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // This lifetime token is the base for the failing cases, and each case changes one thing.
        var lifetime = new LicenseToken("stok-depo-1", Device, now, now + 30 * 86400, true, 4, "Örnek Kurum", "x");
        LicenseToken? verify(LicenseToken t, string? pem = null) { var (p, s) = Sign(rsa, t); return LicenseService.Verify(p, s, Device, pem ?? key); }
        // A plain token that expires 31 days from now passes.
        Assert.NotNull(verify(new LicenseToken("stok-depo-1", Device, now, DateTimeOffset.UtcNow.AddDays(31).ToUnixTimeSeconds())));
        // Each of these must yield null: the wrong product, a non-lifetime token that has already
        // expired, the built-in public key instead of the signing key, a signature made of the
        // wrong bytes, and a payload that is not base64.
        Assert.Null(verify(lifetime with { product = "stok-depo-2" }));
        Assert.Null(verify(lifetime with { lifetime = false, expires = now - 1 }));
        Assert.Null(verify(lifetime, LicenseService.PublicKey));
        var (payload, signature) = Sign(rsa, lifetime);
        Assert.Null(LicenseService.Verify(payload, Convert.ToBase64String(new byte[256]), Device, key));
        Assert.Null(LicenseService.Verify("bozuk", signature, Device, key));
    }

    [Fact]
    public async Task PaidTokenIsCachedAndReadBackByANewInstance()
    {
        using var rsa = RSA.Create(2048);
        var key = rsa.ExportSubjectPublicKeyInfoPem();
        // The token runs for one month from now.
        var (payload, signature) = Sign(rsa, new LicenseToken("stok-depo-1", Device, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), DateTimeOffset.UtcNow.AddMonths(1).ToUnixTimeSeconds()));
        var transport = new Transport(_ => Json(new { ok = true, active = true, payload, signature }));
        var paid = new LicenseService(root, false, Device, key, transport);
        Assert.True(await paid.RefreshAsync());
        // The second instance gets Active from the token cached by the first, and its refresh also
        // succeeds, which keeps the handler at a single request.
        var again = new LicenseService(root, false, Device, key, transport, offline: true);
        Assert.True(again.Active);
        Assert.True(await again.RefreshAsync());
        Assert.Equal(1, transport.Requests);
        Assert.False(new LicenseService(root, false, Device).Active); // placeholder key verifies nothing
        Assert.False(new LicenseService(root, true, Device, key).Active); // testing
    }

    [Fact]
    public async Task PaymentReturnIsForwardedToTheRunningInstance()
    {
        Assert.True(PaymentActivation.IsReturn(["stokdepo://odeme"]));
        Assert.False(PaymentActivation.IsReturn(["--self-test"]));
        var received = new TaskCompletionSource<bool>();
        // While the listener is alive, Forward delivers the flag to its callback and reports
        // success. After disposal nothing receives it, so Forward returns false.
        using (new PaymentActivation(returned => received.TrySetResult(returned)))
        {
            Assert.True(await PaymentActivation.Forward(true));
            Assert.True(await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        Assert.False(await PaymentActivation.Forward(false));
    }

    /// <summary>
    /// Builds an update manifest with both architectures, HTTPS addresses and 64-character
    /// checksums.
    /// </summary>
    static string Manifest(string version) => JsonSerializer.Serialize(new { enabled = true, version, notes = "Yenilikler",
        downloads = new { x64 = new { url = "https://downloads.example/x64.zip", sha256 = new string('a', 64) }, x86 = new { url = "https://downloads.example/x86.zip", sha256 = new string('b', 64) } } });

    [Fact]
    public async Task UpdateCheckFindsNewerVersionAndRefusesBadAnswers()
    {
        var body = Manifest("99.1.0");
        var status = HttpStatusCode.OK;
        // The handler reads body and status each time it is called, so reassigning them later
        // changes the next answer without building a new service.
        var transport = new Transport(_ => new HttpResponseMessage(status) { Content = new StringContent(body) });
        using var updates = new UpdateService(root, transport);
        var found = await updates.CheckAsync(true, "x86");
        Assert.True(found.Checked);
        Assert.Equal(("99.1.0", "x86", "https://downloads.example/x86.zip"), (found.Release!.Version, found.Release.Architecture, found.Release.Url));
        // A manifest at the running version, formatted to three parts, yields no release.
        body = Manifest(UpdateService.Current.ToString(3));
        Assert.Null((await updates.CheckAsync(true, "x64")).Release);
        // A non-JSON body, a 65,000-character notes field and a 302 redirect must each leave the
        // check unmarked.
        foreach (var (bad, code) in new[] { ("<html>Hata</html>", HttpStatusCode.OK), (Manifest("99.1.0").Replace("Yenilikler", new string('x', 65_000)), HttpStatusCode.OK), (Manifest("99.1.0"), HttpStatusCode.Found) })
        {
            (body, status) = (bad, code);
            Assert.False((await updates.CheckAsync(true, null)).Checked);
        }
        Assert.False((await new UpdateService(root, null).CheckAsync(true, null)).Checked); // no address set
        // An HTTPS address passes, and the same kind of address over plain http is refused.
        Assert.True(UpdateService.SafeDownload("https://drive.google.com/file/d/test/view"));
        Assert.False(UpdateService.SafeDownload("http://downloads.example/x64.zip"));
    }

    [Fact]
    public async Task AutomaticUpdateCheckIsThrottledAndPreferencesPersist()
    {
        // A disabled manifest is still a valid answer, so a check counts as done without offering
        // a release.
        var transport = new Transport(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"enabled\":false}") });
        using (var updates = new UpdateService(root, transport))
        {
            // With automatic checks off, a non-forced check returns unchecked and makes no
            // request.
            updates.SetAutomatic(false);
            Assert.False((await updates.CheckAsync(false, null)).Checked);
            Assert.Equal(0, transport.Requests);
            updates.SetAutomatic(true);
            Assert.True((await updates.CheckAsync(false, null)).Checked);
            // An automatic check right after a successful one is throttled and makes no request,
            // while a forced check with true still runs.
            Assert.False((await updates.CheckAsync(false, null)).Checked);
            Assert.Equal(1, transport.Requests);
            Assert.True((await updates.CheckAsync(true, null)).Checked);
        }
        // A new instance on the same root reads the saved preference and last check time, so the
        // throttle still applies.
        using var fresh = new UpdateService(root, transport);
        Assert.True(fresh.Preferences.Automatic);
        Assert.NotNull(fresh.Preferences.LastCheckUtc);
        Assert.False((await fresh.CheckAsync(false, null)).Checked);
    }
}
