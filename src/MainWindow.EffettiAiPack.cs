using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Photobooth.Services;

namespace Photobooth;

// Pagina effetti: scelta del pack, pagine dei preferiti, stato dei bottoni effetto.
public partial class MainWindow
{
    /// <summary>Il nome del pack per i bottoni: quello del server, altrimenti «Pack n».</summary>
    private static string NomePack(int pack)
        => PromptSyncService.NomePack(pack) is { Length: > 0 } nome ? nome : pack == 11 ? "Secret" : $"Pack {pack}";

    /// <summary>I pack offerti nella barra, nell'ordine dei bottoni: 1, i pack normali visibili, poi il segreto se posseduto.</summary>
    private List<int> PackOrdinati()
    {
        var packs = new List<int> { 1 };
        for (int n = 2; n <= MaxPackNormali; n++)
            if (PackMostrabile(n)) packs.Add(n);
        if (PackPosseduto(11)) packs.Add(11);
        return packs;
    }

    /// <summary>Nella vista compatta entrano tutti i pack veri tranne il 9, che la sospende.</summary>
    private static bool PackAmmessoInVista24(int pack) => pack > 0 && pack != 9;

    /// <summary>Sceglie il pack mostrato e riallinea griglia, lucchetti e frecce.</summary>
    private void ApplicaPackCorrente(int pack)
    {
        SelezionaPack(pack);
        AggiornaLayoutCompatta();
        AggiornaBadgeSblocco();
        AggiornaBottoniNavigazionePacks();
    }

    /// <summary>
    /// Bottone di un pack: lo mostra. I prompt aggiornati dal server li chiede gia' SelezionaPack
    /// (una sola richiesta per tocco), per ogni pack fuori dai preferiti.
    /// </summary>
    private Task SelezionaPackAsync(int pack, bool aggiornaDalServer)
    {
        ApplicaPackCorrente(pack);
        return Task.CompletedTask;
    }

    /// <summary>Scarica i prompt del pack e, se e' ancora quello mostrato (o i preferiti), li applica.</summary>
    private Task AggiornaPackDalServerAsync(int packNum) => new PromptPackSync { packNum = packNum, Owner = this }.SyncAsync();

    /// <summary>Porta in vista, nella barra scorrevole, il bottone del pack scelto.</summary>
    private void AggiornaCursorePack()
    {
        var btn = _packCorrente switch
        {
            0 => BtnPackPreferiti,
            11 => BtnPackSecret,
            _ => FindName($"BtnPack{_packCorrente}") as Button
        };
        if (btn != null && btn.Visibility == Visibility.Visible) btn.BringIntoView();
    }

    /// <summary>Limiti di persone appena letti: i badge sulle slot si riallineano.</summary>
    private void AggiornaInfoScattoIA() => AggiornaBadgeMaxPersone();

    /// <summary>Angoli arrotondati della slot: il ritaglio segue la misura della griglia.</summary>
    private void SlotGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is Grid grid)
            grid.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 12, 12);
    }

    /// <summary>Apre il negozio sulla pagina del pack bloccato.</summary>
    private void ApriShopPerPack(int pack) => ApriShop(false, "pack=" + pack);

    // ── Bottoni effetto durante l'elaborazione ──

    private void PerOgniBottoneEffetto(Action<Button> stato)
    {
        for (int n = 1; n <= 24; n++)
            if (FindName($"BtnAI{n}") is Button btn) stato(btn);
    }

    /// <summary>Elaborazione avviata: i bottoni restano come sono ma non prendono tocchi.</summary>
    private static void StatoBottoneInizioAi(Button btn)
    {
        btn.IsHitTestVisible = false;
        btn.Cursor = Cursors.Wait;
    }

    private static void StatoBottoneFineAi(Button btn)
    {
        btn.IsHitTestVisible = true;
        btn.Cursor = null;
        btn.ClearValue(ToolTipProperty);
    }

    /// <summary>Crediti insufficienti: i bottoni tornano toccabili e spiegano perche' l'effetto non parte.</summary>
    private static void StatoBottoneCreditiInsufficienti(Button btn)
    {
        StatoBottoneFineAi(btn);
        btn.ToolTip = AppConfig.Tr("Crediti insufficienti per questo effetto");
    }

    // ── Gestione preferiti: la colonna dei 24 posti ──

    /// <summary>
    /// Ridisegna i 24 posti dei preferiti in modifica: il posto scelto e' evidenziato; toccarlo di
    /// nuovo lo libera.
    /// </summary>
    private void AggiornaStatoGestioneUI()
    {
        if (PnlGestPreferiti == null) return;
        PnlGestPreferiti.Children.Clear();
        for (int i = 0; i < 24; i++)
        {
            int idx = i;
            bool vuoto = _editPrefPackSource[i] == 0;
            bool scelto = _gestSelSlot == i;
            var btn = new Button
            {
                Content = vuoto ? $"{i + 1}. —" : $"{i + 1}. {_editPrefNomi[i]}",
                Tag = i,
                Width = 180,
                Margin = new Thickness(3),
                Padding = new Thickness(6, 4, 6, 4),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Focusable = false,
                Opacity = vuoto ? 0.5 : 1.0,
                Background = new SolidColorBrush(scelto ? (Color)ColorConverter.ConvertFromString(ColoreAccentoHex) : Color.FromRgb(26, 29, 38)),
                Foreground = scelto ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(ColoreTestoGestPackSelHex)) : Brushes.White
            };
            var gestori = new PreferredItemHandlers { idx = idx, Generation = new PreferredGeneration { gen = _gestPrefGen, Owner = this } };
            if (!vuoto) btn.Click += scelto ? gestori.OnInnerClick : gestori.OnClick;
            PnlGestPreferiti.Children.Add(btn);
        }
    }

    /// <summary>
    /// Salva i preferiti modificati in prompts/fotoprompts.json (pack, cornice e nome di ogni
    /// posto; i prompt si rileggono dai pack d'origine), poi torna agli effetti con la griglia
    /// dei preferiti riletta.
    /// </summary>
    private void BtnGestSalva_Click(object sender, RoutedEventArgs e)
    {
        var items = new PromptSyncService.PromptItem[24];
        for (int i = 0; i < 24; i++)
            items[i] = new PromptSyncService.PromptItem(_editPrefNomi[i], "", null, "",
                PackSource: _editPrefPackSource[i], SlotNumero: _editPrefSlotNumero[i]);
        PromptSyncService.SalvaCachePreferiti(items);
        AppLogger.Info($"Preferiti salvati: {items.Count(p => p.PackSource > 0)} posti occupati");
        MostraPagina(PagePromptAI);
        ApplicaPackCorrente(0);
    }
}
