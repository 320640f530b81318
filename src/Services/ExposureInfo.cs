using System;

namespace Photobooth.Services
{
    /// <summary>
    /// Esposizione del momento dello scatto.
    /// Ogni campo è -1 se assente (EvBiasX1000: int.MinValue).
    /// </summary>
    public sealed class ExposureInfo : IEquatable<ExposureInfo?>
    {
        /// <summary>
        /// Aperture and EV bias are stored scaled to integers: FNumberX100 280 means f/2.8, and
        /// EvBiasX1000 -667 means -0.667 EV. EV bias uses int.MinValue for absent because -1 is a
        /// valid bias.
        /// </summary>
        public int Iso = -1, ShutterNum = -1, ShutterDen = -1, FNumberX100 = -1,
                   Mode = -1, EvBiasX1000 = int.MinValue, ImageSizeCode = -1;

        /// <summary>ISO come intero, "auto" se 0, "n/d" se assente.</summary>
        public string FormatIso() => Iso < 0 ? "n/d" : Iso == 0 ? "auto" : $"{Iso}";

        /// <summary>Velocità di scatto come frazione o tempo, "auto"/"n/d" se assente o non fisico.</summary>
        public string FormatShutter()
        {
            if (ShutterNum < 0 || ShutterDen < 0) return "n/d";
            // A zero denominator is shown as automatic shutter rather than a division.
            if (ShutterDen == 0) return "auto";
            if (ShutterNum == 0) return "n/d";           // valore non fisico
            if (ShutterNum >= ShutterDen)                // >= 1 s
            {
                double v = (double)ShutterNum / ShutterDen;
                // A whole number of seconds, within 0.05, prints without decimals. For example
                // 30/1 gives "30s", 25/10 gives "2.5s", and 301/100 gives "3s".
                return (v >= 1 && v - Math.Truncate(v) < 0.05) ? $"{(int)v}s" : $"{v:F1}s";
            }
            // Sub-second values stay fractions: 1/250 gives "1/250" and 2/3 gives "2/3".
            return ShutterNum == 1 ? $"1/{ShutterDen}" : $"{ShutterNum}/{ShutterDen}";
        }

        /// <summary>Diaframma come "f/2.0", "n/d" se assente.</summary>
        public string FormatAperture() => FNumberX100 > 0 ? $"f/{FNumberX100 / 100.0:F1}" : "n/d";

        /// <summary>Modalità di esposizione: P/A/S/M/Auto/Portrait, "n/d" se assente.</summary>
        public string FormatMode() => Mode switch
        {
            1 => "P (programma)",
            2 => "A (apertura)",
            3 => "S (tempi)",
            4 => "M (manuale)",
            32768 => "Auto",
            32769 => "Portrait",
            -1 => "n/d",
            _ => $"sconosciuta ({Mode})"
        };

        /// <summary>Compensazione di esposizione come "+0.3 EV", "n/d" se assente.</summary>
        public string FormatEvBias()
        {
            if (EvBiasX1000 == int.MinValue) return "n/d";       // assente
            double ev = EvBiasX1000 / 1000.0;
            if (ev == 0) return "0.0 EV";                       // zero: segno non ambiguo
            // The custom format "0.0 EV" rounds to one decimal and appends the literal " EV". A
            // leading "+" is added by hand because positive numbers carry no sign. For example 333
            // gives "+0.3 EV".
            return ev > 0 ? $"+{ev:0.0 EV}" : $"{ev:0.0 EV}";
        }

        /// <summary>
        /// Equality covers all seven fields, including ImageSizeCode, which no Format method shows.
        /// GetHashCode combines the same seven fields so equal instances hash alike.
        /// </summary>
        public bool Equals(ExposureInfo? o) => o != null && Iso == o.Iso && ShutterNum == o.ShutterNum
            && ShutterDen == o.ShutterDen && FNumberX100 == o.FNumberX100
            && Mode == o.Mode && EvBiasX1000 == o.EvBiasX1000 && ImageSizeCode == o.ImageSizeCode;

        public override bool Equals(object? obj) => obj is ExposureInfo o && Equals(o);

        public override int GetHashCode() => HashCode.Combine(Iso, ShutterNum, ShutterDen, FNumberX100, Mode, EvBiasX1000, ImageSizeCode);
    }
}
