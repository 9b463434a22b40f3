/*
 * Records for an offered release and the outcome of an update check.
 */
namespace StokDepo;
public sealed record UpdateRelease(string Version,string Url,string Sha256,string Notes,string Architecture);
public sealed record UpdateResult(UpdateRelease? Release,string Message,bool Checked);
