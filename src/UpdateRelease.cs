using System.IO;using System.Net;using System.Net.Http;using System.Net.Http.Json;using System.Text;using System.Text.Json;using System.Text.Json.Serialization;
namespace StokDepo;
public sealed record UpdateRelease(string Version,string Url,string Sha256,string Notes,string Architecture);
public sealed record UpdateResult(UpdateRelease? Release,string Message,bool Checked);
