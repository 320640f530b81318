namespace Photobooth.Services;

/// <summary>Il produttore del programma.</summary>
public static class Cybenex
{
    /// <summary>Il modo riservato al produttore: nessuna parte del programma lo accende, resta spento.</summary>
    public static bool GodMode => false;
}
