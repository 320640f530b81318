namespace Photobooth;

/// <summary>Chiavi dei testi tradotti con <see cref="AppConfig.Tr"/> usate fuori dalla finestra.</summary>
public static class Lang
{
    /// <summary>Acquisto rilevato dal saldo.</summary>
    public const string CHK_007 = nameof(CHK_007);
    /// <summary>Pagamento di un'aggiunta confermato.</summary>
    public const string CHK_008 = nameof(CHK_008);
    /// <summary>Pagamento di una licenza confermato.</summary>
    public const string CHK_009 = nameof(CHK_009);
}
