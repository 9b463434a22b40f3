/*
 * Immutable license record: product, device, issue and expiry values, plus optional extras.
 */
using System.Text.Json;

namespace StokDepo;
public sealed record LicenseToken(string product, string device, long issued, long expires,
    bool lifetime = false, int major = 0, string owner = "", string license_id = "");
