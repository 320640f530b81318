using System.Globalization;
using System.Windows.Data;

namespace Photobooth
{
    // Rimuove la prima icona (glifo PUA seguito da spazio) da un valore stringa
    public sealed class SenzaIconaConverter : IValueConverter
    {
        // Rimuove tutti i caratteri iniziali che non sono lettera/cifra/× (copre U+E3xx + spazio non-breaking)
        public static string Togli(string s)
        {
            // A null input is replaced before scanning, so the converter never dereferences null.
            if (s == null) s = apa.bgt.J();
            int i = 0;
            while (i < s.Length && !char.IsLetterOrDigit(s[i]) && s[i] != '×') i++;
            return s.Substring(i);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => Togli(value?.ToString());

        /// <summary>
        /// The binding is one-way; edits from the target are ignored.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
