// Stand-in delle stringhe nascoste del programma: il testo vero non e' in questo sorgente, quindi
// ogni membro restituisce il proprio nome (nameof), non una ricostruzione del testo.
namespace Photobooth;

/// <summary>
/// Holds fifty string constants, each equal to its own identifier through nameof, so any reference
/// to one yields exactly that name as text, and renaming a member changes its value too.
/// </summary>
internal static class PE58696FCD_697B_46D9_8003_3516C84E43AE
{
    public const string P126_E2474D320A6A = nameof(P126_E2474D320A6A);
    public const string P134_B43C20DA1F3A = nameof(P134_B43C20DA1F3A);
    public const string P135_11A05B8EBB89 = nameof(P135_11A05B8EBB89);
    public const string P136_57643CAF66A3 = nameof(P136_57643CAF66A3);
    public const string P149_FCD085B99DA2 = nameof(P149_FCD085B99DA2);
    public const string P150_EA80FF5391AD = nameof(P150_EA80FF5391AD);
    public const string P151_89ED02D1E3DE = nameof(P151_89ED02D1E3DE);
    public const string P152_54392423217D = nameof(P152_54392423217D);
    public const string P153_7FF24C9D8C90 = nameof(P153_7FF24C9D8C90);
    public const string P154_DA405F522F5A = nameof(P154_DA405F522F5A);
    public const string P156_69F7EFB459B2 = nameof(P156_69F7EFB459B2);
    public const string P158_DB99C8A9B477 = nameof(P158_DB99C8A9B477);
    public const string P161_E1916991AB1C = nameof(P161_E1916991AB1C);
    public const string P19_94001B55301B = nameof(P19_94001B55301B);
    public const string P24_F87E14694486 = nameof(P24_F87E14694486);
    public const string P25_EFF39B29365F = nameof(P25_EFF39B29365F);
    public const string P27_37CE2598009A = nameof(P27_37CE2598009A);
    public const string P28_0A949E0EB05C = nameof(P28_0A949E0EB05C);
    public const string P31_E092276B3C02 = nameof(P31_E092276B3C02);
    public const string P32_4B32023956F6 = nameof(P32_4B32023956F6);
    public const string P37_5422A310E9D2 = nameof(P37_5422A310E9D2);
    public const string P429_83740C920D7D = nameof(P429_83740C920D7D);
    public const string P430_47C3C498E6FD = nameof(P430_47C3C498E6FD);
    public const string P431_47736120DC68 = nameof(P431_47736120DC68);
    public const string P434_60A4832FECD0 = nameof(P434_60A4832FECD0);
    public const string P435_EC84454F6E61 = nameof(P435_EC84454F6E61);
    public const string P437_5DF05633D04A = nameof(P437_5DF05633D04A);
    public const string P438_9796070D62F7 = nameof(P438_9796070D62F7);
    public const string P439_668F0417F8D7 = nameof(P439_668F0417F8D7);
    public const string P43_C28C0BEA04BF = nameof(P43_C28C0BEA04BF);
    public const string P440_113C36CB054E = nameof(P440_113C36CB054E);
    public const string P49_1C9C05336211 = nameof(P49_1C9C05336211);
    public const string P54_3789AD248546 = nameof(P54_3789AD248546);
    public const string P58_8FCA499DDB8C = nameof(P58_8FCA499DDB8C);
    public const string P63_100798F17134 = nameof(P63_100798F17134);
    public const string P64_7CAA6D7B1BA7 = nameof(P64_7CAA6D7B1BA7);
    public const string P66_A314A2EE3C8E = nameof(P66_A314A2EE3C8E);
    public const string P67_EFE0F92FF493 = nameof(P67_EFE0F92FF493);
    public const string P74_1B6863202CA0 = nameof(P74_1B6863202CA0);
    public const string P74_54A0B082DB71 = nameof(P74_54A0B082DB71);
    public const string P75_24E3FF3EB1FF = nameof(P75_24E3FF3EB1FF);
    public const string P79_14F7206E92E3 = nameof(P79_14F7206E92E3);
    public const string P82_F95B02DFF1D5 = nameof(P82_F95B02DFF1D5);
    public const string P85_1993E67BA1C1 = nameof(P85_1993E67BA1C1);
    public const string P87_16776E2C3ECA = nameof(P87_16776E2C3ECA);
    public const string P88_DC161F76850B = nameof(P88_DC161F76850B);
    public const string P91_F159EC15C9E2 = nameof(P91_F159EC15C9E2);
    public const string P92_C1EE0706D210 = nameof(P92_C1EE0706D210);
    public const string P93_CE7D35A36992 = nameof(P93_CE7D35A36992);
    public const string P9_DD83D7381850 = nameof(P9_DD83D7381850);
}
