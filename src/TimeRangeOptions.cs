// Stand-in di una tabella di stringhe nascoste lette dalle statistiche: il testo vero non e' in questo
// sorgente, quindi ogni membro restituisce il proprio nome (nameof), non una ricostruzione del testo.
namespace Photobooth;

internal static class TimeRangeOptions
{
    public const string P427_3330DACF0EE8 = nameof(P427_3330DACF0EE8);
    public const string P430_B09DCB3E416B = nameof(P430_B09DCB3E416B);
    public const string P431_ADF7E166F9D8 = nameof(P431_ADF7E166F9D8);
    public const string P481_89BE41F51864 = nameof(P481_89BE41F51864);
    public const string P553_3116D3311D73 = nameof(P553_3116D3311D73);
    public const string P565_BF090900037E = nameof(P565_BF090900037E);
    public const string P566_53FAFB5F23B3 = nameof(P566_53FAFB5F23B3);
    public const string P57_E2BF5CE45F69 = nameof(P57_E2BF5CE45F69);
    public const string P5_F76585B26572 = nameof(P5_F76585B26572);
    public const string T12_FF95F877602B = nameof(T12_FF95F877602B);
    public const string T16_6FF51909AD63 = nameof(T16_6FF51909AD63);
}
