namespace Photobooth;

/// <summary>Che cosa fanno in questo momento le frecce di navigazione dell'anteprima.</summary>
public enum PreviewActions
{
    /// <summary>Nessuna guida: le frecce tornano al loro uso normale.</summary>
    Reset,
}

/// <summary>Le azioni in vigore sulle frecce dell'anteprima, per chi le legge.</summary>
public static class AxPreviewActions
{
    public static PreviewActions Correnti { get; private set; } = PreviewActions.Reset;

    public static void SetActions(PreviewActions azioni) => Correnti = azioni;
}
