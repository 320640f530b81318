namespace Photobooth.Services;

/// <summary>
/// Lo stato della licenza come lo descrive il negozio: le macchine registrate, ciascuna con i suoi
/// metafield. <see cref="Current"/> resta null finche' nessuno lo carica.
/// </summary>
public sealed class LicenseState
{
    public static LicenseState? Current { get; set; }

    public List<MacchinaLicenza>? Machines { get; init; }
}

/// <summary>Una macchina della licenza con i metafield che il negozio le associa.</summary>
public sealed class MacchinaLicenza
{
    public string MachineId { get; init; } = "";
    public List<MetafieldLicenza> Metafields { get; init; } = new();
}

/// <summary>Un metafield del negozio: chiave, namespace e valore (che puo' mancare).</summary>
public sealed record MetafieldLicenza(string Key, string Namespace, string? Value);
