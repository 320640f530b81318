using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Photobooth.Services;

namespace Photobooth;

/// <summary>MainWindow — certificato: lo stato del foglio guidato e i valori delle sue scelte.</summary>
public partial class MainWindow
{
    // ── Stato del foglio guidato ──

    /// <summary>Il campo scelto nel passo delle righe (indice in Certificato.Campi).</summary>
    private int _certCampoSel;
    // Alzati mentre il codice riempie i controlli, così i loro eventi non riscrivono il certificato.
    private bool _certUiInCarica;
    private bool _certInCarica;
    private bool _certIstruzioneInCarica;
    private bool _certEtichettaInCarica;
    private bool _certToggleInCarica;

    // Trascinamento di un campo sull'anteprima: dove è partito il mouse e il riquadro di partenza.
    private System.Windows.Point _certDragStart;
    private bool _certDragResize;
    private double _certDragX, _certDragY, _certDragW, _certDragH;
    /// <summary>La linea di riferimento verticale mostrata durante il trascinamento.</summary>
    private System.Windows.Shapes.Line? _certGuida;

    /// <summary>La cornice della sessione prima dell'anteprima live del certificato.</summary>
    private string? _certLivePrecedente;
    /// <summary>La foto a cui si riferisce il contatore delle rigenerazioni.</summary>
    private string? _certUltimoTs;
    /// <summary>Il logo già letto, con la chiave percorso + ora di modifica.</summary>
    private (string, BitmapSource)? _certLogoCache;
    /// <summary>La grafica com'era all'apertura del foglio, per l'Annulla; null se non c'era.</summary>
    private byte[]? _certGraficaPrima;
    // I due tasti dell'impaginazione, fatti con le scelte fisse.
    private Button? _certBtnImpagina;
    private Button? _certBtnAdatta;

    // Carta della stampante e grafica composta sopra, ridisegnate da «Ridisegna la grafica».
    private readonly Dictionary<string, BitmapSource> _certCache = new();
    private long _certStampanteMod;
    private static BitmapSource? _certCarta;
    /// <summary>La carta della stampante: un foglio bianco della misura del certificato.</summary>
    private static BitmapSource _certStampante => _certCarta ??= CartaBianca(EditorCornice.Certificato.W, EditorCornice.Certificato.H);

    // ── Scelte fisse del foglio (riempite nel costruttore statico) ──

    private static readonly string[] CertPresets = [];
    private static readonly string[] CertLingue = [];
    private static readonly string[] CertToni = [];
    private static readonly string[] CertPesi = [];
    private static readonly string[] CertColori = [];
    private static readonly string[] CertColoriTitolo = [];
    private static readonly string[] CertContorni = [];
    private static readonly string[] CertIcone = [];
    /// <summary>L'icona dei livelli di ogni preset.</summary>
    private static readonly Dictionary<string, string> CertIconaPreset = new();
    /// <summary>L'icona di un preset che non ne ha una sua.</summary>
    private static readonly string _itCertIconaAuto = Photobooth.Shell.RegCommon.IconaPredefinita();
    /// <summary>Il tono di un certificato nuovo: il primo dei toni.</summary>
    private static string testoDefaultTono => CertToni.Length > 0 ? CertToni[0] : "";

    /// <summary>Il campo del nome (titolo) e quello del livello, che tiene una cifra sola.</summary>
    private const string IdNome = Certificato.IdTitolo;
    private const string IdEvento = Certificato.IdLivello;
    /// <summary>Il testo vuoto: nessuna festa, nessun colore, nessuna scelta.</summary>
    private const string TestoIt = "";
    /// <summary>La grafica del certificato che viaggia con il programma.</summary>
    private const string GraficaPredefinitaPack = "pack://application:,,,/Certificato/grafica_predefinita.png";

    // Modi del certificato, come li mostra il foglio.
    private const string ValoreModoTutto = "Ogni scatto";
    private const string ValoreModoFoto = "Prima foto";
    private const string ValoreModoAutomatico = "Acceso";
    // Maiuscole del testo.
    private const string ValoreStampatello = "Maiuscolo";
    private const string ValoreMinuscolo = "Minuscolo";
    // Dove sta l'etichetta: sulla riga del testo, su una riga sua sopra il testo, da nessuna parte.
    private static readonly string ValoreRigaInLinea = Photobooth.Shell.RegCommon.EtichettaInLinea();
    private static readonly string ValoreRigaSotto = Photobooth.Shell.RegCommon.EtichettaSopra();
    private const string ValoreRigaNascosta = "Nascosta";
    // I contorni chiaro e pieno fra CertContorni (gli altri sono «nessuno» e scuro).
    private static string CertContornoChiaro => apa.bgt.Ej();
    private static string CertContornoPieno => apa.bgt.uC();
    // Caratteri il cui nome si mostra per intero.
    private const string CertCarattereA = "Dharma";
    private const string CertCarattereAEtichetta = "Dharma Gothic";
    private const string CertCarattereB = "Nunito";
    private const string CertCarattereBEtichetta = "Nunito Sans";
    // Attrezzi del passo delle righe: le frecce spostano il campo scelto, gli altri allineano i campi.
    private const string _iti_CertAttrezzo1_Valore = "←";
    private const string _iti_CertAttrezzo2_Valore = "→";
    private const string _iti_CertAttrezzo3_Valore = "↑";
    private const string _iti_CertAttrezzo4_Valore = "↓";
    private const string _iti_CertAttrezzo1_Testo = "←";
    private const string _iti_CertAttrezzo2_Testo = "→";
    private const string _iti_CertAttrezzo3_Testo = "↑";
    private const string _iti_CertAttrezzo4_Testo = "↓";
    private const string CertNessuna = "UguagliaX";
    private const string CertFotoRiprendi = "UguagliaW";
    private const string CertFotoResetCorrente = "DistribuisciY";
    // Allineamento: il valore del campo e il simbolo sul tasto.
    private const string _iti_bt_CertAllineaSx_Testo = "Sinistra";
    private static readonly string _iti_bt_CertAllineaCentro_Testo = Photobooth.Shell.RegCommon.AllineaCentro();
    private static readonly string _iti_bt_CertAllineaDestra_Testo = Photobooth.Shell.RegCommon.AllineaDestra();
    private const string _iti_bt_CertAllineaSx_Testo_Suffix = "⇤";
    private const string _iti_bt_CertAllineaCentro_Testo_Suffix = "⇔";
    private const string _iti_bt_CertAllineaDestra_Testo_Suffix = "⇥";
    private const string _iti_bt_CertNomeMaiuscolo_Testo = "AB";
    private const string _iti_bt_CertNomeMinuscolo_Testo = "Ab";
    // Le due righe della scritta della grafica AI e i due tasti dell'impaginazione.
    private const string _iti_CertInstruzione1_Testo = "Una riga";
    private const string _iti_CertInstruzione2_Testo = "Due righe";
    private const string _iti_CertBtnAdatta_Testo = "Impagina";
    private const string _iti_CertBtnImpaAdEx_Testo = "Adatta";

    // ── Chiavi dei testi tradotti del foglio ──

    private const string _iti_CertPreset_Testo = "cert.preset.";
    private const string _iti_CertLingua_Nota = "cert.lingua.auto";
    private const string _iti_CertToni_Testo = "cert.tono.";
    private const string _iti_CertModi_Testo = "cert.modo.";
    private const string _iti_CertModi_Testo_Suffix = ".nota";
    private const string _iti_CertInstruzione1_Testo_Suffix = "cert.righe.una";
    private const string _iti_CertInstruzione2_Testo_Suffix = "cert.righe.due";
    private const string _iti_CertAccesa1_Testo_Suffix = "cert.campo.acceso";
    private const string _iti_CertAccesa2_Testo_Suffix = "cert.campo.spento";
    private const string _iti_LblCertModo_Testo = "cert.modo";
    private const string _iti_LblCertLingua_Testo = "cert.lingua";
    private const string _iti_LblCertCardLogo_Testo = "cert.logo";
    private const string _iti_CertAltroLogo_Testo = "cert.logo.altro";
    private const string _iti_bt_CertFotoReset_Testo = "cert.grafica.reset";
    private const string _iti_bt_CertSalvaPc_Testo = "cert.grafica.salvapc";
    private const string _iti_LblCertNomeAi_Testo = "cert.grafica.nome";
    private const string _iti_LblCertSottoAi_Testo = "cert.grafica.sotto";
    private const string _iti_LblCertCardRiga_Testo = "cert.etichetta";
    private const string _iti_LblCertRigaAccesa_Testo = "cert.campo";
    private const string _iti_LblCertIstruzione_Testo = "cert.istruzione";
    private const string _iti_LblCertMax_Testo = "cert.max";
    private const string _iti_LblCertProposte_Testo = "cert.proposte";
    private const string _iti_CertPesi_Testo = "cert.peso.";
    private const string _iti_bt_CertColoriTitoloStessi_Testo = "cert.colore.stesso";
    private const string _iti_bt_CertContornoLight_Testo = "cert.contorno.chiaro";
    private const string _iti_bt_CertContornoFull_Testo = "cert.contorno.pieno";
    private const string _iti_bt_CertContornoDark_Testo = "cert.contorno.scuro";
    private const string _iti_CertContorno_Nota = "cert.contorno.nessuno";
    private const string _iti_CertRiga_Testo = "cert.riga.";
    private const string _iti_CertIcone_Testo = "cert.icona.";
    private const string _iti_bt_CertNessuna_Testo = "cert.allinea.x";
    private const string _iti_bt_CertFotoRiprendi_Testo = "cert.allinea.larghezza";
    private const string _iti_bt_CertFotoResetCorrente_Testo = "cert.allinea.distribuisci";
    private const string _iti_CertImpagina_Testo = "cert.impagina";
    private const string _iti_CertBtnAdatta_Adatta = "cert.adatta.uniformate";
    private const string _iti_CertBtnAdatta_Impagina = "cert.adatta";
    private const string _iti_LblCertPassoDesc_Uniforma = "cert.passo3.uniformate";
    private const string _iti_LblCertPassoDesc_Impagina = "cert.passo3";
    private const string _iti_LblCertAnteprimaNota_Uniforma = "cert.anteprima.uniformate";
    private const string _iti_LblCertAnteprimaNota_Impagina = "cert.anteprima.campi";

    // ── Altro ──

    /// <summary>Il 24 comune: i fotogrammi al secondo dell'attesa video, le ore di un giorno, l'altezza minima di un campo.</summary>
    private const int AttesaVideoFps = 24;

    /// <summary>Il servizio delle licenze, lo stesso dei controlli periodici.</summary>
    private static string LicenzeEndpoint => apa.bgt.ks();
}
