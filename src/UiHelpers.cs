using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Photobooth
{
    public static class UiHelpers
    {
        // Copia la chiave nella clipboard e mostra un feedback "Copiato!" per 2s. Il chiamante passa il bottone da animare.
        public static void CopiaChiaveConFeedback(string chiave, ContentControl bottone)
        {
            // Null or empty keys leave both the clipboard and the button untouched.
            if (string.IsNullOrEmpty(chiave)) return;
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard; the catch
                // then leaves the button label unchanged.
                Clipboard.SetText(chiave);
                bottone.Content = "Copiato!";
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                // The label is reset to a fixed text, not the previous content, and the timer
                // stops after its first tick.
                t.Tick += (_, _) => { bottone.Content = "📋 Copia"; t.Stop(); };
                t.Start();
            }
            catch { /* clipboard non disponibile — feedback silenzioso */ }
        }
    }
}
