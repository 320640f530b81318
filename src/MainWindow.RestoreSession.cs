/*
 * Restores the last used mode and the running event name from files, then starts that mode.
 */
using System;
using System.IO;
using System.Windows;

namespace Photobooth
{
    public partial class MainWindow
    {
        private async System.Threading.Tasks.Task RipristinaUltimaModalitaAsync() {
            var modalita = Services.SessionState.Modalita.Trad;
            try {
                if (File.Exists(UltimaModalitaFile)) {
                    // A failed parse leaves default(Modalita) in modalita rather than the Trad
                    // preset; a missing file keeps Trad.
                    Enum.TryParse(File.ReadAllText(UltimaModalitaFile).Trim(), out modalita);
                }
            } catch (Exception ex) { Services.AppLogger.Silent(apa.bgt.akK(), ex); }
            // Strip mode always resumes in Trad, whatever was saved.
            if (_session.IsStripMode) modalita = Services.SessionState.Modalita.Trad;
            try {
                var righe = File.Exists(FestaInCorsoFile) ? File.ReadAllLines(FestaInCorsoFile) : Array.Empty<string>();
                // The second line of the event file holds the event name, and a non-blank one that
                // differs from the box replaces it: lines ["x", "Gala"] turn a box holding "Test"
                // into "Gala".
                if (righe.Length > 1 && righe[1].Trim() != "" && righe[1].Trim() != TxtNomeEvento.Text.Trim()) {
                    Services.AppLogger.Info($"{apa.bgt.akk()}{righe[1].Trim()}{apa.bgt.akL()}{TxtNomeEvento.Text.Trim()}{apa.bgt.aGD()}");
                    TxtNomeEvento.Text = righe[1].Trim();
                }
            } catch (Exception ex) { Services.AppLogger.Silent(apa.bgt.akl(), ex); }
            Services.AppLogger.Info($"{apa.bgt.akM()}{modalita}{apa.bgt.nq()}{TxtNomeEvento.Text.Trim()}{apa.bgt.aGD()}");
            await AvviaModalitaAsync(modalita);
        }
    }
}
