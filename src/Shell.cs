namespace Photobooth;

/// <summary>Valori comuni dell'interfaccia usati dal disegno dei certificati.</summary>
public static class Shell
{
    /// <summary>
    /// I valori che i campi del certificato tengono (Allinea, PosizioneEtichetta, Peso, Icona) e
    /// quelli con cui il renderer li riconosce, più i caratteri e le icone dei livelli.
    /// </summary>
    public static class RegCommon
    {
        // Allineamento del testo: ogni altro valore vale «a sinistra».
        public static string AllineaCentro() => "Centro";
        public static string AllineaDestra() => "Destra";

        // Posizione dell'etichetta: sulla stessa riga del testo (a sinistra) o su una riga sopra.
        // Ogni altro valore la nasconde.
        public static string EtichettaInLinea() => "Sinistra";
        public static string EtichettaSopra() => "Sopra";

        /// <summary>Fra l'etichetta in linea e il testo.</summary>
        public static string SeparatoreEtichetta() => ": ";

        /// <summary>Fra le righe di un testo spezzato, disegnato in una volta sola.</summary>
        public static string SeparatoreRighe() => "\n";

        // Pesi del carattere: ogni altro valore è grassetto.
        public static string PesoNormale() => "Normale";
        public static string PesoMedio() => "Medio";
        public static string PesoSemiGrassetto() => "SemiGrassetto";

        // Icone dei livelli (da 0 a 5): nome e tracciato su una griglia di 100 unità.
        public static string IconaPredefinita() => "Stella";
        public static string IconaDue() => "Cuore";
        public static string IconaTre() => "Cerchio";
        public static string IconaQuattro() => "Fulmine";
        public static string IconaCinque() => "Corona";

        public static string TracciatoPredefinito() =>
            "M 50,4.8 L 61.2,39.3 L 97.6,39.3 L 68.2,60.7 L 79.4,95.2 L 50,73.9 L 20.6,95.2 L 31.8,60.7 L 2.4,39.3 L 38.8,39.3 Z";
        public static string TracciatoDue() =>
            "M 50,94 C 22,74 2,56 2,32 C 2,16 14,5 28,5 C 38,5 46,11 50,20 C 54,11 62,5 72,5 C 86,5 98,16 98,32 C 98,56 78,74 50,94 Z";
        public static string TracciatoTre() =>
            "M 2,50 A 48,48 0 1 1 98,50 A 48,48 0 1 1 2,50 Z";
        public static string TracciatoQuattro() =>
            "M 60,2 L 16,58 L 44,58 L 36,98 L 84,38 L 56,38 L 68,2 Z";
        public static string TracciatoCinque() =>
            "M 6,78 L 2,20 L 28,44 L 50,8 L 72,44 L 98,20 L 94,78 Z M 6,84 L 94,84 L 94,96 L 6,96 Z";

        // Caratteri fra le risorse del programma: new FontFamily(new Uri(UriFont()), PercorsoFont() + nome).
        public static string UriFont() => "pack://application:,,,/";
        public static string PercorsoFont() => "./Fonts/#";
    }
}
