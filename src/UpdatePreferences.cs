/*
 * Holds the automatic-update switch, on by default, and the last check time.
 */
namespace StokDepo;
public sealed class UpdatePreferences{public bool Automatic{get;set;}=true;public DateTime? LastCheckUtc{get;set;}}
