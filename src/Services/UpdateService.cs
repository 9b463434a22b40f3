namespace StokDepo;

/// <summary>Checks the update announcement; never downloads or runs anything.</summary>
public sealed class UpdateService
{
    public static Version Current => typeof(UpdateService).Assembly.GetName().Version!;
}
