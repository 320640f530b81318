/*
 * Closes Ec text editing, letting the user keep the composed text as a draft or apply it before
 * switching away.
 */
using System;
using System.Windows;

namespace Photobooth
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns without switching when busy, when nothing is loaded or when nothing changed; in
        /// PNG mode it switches without asking.
        /// </summary>
        private async void ChiudiEcConConferma() {
            if (_ecLavoro || _ecGrezza is null) return;
            if (!EcModificato()) return;
            if (InPngEc) {
                BtnEcCambia_Click(this, new RoutedEventArgs());
                return;
            }
            var (prima, seconda) = ComponiTestoEc();
            var testo = (prima + apa.bgt.ao() + seconda).Trim();
            if (await ChiediConfermaAsync(Txt(apa.bgt.akm()), Txt(apa.bgt.akN()), Txt(apa.bgt.akn()), Txt(apa.bgt.akO()))) {
                // The draft is built before the switch handler runs, so it records the fields as
                // they were at confirmation.
                var bozza = new EcBozza(_ecOccasione, TxtEcTema.Text.Trim(), TxtEcNome.Text.Trim(), TxtEcSotto.Text.Trim(), _ecUnaRiga, testo);
                BtnEcCambia_Click(this, new RoutedEventArgs());
                SalvaBozzaEc(bozza);
                return;
            }
            await ApplicaTestoEcAsync(testo);
            BtnEcCambia_Click(this, new RoutedEventArgs());
        }
    }
}
