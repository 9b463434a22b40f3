/*
 * Mutable data classes for licensing replies. LicenseReply carries the status flags, error, signed
 * payload and signature, price, checkout link, message and an optional plan list. LicensePlan
 * defaults to a one-month plan and displays as its name plus its price in TRY.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace StokDepo;
public sealed class LicensePlan { public string id { get; set; } = "monthly"; public string name { get; set; } = "Aylık kullanım"; public int months { get; set; } = 1; public bool lifetime { get; set; } public decimal price { get; set; } public string terms { get; set; } = "";
 public override string ToString() { return name + " · " + N.Money(price, "TRY"); } }
public sealed class LicenseReply { public bool ok { get; set; } public bool active { get; set; } public string error { get; set; } = ""; public string payload { get; set; } = ""; public string signature { get; set; } = ""; public decimal price { get; set; } public string checkout_url { get; set; } = ""; public string message { get; set; } = ""; public List<LicensePlan>? plans { get; set; } }
