using System.IO;
using System.Windows;
using Photobooth.Services;

namespace Photobooth;

// Cambio sfondo: gli sei sfondi della sessione, la cornice che li accompagna, lo stato dell'interfaccia.
public partial class MainWindow
{
    /// <summary>Il file che ricorda lo sfondo dello slot (0..5) fra un avvio e l'altro.</summary>
    private static string FileMemoriaSfondo(int slot) => AppPaths.Combine($"sfondo_slot{slot + 1}.txt");

    /// <summary>
    /// All'avvio tornano nella sessione gli sfondi ricordati (sfondo_slotN.txt) ancora su disco;
    /// gli slot rimasti vuoti prendono quelli predefiniti.
    /// </summary>
    private void InizializzaSfondi()
    {
        for (int i = 0; i < SessionState.NumSfondi; i++)
        {
            try
            {
                string file = FileMemoriaSfondo(i);
                string p = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
                if (p.Length > 0 && File.Exists(p))
                {
                    _session.SfondiPercorso[i] = p;
                    _sfondiAMano = true;   // ricordato come una scelta a mano: resiste ai cambi cornice
                }
            }
            catch (Exception ex) { AppLogger.Silent("Memoria sfondo " + (i + 1), ex); }
        }
        CaricaSfondiPredefiniti();
        AggiornaOverlaySfondi();
    }

    /// <summary>Il primo slot senza uno sfondo su disco; -1 se sono tutti pieni.</summary>
    private int PrimoSlotSfondoVuoto()
    {
        for (int i = 0; i < SessionState.NumSfondi; i++)
        {
            string? p = _session.SfondiPercorso[i];
            if (string.IsNullOrEmpty(p) || !File.Exists(p)) return i;
        }
        return -1;
    }

    /// <summary>Ricorda su disco gli sfondi attuali della sessione (uno slot vuoto cancella il suo file).</summary>
    private void SalvaSfondi()
    {
        for (int i = 0; i < SessionState.NumSfondi; i++)
        {
            try
            {
                string? p = _session.SfondiPercorso[i];
                if (string.IsNullOrEmpty(p)) File.Delete(FileMemoriaSfondo(i));
                else File.WriteAllText(FileMemoriaSfondo(i), p);
            }
            catch (Exception ex) { AppLogger.Silent("Memoria sfondo " + (i + 1), ex); }
        }
    }

    /// <summary>
    /// Gli sfondi portati dalla grafica dell'evento lasciano il posto: un cambio cornice li
    /// azzera, salvo quelli scelti a mano dal titolare.
    /// </summary>
    private void ResettaSfondiDaGa()
    {
        if (_sfondiAMano) return;
        SvuotaSfondi();
    }

    /// <summary>Senza cornice niente sfondi: si svuotano tutti, anche quelli scelti a mano.</summary>
    private void SvuotaSfondiAllPatch()
    {
        _sfondiAMano = false;
        SvuotaSfondi();
    }

    private void SvuotaSfondi()
    {
        for (int i = 0; i < SessionState.NumSfondi; i++) _session.SfondiPercorso[i] = "";
        SalvaSfondi();
        AggiornaOverlaySfondi();
    }

    /// <summary>
    /// Copia il file nella sottocartella dei dati dell'app (se non c'e' gia') e restituisce il
    /// percorso della copia; un file diverso con lo stesso nome non viene sovrascritto.
    /// </summary>
    private static string ImportaInCartella(string percorso, string sottocartella)
    {
        string cartella = AppPaths.CombineDir(sottocartella);
        string pieno = Path.GetFullPath(percorso);
        if (string.Equals(Path.GetDirectoryName(pieno), cartella, StringComparison.OrdinalIgnoreCase)) return pieno;
        string destinazione = Path.Combine(cartella, Path.GetFileName(pieno));
        for (int n = 2; File.Exists(destinazione) && new FileInfo(destinazione).Length != new FileInfo(pieno).Length; n++)
            destinazione = Path.Combine(cartella, $"{Path.GetFileNameWithoutExtension(pieno)}_{n}{Path.GetExtension(pieno)}");
        File.Copy(pieno, destinazione, true);
        return destinazione;
    }

    /// <summary>La cornice deve esistere ed essere un'immagine leggibile.</summary>
    private static void ValidaPercorsoCornice(string percorso)
    {
        if (!File.Exists(percorso)) throw new FileNotFoundException("Cornice non trovata", percorso);
        using var prova = new OpenCvSharp.Mat(percorso, OpenCvSharp.ImreadModes.Unchanged);
        if (prova.Empty()) throw new InvalidDataException("Cornice non leggibile: " + percorso);
    }

    /// <summary>La cornice da' alla sessione misura, fori e numero di pose.</summary>
    private void ApplicaCorniceAlProfilo(string percorso) => CalcolaFori(percorso);

    /// <summary>Gli sfondi del profilo si ridisegnano subito con la nuova cornice.</summary>
    private void AvvisaPreviewSfondoDaProfilo() => AggiornaOverlaySfondi();

    /// <summary>
    /// Nel cambio sfondo il tasto «Fatto» resta bloccato finche' non c'e' almeno uno sfondo; nelle
    /// altre modalita' e' sempre libero.
    /// </summary>
    private void AggiornaBloccoTastoFine()
    {
        if (BtnSfondiFatto == null) return;
        bool servonoSfondi = _session.ModoAttuale == SessionState.Modalita.CambioSfondo;
        bool bloccato = servonoSfondi && _session.SfondiPercorso.All(p => string.IsNullOrEmpty(p) || !File.Exists(p));
        BtnSfondiFatto.IsEnabled = !bloccato;
        BtnSfondiFatto.Opacity = bloccato ? 0.4 : 1.0;
    }

    /// <summary>
    /// Uno degli sfondi mostrati all'ospite (pagina effetti o risultato): parte il cambio sfondo
    /// sull'originale. Il Tag e' lo slot (0..5).
    /// </summary>
    private async void BtnSfondoApplica_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button b || b.Tag is not string t || !int.TryParse(t, out int slot)) return;
        await AIBackground(slot, PagePromptAI.Visibility == Visibility.Visible);
    }

    /// <summary>Scelta della cornice da file: apre dall'ultima cartella usata e la ricorda.</summary>
    private void BtnScegliCornice_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = AppConfig.Tr("Scegli la cornice"),
            Filter = "PNG|*.png",
            InitialDirectory = CalcolaCartellaIniziale()
        };
        if (dlg.ShowDialog() != true) return;
        SalvaCartellaCorniciRecente(dlg.FileName);
        _corniceAMano = true;
        try { ImpostaCorniceInSession(dlg.FileName); }
        catch (Exception ex)
        {
            AppLogger.Warn("Cornice non applicata: " + ex.Message);
            MostraOverlayErrore(AppConfig.Tr("Cornice non valida"), null);
            AggiornaSwitchCorniceSetup();
        }
    }

    /// <summary>Riallinea i comandi al lavoro in corso: bottoni bloccati durante l'AI, motivi dei blocchi, video.</summary>
    private void AggiornaInterfaccia()
    {
        BloccaInterfacciaIA(_aiInCorso);
        AggiornaBloccoTastiAI();
        AggiornaPulsanteCreaVideo();
    }
}
