/*
 * Holds the window's text keys as string constants, grouped by screen: setup, shooting, printing,
 * licence and session, mode choice and gallery, admin panel and PIN, advertising and QR data, and
 * the certificate. Each value does two jobs: it is the lookup key in the translation table and the
 * Italian text that shows when that table has no entry. Because the key is the literal text,
 * editing any Italian text here also changes its key, and translations stored under the old text
 * stop matching. A few constants alias others, so each pair shares one key and one translation.
 */
namespace Photobooth;

/// <summary>
/// Le chiavi dei testi della finestra che la tabella delle traduzioni (<see cref="Tabelle"/>)
/// rende nella lingua scelta. La chiave e' il testo italiano: senza una traduzione resta
/// l'italiano. Le costanti della sezione "non tradotte" entrano nei testi cosi' come sono.
/// </summary>
public static partial class Lingua
{
    // ─── non tradotte ────────────────────────────────────────────
    /// <summary>Davanti all'etichetta "nome negli effetti", in ogni lingua.</summary>
    public const string PrefissoNomeNegliEffetti = "✨ ";
    /// <summary>Davanti ad "Annulla" nella stampa multipla.</summary>
    public const string PrefissoAnnulla = "✕ ";
    // Le durate dello standby: vanno al posto del "•" di StandbyDopo, uguali in ogni lingua.
    public const string Standby5Minuti = "5 min";
    /// <summary>
    /// These durations work like Standby5Minuti. A new standby duration needs its own constant
    /// here, because none of these fragments passes through the translation table.
    /// </summary>
    public const string Standby10Minuti = "10 min";
    public const string Standby15Minuti = "15 min";
    public const string Standby30Minuti = "30 min";
    public const string Standby60Minuti = "60 min";
    /// <summary>
    /// Un'etichetta della cornice che lo contiene riporta il file della cornice caricata (il punto
    /// dell'estensione): il cambio di lingua non la sostituisce col testo generico.
    /// </summary>
    public const string InfoCorniceMarcatore = ".";
    /// <summary>Separa l'icona dalla parola nel testo della galleria.</summary>
    public const string SeparatoreGalleria = " ";

    // ─── setup: sessione, evento, standby ────────────────────────
    public const string SezioneSessione = "Sessione";
    public const string LabelNomeEvento = "Nome evento";
    /// <summary>
    /// The displayed label gets PrefissoNomeNegliEffetti in front of it, so the key itself carries
    /// no sparkle and its translations should not add one.
    /// </summary>
    public const string NomeNegliEffetti = "Nome negli effetti AI";
    public const string Statistiche = "Statistiche";
    public const string StatisticheSub = "Foto, stampe ed eventi";
    public const string LabelFotocamera = "Fotocamera";
    /// <summary>
    /// CertCardLogo is defined as this constant, so the setup logo label and the certificate logo
    /// card always show the same translated word.
    /// </summary>
    public const string Logo = "Logo";
    public const string NellEvento = "In questo evento";
    public const string SupportoSetup = "Assistenza";
    public const string Guida = "Guida";
    public const string StandbyTitolo = "Standby";
    public const string StandbyDesc = "Dopo un periodo senza attività la postazione mostra la schermata di attesa.";
    /// <summary>
    /// Unlike the minute labels above, this option is a full word, so it is a translated key and is
    /// not slotted into StandbyDopo.
    /// </summary>
    public const string StandbyMai = "Mai";
    /// <summary>Il "•" e' il posto della durata (<see cref="Standby5Minuti"/> e le altre).</summary>
    public const string StandbyDopo = "Dopo • di inattività";
    public const string LogoStandbyTitolo = "Logo dello standby";
    public const string LogoStandbyDesc = "L'immagine mostrata sulla schermata di attesa.";
    public const string LogoStandby = "Scegli il logo";
    public const string LogoQrTitolo = "Logo nel QR";
    /// <summary>
    /// The QR logo named here is the one PercorsoLogoFirma also reads for the photo signature, so
    /// both descriptions refer to a single saved choice.
    /// </summary>
    public const string LogoQrDesc = "Il logo al centro del codice QR che gli ospiti inquadrano.";

    // ─── setup: limiti e risorse ─────────────────────────────────
    public const string MaxEffettiLabel = "Effetti AI per foto";
    /// <summary>
    /// This hint states "0 = no limit" in its own text. The other limit labels rely on the shared
    /// HintLimite to say the same thing.
    /// </summary>
    public const string MaxEffettiHint = "Quanti effetti AI un ospite può applicare alla stessa foto (0 = nessun limite).";
    public const string MaxStampeLabel = "Stampe per foto";
    /// <summary>
    /// One hint serves every limit field. Translating this one key covers all the fields that show
    /// it.
    /// </summary>
    public const string HintLimite = "0 = nessun limite";
    public const string MaxStampeEventoLabel = "Stampe per evento";
    public const string MaxVideoFotoLabel = "Video per foto";
    public const string MaxVideoEventoLabel = "Video per evento";
    public const string BurstLabel = "Raffica";
    public const string BurstDesc = "Scatti in sequenza per ogni posa.";
    public const string ImpostazioniCamera = "Impostazioni della fotocamera";
    public const string SezioneRisorse = "Risorse";
    public const string HelpRisorse = "Limiti di uso per foto e per evento.";

    // ─── setup: preferiti, tasto di scatto, cornice ──────────────
    public const string PreferitiSetup = "Preferiti";
    public const string DatiQrSetup = "Dati e QR";
    /// <summary>
    /// The star is part of the key, so a translation has to include its own star for the icon to
    /// stay.
    /// </summary>
    public const string PackPreferiti = "★ Preferiti";
    public const string ModificaPreferiti = "Modifica preferiti";
    public const string GestTitolo = "Gestione preferiti";
    public const string GestAggiungiDa = "Aggiungi da";
    /// <summary>
    /// Both halves of the instruction sit in one key, so a translation can reorder them freely.
    /// </summary>
    public const string GestHint = "Tocca un effetto per aggiungerlo, tocca un preferito per toglierlo.";
    public const string GestColSx = "Effetti disponibili";
    public const string GestColDx = "I tuoi preferiti";
    public const string GestSalva = "Salva preferiti";
    public const string TastoScattoTitolo = "Tasto di scatto";
    public const string TastoScattoDesc = "Il tasto della tastiera o del telecomando che scatta la foto.";
    /// <summary>
    /// Ends with the single ellipsis character, not three dots. A table entry typed with dots would
    /// be a different key and would never match.
    /// </summary>
    public const string TastoScattoInAttesa = "Premi il tasto…";
    public const string CambiaTastoScatto = "Cambia tasto";
    public const string HelpStampa = "Stampanti, formato e copie.";
    public const string LabelCornice = "Cornice";
    /// <summary>
    /// Defined as LabelCornice, so a translation of "Cornice" covers the frame title too. Giving
    /// the title different wording means replacing this alias with its own text.
    /// </summary>
    public const string CorniceTitolo = LabelCornice;
    public const string LabelSfondoIA = "Sfondo AI";
    public const string SfondiSetup = "Sfondi";
    public const string SfondiCambia = "Cambia sfondi";
    public const string CaricaCornice = "Carica cornice";
    public const string EditorCornice = "Crea cornice";
    public const string CaricaCorniceSub = "Un PNG con le finestre trasparenti";
    public const string EditorCorniceSub = "Forma, scritte e logo";
    public const string CorniceAttiva = "Cornice attiva";
    /// <summary>
    /// This generic text contains no dot, and that matters: per InfoCorniceMarcatore, a label
    /// holding a dot is treated as a file name and left alone. If this text or one of its
    /// translations gained a dot, later language switches would stop replacing it.
    /// </summary>
    public const string InfoCornice = "Nessuna cornice caricata";

    // ─── scatto ──────────────────────────────────────────────────
    public const string ToggleInquadratura = "Mostra o nascondi l'inquadratura";
    public const string ApriColore = "Colore";
    /// <summary>
    /// An alias of ApriColore, so the colour button and the certificate colour control show the
    /// same word.
    /// </summary>
    public const string CertColore = ApriColore;
    public const string PtzCentra = "Centra l'inquadratura";
    public const string WbMeno = "Più freddo";
    public const string WbPiu = "Più caldo";
    public const string WbAuto = "Bilanciamento automatico";
    /// <summary>
    /// BestShotSub repeats this text's tail as a separate key, so the short and long forms can be
    /// translated independently.
    /// </summary>
    public const string BestShot = "Best shot: una raffica, tieni le migliori";
    public const string Countdown = "Timer";
    public const string CountdownSub = "Conto alla rovescia, poi lo scatto";
    /// <summary>
    /// The camera emoji is inside the key. A translation keeps the icon only if it repeats the
    /// emoji.
    /// </summary>
    public const string ScattaSubito = "📸 Scatta subito";
    public const string ScattaSubitoSub = "Senza attesa";
    public const string BestShotSub = "Una raffica, tieni le migliori";
    public const string EspoScatto = "Esposizione";
    public const string SdkModo = "Modo";
    public const string SdkTempo = "Tempo";
    public const string SdkDiaframma = "Diaframma";
    public const string SdkLuce = "Luce";
    public const string SdkBianco = "Bilanciamento del bianco";
    public const string SdkGrandezza = "Dimensione foto";
    /// <summary>
    /// These one-letter keys are shared with any other text whose key is the same letter, so a
    /// table entry for "L" changes every such text at once.
    /// </summary>
    public const string SizeL = "L";
    public const string SizeM = "M";
    public const string SizeS = "S";
    public const string SdkRuota = "Ruota";
    public const string SdkSpecchio = "Specchio";
    /// <summary>
    /// Each live effect name is its own key. Adding an effect adds a constant here plus one
    /// translation per language.
    /// </summary>
    public const string EffTitolo = "Effetto dal vivo";
    public const string EffNone = "Nessuno";
    public const string EffBW = "Bianco e nero";
    public const string EffSepia = "Seppia";
    public const string EffSoftBW = "B/N morbido";
    public const string EffHiContrast = "Alto contrasto";
    public const string EffFilmWarm = "Pellicola calda";
    public const string EffFilmCool = "Pellicola fredda";
    public const string RefreshCamere = "Cerca di nuovo le fotocamere";
    public const string ResetValore = "Valore iniziale";
    /// <summary>Il "{0}" e' il numero della memoria.</summary>
    public const string MemColore = "Applica la memoria {0}";
    /// <summary>Il "{0}" e' il numero della memoria.</summary>
    public const string MemColoreSalva = "Salva nella memoria {0}";
    /// <summary>
    /// Uses the ellipsis character, as do Stampando and ControlloLicenza; their table keys must use
    /// the same character.
    /// </summary>
    public const string RiapriCamera = "Riapro la fotocamera…";

    // ─── stampa ──────────────────────────────────────────────────
    public const string SezioneStampa = "Impostazioni di stampa";
    public const string StampantiConf = "Stampanti";
    public const string ScalaStampa = "Scala di stampa";
    public const string Primaria = "Principale";
    public const string Secondaria = "Secondaria";
    /// <summary>
    /// Each state is a whole sentence rather than one text with a placeholder, so every language
    /// phrases "on" and "off" in full.
    /// </summary>
    public const string InsetAttivo = "Originale nell'angolo: attivo";
    public const string InsetDisattivo = "Originale nell'angolo: spento";
    public const string Stampa = "Stampa";
    public const string StampaDoppia = "Stampa doppia";
    public const string Stampando = "Stampa in corso…";
    public const string FiltroTitolo = "Filtro";
    public const string MultiplaTitolo = "Stampa multipla";
    public const string AlternanzaTitolo = "Alterna le stampanti";
    /// <summary>
    /// A different key from MultiplaTitolo, so the copies prompt and the multiple-print title are
    /// translated separately even where the wording is close.
    /// </summary>
    public const string StampaMultiplaTitolo = "Quante copie?";

    // ─── licenza e sessione ──────────────────────────────────────
    public const string SessioneAttivaTitolo = "Sessione già attiva";
    public const string SessioneAttivaDesc = "Questa licenza è in uso su un altro computer.";
    public const string SessioneTransfer = "Sposta qui la sessione";
    public const string SessioneAcquista = "Acquista una seconda licenza";
    /// <summary>
    /// Although the value is "Esci", this is the cancel choice of the session dialog. It is a
    /// separate key from Annulla, so its word can differ.
    /// </summary>
    public const string SessioneAnnulla = "Esci";
    public const string SessioneSecondaLicenza = "Per usare due postazioni insieme serve una seconda licenza.";
    public const string SessioneAttivaGrande = "Sessione attiva altrove";
    public const string SessioneInUso = "La licenza è già in uso.";
    public const string RimandaCodice = "Rimanda il codice";
    public const string ApriShop = "Acquista crediti";
    public const string ControlloLicenza = "Controllo della licenza…";

    // ─── scelta del modo, risultato, galleria ────────────────────
    public const string AvviaAI = "Effetti AI";
    public const string AvviaTrad = "Foto classica";
    public const string AvviaSfondo = "Cambio sfondo";
    /// <summary>
    /// An alias of AvviaSfondo, so the start button and the background-change label always match.
    /// </summary>
    public const string CambioSfondo = AvviaSfondo;
    public const string Classico = "Classico";
    public const string SceltaAI = "Con l'AI";
    public const string CompletaStrip = "Completa la striscia";
    public const string NuovoScatto = "Nuovo scatto";
    public const string RifaiFoto = "Rifai la foto";
    /// <summary>
    /// The sparkle belongs to the key, just as in ScattaSubito and PackPreferiti.
    /// </summary>
    public const string MagiaIA = "✨ Magia AI";
    public const string QR = "QR";
    public const string QrInquadra = "Inquadra il codice con il telefono";
    public const string ApplicaAIGal = "Applica un effetto AI";
    /// <summary>Icona e parola divise da <see cref="SeparatoreGalleria"/>.</summary>
    public const string Galleria = "🖼 GALLERIA";
    public const string EliminaFoto = "Elimina foto";
    public const string GalleriaVaiOra = "Vai alla galleria";
    public const string TornaGalleria = "Torna alla galleria";
    public const string GalPrec = "Foto precedente";
    public const string GalSucc = "Foto successiva";

    // ─── pannello di gestione, PIN, standby ──────────────────────
    public const string Annulla = "Annulla";
    /// <summary>
    /// The shared cancel word. In multiple printing, PrefissoAnnulla is added outside the key, so
    /// translations stay the plain word.
    /// </summary>
    public const string Salva = "Salva";
    public const string Chiudi = "Chiudi";
    public const string PinOverlayTitolo = "Inserisci il PIN";
    /// <summary>
    /// The lock is part of this key and of KioskTitolo, so each translation has to repeat it.
    /// </summary>
    public const string PinSetupTitolo = "🔒 PIN di gestione";
    public const string PinSetupDesc = "Quattro cifre per aprire il pannello di gestione.";
    public const string PinAdminSetup = "Il PIN del pannello di gestione";
    /// <summary>Il "{0}" sono i secondi che mancano allo sblocco.</summary>
    public const string PinBloccato = "Troppi tentativi: riprova tra {0} secondi";
    public const string PinErrato = "PIN errato";
    public const string AdminTornaScatto = "Torna agli scatti";
    public const string AdminSetup = "Impostazioni";
    public const string AdminStandby = "Metti in standby";
    public const string AdminChiudi = "Chiudi il programma";
    public const string KioskTitolo = "🔒 Modalità kiosk";
    public const string IdleTocca = "Tocca lo schermo per iniziare";
    /// <summary>
    /// Shown instead of IdleTocca while the station is locked, so guests are not invited to touch a
    /// screen that will not start a session.
    /// </summary>
    public const string IdleBloccato = "Postazione chiusa";
    public const string BloccoTitolo = "Chiudi la postazione";
    public const string BloccoDesc = "Nessuno potrà scattare finché la postazione è chiusa.";
    public const string BloccoTra = "Per un tempo";
    /// <summary>
    /// BloccoTra sets a span of time and this sets a clock hour. The two are alternatives, which
    /// BloccoOppure separates.
    /// </summary>
    public const string BloccoAlle = "Fino alle";
    public const string BloccoNota = "Messaggio per gli ospiti";
    public const string BloccoSubito = "Chiudi subito";
    public const string BloccoSubitoSub = "Si riapre con il PIN";
    public const string BloccoOppure = "oppure";
    /// <summary>
    /// ListaVerificheVuota shows this key as the only row, with a "•" icon, an empty time and
    /// IsSuccess true, whenever the portal registry holds no checks.
    /// </summary>
    public const string NessunaVerifica = "Nessuna verifica recente";
    /// <summary>"{0}" sono le ore, "{1}" i minuti che mancano.</summary>
    public const string TraOreMinuti = "tra {0} h {1:00} min";

    // ─── dati pubblicitari e QR ──────────────────────────────────
    public const string DatiPubTitolo = "I tuoi dati sul QR";
    public const string DatiPubSub = "Gli ospiti vedono i tuoi contatti quando scaricano la foto.";
    public const string DatiPubSezContatti = "Contatti";
    /// <summary>
    /// The rule for empty fields appears only here. AdFraseDefault gives its own rule for the
    /// slogan field.
    /// </summary>
    public const string DatiPubSezContattiDesc = "Lascia vuoto quello che non vuoi mostrare.";
    public const string AdNome = "Nome dell'attività";
    public const string AdWhatsApp = "WhatsApp";
    public const string AdIg = "Instagram";
    public const string AdFb = "Facebook";
    public const string AdTk = "TikTok";
    public const string AdSitoWeb = "Sito web";
    public const string AdRecensioni = "Link alle recensioni";
    public const string AdFrase = "Frase pubblicitaria";
    /// <summary>
    /// An empty slogan does not hide the slogan: the default phrase appears in its place.
    /// </summary>
    public const string AdFraseDefault = "Vuota = frase predefinita";
    public const string AdGrazie = "Ringraziamento";
    /// <summary>
    /// The text names a request to follow before the download; what enforces it is not in these
    /// constants.
    /// </summary>
    public const string AdGate = "Chiedi di seguirti prima del download";
    public const string QrCta = "Frase sotto il QR";
    public const string QrWm = "Firma sulla foto";
    /// <summary>
    /// Resetting means forgetting the chosen file. After BtnResetLogoQr_Click deletes it,
    /// PercorsoLogoFirma returns null, so the signature also loses its logo.
    /// </summary>
    public const string ResetLogoQr = "Torna al logo predefinito";
    public const string EditMessaggio = "Modifica il messaggio";
    public const string EditMessaggioDesc = "Il messaggio che gli ospiti vedono in questo punto.";
    /// <summary>
    /// Names the TV projection setting, whose own texts TraduciProiezione rewrites when the
    /// language changes.
    /// </summary>
    public const string ProiezioneSetting = "Proiezione sulla TV";

    // ─── certificato ─────────────────────────────────────────────
    public const string Certificato = "Certificato";
    /// <summary>
    /// Certificato and CertificatoEffetto are separate keys, so the plain and AI-effect variants
    /// can be worded differently.
    /// </summary>
    public const string CertificatoEffetto = "Certificato con effetto AI";
    public const string CertificatoRigenera = "Rigenera il certificato";
    public const string CertTitolo = "Il certificato";
    public const string CertScegliPng = "Scegli un PNG";
    public const string CertGraficaHint = "Una grafica con un'area trasparente per la foto.";
    public const string CertCardAi = "Grafica dall'AI";
    public const string CertCardAiDesc = "L'AI disegna la grafica per la festa.";
    public const string CertCardPng = "La tua grafica";
    public const string CertCardFesta = "La festa";
    public const string CertCardSimpatia = "Un tocco di simpatia";
    public const string CertPartiDa = "Parti da";
    public const string CertFesta = "Che festa è?";
    public const string CertOspiti = "Chi sono gli ospiti?";
    public const string CertRidere = "Su cosa si ride?";
    public const string CertEsempi = "Esempi";
    public const string CertLingua = "Lingua dei testi";
    public const string CertTonoNota = "Il tono delle frasi scritte dall'AI.";
    public const string CertSelCampo = "Seleziona un campo per modificarlo";
    public const string CertFont = "Carattere";
    public const string CertCardTitolo = "Titolo";
    public const string CertCardTesto = "Testo";
    public const string CertCopiaStile = "Copia lo stile";
    /// <summary>
    /// Defined as Logo, so the certificate logo card follows the setup logo label and its
    /// translation.
    /// </summary>
    public const string CertCardLogo = Logo;
    public const string CertAltroLogo = "Un altro logo";
    public const string CertPeso = "Spessore";
    public const string CertDim = "Dimensione";
    /// <summary>
    /// The size control sets a starting point; this note tells the operator that long texts shrink
    /// anyway.
    /// </summary>
    public const string CertDimNota = "La dimensione si adatta alla lunghezza del testo.";
    public const string CertContorno = "Contorno";
    public const string CertAllinea = "Allineamento";
    public const string CertMaiuscolo = "Maiuscolo";
    public const string CertTitoloRiga = "Titolo su una riga";
    public const string CertIcona = "Icona";
    /// <summary>
    /// Changing style on one field restyles every field of its type. CertCopiaStile offers the
    /// explicit copy.
    /// </summary>
    public const string CertStileHint = "Lo stile vale per tutti i campi dello stesso tipo.";
    public const string CertModo = "Quando stamparlo";
    /// <summary>
    /// A privacy promise shown to the operator; the certificate code must keep the honoree's name
    /// local for this text to stay true.
    /// </summary>
    public const string CertPrivacy = "Il nome del festeggiato resta su questo computer.";
    public const string CertIndietro = "Indietro";
    public const string CertAvanti = "Avanti";
    public const string CertSalva = "Salva il certificato";
    public const string CertAnteprimaNota = "Anteprima con una foto di prova";
    public const string CertDescrizione = "Ogni foto riceve il suo certificato, con frasi scritte dall'AI.";
    /// <summary>
    /// An alternative to the AI-written phrases in CertDescrizione, offered as a separate choice
    /// with its own key.
    /// </summary>
    public const string CertScrivimelo = "Scrivimelo tu";
}
