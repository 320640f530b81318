/*
 * Sets up the window's shared static configuration and a group of result-page helpers. The static
 * constructor runs once, before any MainWindow instance or static member is used. It fills the
 * per-feature file paths, the option tables for certificates, effects and preset names, the credit
 * costs and status colours, and two pooled HTTP clients. At run time, AvviaAttesaAISuOriginale or
 * AvviaAttesaAISuFinale put the result page into a waiting state with the processing overlay and
 * simulated progress. MostraRisultatoFinale later takes that overlay down and rebuilds the result
 * controls. CreaBarraAnimata and a few small formatters support the UI.
 */
using apa;
using Microsoft.Web.WebView2.Core;
using Photobooth.Services;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace Photobooth
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs once per process. If any call here throws, including CaricaTraduzioni, the runtime
        /// raises a TypeInitializationException and every later use of MainWindow fails as well.
        /// The order only matters where one assignment reads a static set earlier.
        /// </summary>
        static MainWindow()
        {
            // Most persisted settings use this same pattern: a file name returned by a bgt call,
            // resolved through AppPaths.Combine so that all of them sit under one base folder.
            StimeModelloFile = Photobooth.Services.AppPaths.Combine(bgt.UQ());
            UltimaCartellaCorniciFile = Photobooth.Services.AppPaths.Combine(bgt.Uq());
            // Four entries. Any code that indexes this array positionally has to stay within 0 to
            // 3.
            PrecisionTouchValues = new[] { bgt.UR(), bgt.Ur(), bgt.US(), bgt.Us() };
            // An external driver gets five minutes before it is considered timed out.
            DRIVER_ESTERNO_TIMEOUT = TimeSpan.FromMinutes(5);
            _kioskBypassClassi = new[] { bgt.SV(), bgt.UT(), bgt.cd(), bgt.Ut(), bgt.UU(), bgt.Uu(), bgt.UV() };
            // Repeated driver activations within three seconds are treated as one double-click.
            ANTI_DOUBLECLICK_DRIVER = TimeSpan.FromSeconds(3);
            // This path is built from Certificato.Cartella rather than AppPaths, so it follows the
            // certificate folder and not the general settings folder.
            TitoliRecentiCertFile = Path.Combine(Certificato.Cartella, bgt.Uv());
            CertPresets = new[] { bgt.FQ(), bgt.fC(), bgt.fB(), bgt.EJ(), bgt.fb(), bgt.UW() };
            CertLingue = new[] { bgt.J(), bgt.Lk(), bgt.lJ(), bgt.lk(), bgt.lL(), bgt.lj(), bgt.lK() };
            CertToni = new[] { bgt.p(), bgt.Es(), bgt.Uw() };
            CertPesi = new[] { bgt.UX(), bgt.Ux(), bgt.UY() };
            CertColori = new[] { bgt.Ej(), bgt.Uy(), bgt.Jf(), bgt.UZ(), bgt.Uz(), bgt.RJ(), bgt.uA(), bgt.ua(), bgt.uB(), bgt.ub() };
            CertContorni = new[] { bgt.J(), bgt.ep(), bgt.Ej(), bgt.uC() };
            CertIcone = new[] { bgt.Ey(), bgt.uc(), bgt.uD(), bgt.ud(), bgt.uE() };
            CertColoriTitolo = new[] { bgt.Ej(), bgt.Uy(), bgt.Jf(), bgt.uA(), bgt.RJ(), bgt.uB() };
            // Uses indexer initializers, so a repeated key would silently overwrite the earlier
            // entry instead of throwing. The last two presets deliberately share the same icon
            // value.
            CertIconaPreset = new Dictionary<string, string>
            {
                [bgt.UW()] = bgt.uE(),
                [bgt.fB()] = bgt.ud(),
                [bgt.EJ()] = bgt.uc(),
                [bgt.fb()] = bgt.uD(),
                [bgt.fC()] = bgt.Ey(),
                [bgt.FQ()] = bgt.Ey()
            };
            EcOccasioni = new[] { bgt.fC(), bgt.fB(), bgt.EJ(), bgt.ue(), bgt.uF(), bgt.fb(), bgt.uf() };
            EcScritte = new[] { bgt.j(), bgt.gJ(), bgt.Hs(), bgt.HT() };
            FormeRitoccateFile = Photobooth.Services.AppPaths.Combine(bgt.uG());
            // ConvertFromUtf32 turns each code point into a string. Both values are below 0x10000,
            // so each result is a single UTF-16 char with no surrogate pair.
            GlifoSalva = char.ConvertFromUtf32(59214);
            GlifoCestino = char.ConvertFromUtf32(59213);
            UltimaFormaEcFile = Photobooth.Services.AppPaths.Combine(bgt.ug());
            LogoEditorFile = Photobooth.Services.AppPaths.Combine(bgt.uH());
            ArchiviaAvvisoFile = Photobooth.Services.AppPaths.Combine(bgt.uh());
            GuidaVistaFile = Photobooth.Services.AppPaths.Combine(bgt.uI());
            // Encoded once as UTF-8 bytes. Any change to the source string changes these bytes,
            // and with them every value derived from them.
            _dpapiEntropy = Encoding.UTF8.GetBytes(bgt.ui());
            SegnoAggiornamento = Photobooth.Services.AppPaths.Combine(bgt.uJ());
            // Lives in the system temp folder instead of under AppPaths, so it is outside the
            // application's own settings folder.
            RegistroSetup = Path.Combine(Path.GetTempPath(), bgt.uj());
            // Starts empty for the process lifetime. A HashSet ignores duplicate adds, so each
            // string is recorded at most once.
            _passiInviati = new HashSet<string>();
            _tr = CaricaTraduzioni();
            ProgrammaChiudeFile = Photobooth.Services.AppPaths.Combine(bgt.uK());
            FestaInCorsoFile = Photobooth.Services.AppPaths.Combine(bgt.uk());
            UltimaModalitaFile = Photobooth.Services.AppPaths.Combine(bgt.uL());
            ProiezioneAttivaFile = Photobooth.Services.AppPaths.Combine(bgt.ul());
            // Another indexer-initialized map. Several keys share a value, for example the entries
            // for ic and PL both map to the same CI value.
            ProPredefiniti = new Dictionary<string, string>
            {
                [bgt.oT()] = bgt.uM(),
                [bgt.ot()] = bgt.um(),
                [bgt.oS()] = bgt.uN(),
                [bgt.os()] = bgt.un(),
                [bgt.uO()] = bgt.Cw(),
                [bgt.oU()] = bgt.PO(),
                [bgt.ou()] = bgt.Pm(),
                [bgt.oX()] = bgt.uo(),
                [bgt.ox()] = bgt.uP(),
                [bgt.oY()] = bgt.Cw(),
                [bgt.ov()] = bgt.up(),
                [bgt.oW()] = bgt.Po(),
                [bgt.ic()] = bgt.CI(),
                [bgt.PL()] = bgt.CI(),
                [bgt.Pl()] = bgt.uQ(),
                [bgt.PM()] = bgt.uQ(),
                [bgt.oV()] = bgt.uq()
            };
            CorniciRecentiFile = Photobooth.Services.AppPaths.Combine(bgt.uR());
            LayoutDiFabbrica = new[] { bgt.Uk(), bgt.ur(), bgt.uS(), bgt.us() };
            SchedeSceltaCornice = new[] { bgt.pw(), bgt.pX(), bgt.pW(), bgt.px() };
            // Fixed RGB status colours shared by all windows. Color is a struct, so each reader
            // gets its own copy.
            ProntoVerde = Color.FromRgb(0x3F, 0xD0, 0x8F);
            ProntoGiallo = Color.FromRgb(0xFF, 0x8A, 0x8A);
            ProntoRosso = Color.FromRgb(0xFF, 0x6B, 0x6B);
            ProntoGrigio = Color.FromRgb(0x6e, 0x68, 0x7a);
            LastRotazioneFile = Photobooth.Services.AppPaths.Combine(bgt.uT());
            LastCorniceLiveFile = Photobooth.Services.AppPaths.Combine(bgt.ut());
            RigheTesto = new[] { bgt.uU(), bgt.uu(), bgt.uV(), bgt.uv() };
            RigheNumeri = new[] { bgt.uW(), bgt.uw(), bgt.uX() };
            TeleChiaveFile = Photobooth.Services.AppPaths.Combine(bgt.ux());
            // Seven pairs of values, kept as tuples so each pair is read together by position.
            TeleEffetti = new[]
            {
                (bgt.uY(), bgt.nE()), (bgt.uy(), bgt.ne()), (bgt.uZ(), bgt.nF()),
                (bgt.uz(), bgt.nf()), (bgt.VA(), bgt.nG()), (bgt.Va(), bgt.ng()), (bgt.VB(), bgt.nH())
            };
            // Thirty-two pairs, laid out five per row with two on the last row. Adding an entry
            // means adding one more tuple here.
            TeleNomiDelTotem = new[]
            {
                (bgt.rl(), bgt.NY()), (bgt.Vb(), bgt.DT()), (bgt.VC(), bgt.DP()), (bgt.Vc(), bgt.Dp()), (bgt.VD(), bgt.DQ()),
                (bgt.Vd(), bgt.Dq()), (bgt.VE(), bgt.nd()), (bgt.Ve(), bgt.Du()), (bgt.VF(), bgt.mr()), (bgt.Vf(), bgt.mt()),
                (bgt.VG(), bgt.mU()), (bgt.Vg(), bgt.mu()), (bgt.VH(), bgt.mS()), (bgt.Vh(), bgt.ms()), (bgt.VI(), bgt.OB()),
                (bgt.Vi(), bgt.Cb()), (bgt.VJ(), bgt.OA()), (bgt.Vj(), bgt.Oa()), (bgt.VK(), bgt.Cf()), (bgt.Vk(), bgt.CE()),
                (bgt.VL(), bgt.Ce()), (bgt.Vl(), bgt.Cd()), (bgt.VM(), bgt.CG()), (bgt.Vm(), bgt.nY()), (bgt.VN(), bgt.nx()),
                (bgt.Vn(), bgt.nX()), (bgt.VO(), bgt.nw()), (bgt.Vo(), bgt.Cl()), (bgt.VP(), bgt.CM()), (bgt.Vp(), bgt.Cm()),
                (bgt.VQ(), bgt.Cn()), (bgt.Vq(), bgt.CN())
            };
            // A thirty-second lockout period for the PIN.
            PIN_BLOCCO = TimeSpan.FromSeconds(30);
            OnboardingAdminFile = Photobooth.Services.AppPaths.Combine(bgt.VR());
            ProfiloDaInviareFile = Photobooth.Services.AppPaths.Combine(bgt.Vr());
            LastCameraFile = Photobooth.Services.AppPaths.Combine(bgt.VS());
            LastEventNameFile = Photobooth.Services.AppPaths.Combine(bgt.Vs());
            LastAiModelFile = Photobooth.Services.AppPaths.Combine(bgt.VT());
            LastFrameFile = Photobooth.Services.AppPaths.Combine(bgt.Vt());
            LastSfondoFile = Photobooth.Services.AppPaths.Combine(bgt.UC());
            StandbyBloccatoFile = Photobooth.Services.AppPaths.Combine(bgt.VU());
            LastLogoFile = Photobooth.Services.AppPaths.Combine(bgt.Vu());
            LastLogoStandbyFile = Photobooth.Services.AppPaths.Combine(bgt.VV());
            LastPrimariaFile = Photobooth.Services.AppPaths.Combine(bgt.Vv());
            LastSecondariaFile = Photobooth.Services.AppPaths.Combine(bgt.VW());
            LastScalaStampaFile = Photobooth.Services.AppPaths.Combine(bgt.Vw());
            PrintCountFile = Photobooth.Services.AppPaths.Combine(bgt.VX());
            AiEventoCountFile = Photobooth.Services.AppPaths.Combine(bgt.Vx());
            SfondoEventoFile = Photobooth.Services.AppPaths.Combine(bgt.VY());
            BestShotEventoFile = Photobooth.Services.AppPaths.Combine(bgt.Vy());
            FotoEventoFile = Photobooth.Services.AppPaths.Combine(bgt.VZ());
            VideoEventoFile = Photobooth.Services.AppPaths.Combine(bgt.Vz());
            VideoAiEventoFile = Photobooth.Services.AppPaths.Combine(bgt.vA());
            CreditiSpesiEventoFile = Photobooth.Services.AppPaths.Combine(bgt.va());
            EffettiEventoFile = Photobooth.Services.AppPaths.Combine(bgt.vB());
            EventiStoriaFile = Photobooth.Services.AppPaths.Combine(bgt.vb());
            EventoMetaFile = Photobooth.Services.AppPaths.Combine(bgt.vC());
            LastRisoluzioneFile = Photobooth.Services.AppPaths.Combine(bgt.vc());
            LastLangFile = Photobooth.Services.AppPaths.Combine(bgt.vD());
            QrDatabaseFile = Photobooth.Services.AppPaths.Combine(bgt.vd());
            ChiaveLicenzaFile = Photobooth.Services.AppPaths.Combine(bgt.vE());
            ChiaveLicenzaPrevFile = Photobooth.Services.AppPaths.Combine(bgt.ve());
            MachineIdFile = Photobooth.Services.AppPaths.Combine(bgt.vF());
            LicenseCacheFile = Photobooth.Services.AppPaths.Combine(bgt.vf());
            CreditoPendenteFile = Photobooth.Services.AppPaths.Combine(bgt.vG());
            PendingKeyFile = Photobooth.Services.AppPaths.Combine(bgt.vg());
            PinFile = Photobooth.Services.AppPaths.Combine(bgt.vH());
            AdNomeFile = Photobooth.Services.AppPaths.Combine(bgt.vh());
            AdWhatsAppFile = Photobooth.Services.AppPaths.Combine(bgt.vI());
            AdIgFile = Photobooth.Services.AppPaths.Combine(bgt.vi());
            AdFacebookFile = Photobooth.Services.AppPaths.Combine(bgt.vJ());
            AdTikTokFile = Photobooth.Services.AppPaths.Combine(bgt.vj());
            AdFraseFile = Photobooth.Services.AppPaths.Combine(bgt.vK());
            AdGateFile = Photobooth.Services.AppPaths.Combine(bgt.vk());
            AdGrazieFile = Photobooth.Services.AppPaths.Combine(bgt.vL());
            AdSitoFile = Photobooth.Services.AppPaths.Combine(bgt.vl());
            AdRecensioniFile = Photobooth.Services.AppPaths.Combine(bgt.vM());
            AdLogoUrlFile = Photobooth.Services.AppPaths.Combine(bgt.vm());
            AdQrShareFile = Photobooth.Services.AppPaths.Combine(bgt.vN());
            AdQrCtaFile = Photobooth.Services.AppPaths.Combine(bgt.vn());
            AdQrWmFile = Photobooth.Services.AppPaths.Combine(bgt.vO());
            AdQrCopyTagFile = Photobooth.Services.AppPaths.Combine(bgt.vo());
            AdCtaFraseFile = Photobooth.Services.AppPaths.Combine(bgt.vP());
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? bgt.vp();
            TastoScattoFile = Photobooth.Services.AppPaths.Combine(bgt.vQ());
            // Fixed credit prices: AI effect 3, background 1, card 2, pro 5. The video cost is
            // copied from CorniciRecentiMax, so it changes whenever that value changes.
            CreditiCostoEffettoAi = 3;
            CreditiCostoSfondo = 1;
            CreditiCostoScheda = 2;
            CreditiCostoPro = 5;
            CreditiCostoVideo = CorniciRecentiMax;
            ProModeVisibileFile = Photobooth.Services.AppPaths.Combine(bgt.vq());
            TrialFile = Photobooth.Services.AppPaths.Combine(bgt.vR());
            // Pooled connections are recycled after two minutes and closed after sixty idle
            // seconds, which lets long-running sessions pick up DNS changes. At most eight
            // connections are opened per server.
            var cfgUpload = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
                MaxConnectionsPerServer = 8
            };
            // The upload client allows sixty seconds per request, double the general client's
            // thirty, to leave time for larger transfers.
            _uploadHttp = new HttpClient(cfgUpload) { Timeout = TimeSpan.FromSeconds(60) };
            // Tries the process path first, then the assembly location, then the bgt value. If
            // GetDirectoryName still yields null, the AppDomain base directory is used.
            AppDir = Path.GetDirectoryName(Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location ?? bgt.J()) ?? AppDomain.CurrentDomain.BaseDirectory;
            var cfg = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
                MaxConnectionsPerServer = 8
            };
            // Built on its own handler, so general requests and uploads each have their own pool
            // of up to eight connections per server and cannot starve each other.
            _http = new HttpClient(cfg) { Timeout = TimeSpan.FromSeconds(30) };
            IdleTimeoutFile = Photobooth.Services.AppPaths.Combine(bgt.vr());
        }

        #region Proprietà semplificate
        /// <summary>
        /// Reads the frame counter from whichever camera backend is active, chosen by
        /// _useWinRtCamera.
        /// </summary>
        long FrameTotaliCamera() => _useWinRtCamera ? _camWinRt.FrameTotali : _cam.FrameTotali;
        #endregion
        #region Helper UI

        /// <summary>
        /// Resets the percent text, phase text and both fill bars before the overlay is shown, so
        /// no stale progress flashes. ForzaFineProgressoAIUIThread closes any earlier simulation
        /// before AvviaSimulazioneProgressoAI starts a new one.
        /// </summary>
        void AvviaAttesaAISuOriginale()
        {
            if (TxtAiPercent != null) TxtAiPercent.Text = bgt.J();
            if (TxtAiFase != null) TxtAiFase.Text = bgt.J();
            if (AiProgressFill != null) AiProgressFill.Width = 0;
            if (AiProgressFillSharp != null) AiProgressFillSharp.Width = 0;
            ForzaFineProgressoAIUIThread();
            OverlyAiProcessing.Visibility = Visibility.Visible;
            AvviaTimerAutoCampanaLive();
            AvviaSimulazioneProgressoAI(2, bgt.J(), TestoFaseCasuale(bgt.vS()));

            if (BtnCertificatoRigenera != null) BtnCertificatoRigenera.Visibility = Visibility.Collapsed;
            AggiornaTitoliRisultato();
            // The original photo is loaded only when the result page is not already visible, so
            // the overlay has the shot behind it. The File.Exists check keeps CaricaSafe away from
            // missing paths.
            if (PageRisultato.Visibility != Visibility.Visible)
            {
                if (File.Exists(_session.PathOriginale))
                    ImgFinale.Source = BitmapHelper.CaricaSafe(_session.PathOriginale);
                MostraPagina(PageRisultato);
            }
            AggiornaVisibilitaModalitaEStampa();
            // Clearing _pathFinaleBase also decides what MostraRisultatoFinale does later: the
            // inset button stays collapsed and AttivaInserto is skipped.
            _pathFinaleBase = null;
            _insetEnabled = false;
            InsetBorder.Visibility = Visibility.Collapsed;
            InsetImage.Source = null;
            BtnInsetOriginale.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reverses the visible parts of the waiting state and stops the simulated progress. It
        /// does not touch _aiInCorso.
        /// </summary>
        void NascondiElaborazioneAI()
        {
            OverlyAiProcessing.Visibility = Visibility.Collapsed;
            if (BtnAnnullaAI != null) BtnAnnullaAI.Visibility = Visibility.Collapsed;
            FermaSimulazioneAI();
        }

        void MostraBtnAnnullaAI()
        {
            // Shows the cancel button only while the processing overlay is up. A call made before
            // the overlay appears, or a repeated call, changes nothing.
            if (BtnAnnullaAI != null
                && BtnAnnullaAI.Visibility != Visibility.Visible
                && OverlyAiProcessing.Visibility == Visibility.Visible)
                BtnAnnullaAI.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// An assignment expression yields the assigned value, so this hides the QR container and
        /// always returns Visibility.Collapsed.
        /// </summary>
        Visibility NascondiQr() => QrContainer.Visibility = Visibility.Collapsed;

        void MostraConRitentivo() => MostraPaginaConRitentivo(true);

        /// <summary>
        /// Same waiting state as AvviaAttesaAISuOriginale, but it shows the current final image and
        /// refreshes the result timer. Unlike that method, it leaves the inset state as it is.
        /// </summary>
        void AvviaAttesaAISuFinale()
        {
            AggiornaTitoliRisultato();
            if (PageRisultato.Visibility != Visibility.Visible)
            {
                if (File.Exists(_session.PathFinale))
                    ImgFinale.Source = BitmapHelper.CaricaSafe(_session.PathFinale);
                MostraPagina(PageRisultato);
            }
            AggiornaVisibilitaModalitaEStampa();
            AggiornaTimerRisultato();
            if (AiProgressFill != null) AiProgressFill.Width = 0;
            if (AiProgressFillSharp != null) AiProgressFillSharp.Width = 0;
            ForzaFineProgressoAIUIThread();
            OverlyAiProcessing.Visibility = Visibility.Visible;
            AvviaTimerAutoCampanaLive();
            AvviaSimulazioneProgressoAI(2, bgt.vs(), TestoFaseCasuale(bgt.vT()));
        }

        /// <summary>
        /// Leaves the waiting state and presents the finished image. It stops the simulation,
        /// clears _aiInCorso, and marks capture as finished at the very end.
        /// </summary>
        void MostraRisultatoFinale()
        {
            RightPanel.Visibility = Visibility.Visible;
            AggiornaPannelloDestro();
            AggiornaVisibilitaNuovoScatto();
            BtnGalleria.Visibility = AppConfig.MostraTastoGalleria ? Visibility.Visible : Visibility.Collapsed;
            AggiornaVisibilitaStampa();
            BtnApplicaAI.Visibility = Visibility.Collapsed;
            BtnApplicaAIGalleria.Visibility = Visibility.Collapsed;
            if (BtnCertificatoRigenera != null) BtnCertificatoRigenera.Visibility = Visibility.Collapsed;
            BtnNuovoScatto.Visibility = Visibility.Visible;
            LockNuovoScatto();
            // The magic button appears only if all five checks pass: AI is not disabled for the
            // session, this is not a strip, the photo is not a video-AI one, the mode is AI, and
            // no local model is in memory.
            BtnMagiaIA.Visibility = (!_aiDisabilitatoSessione && !_session.IsStripMode && !VideoAiPerFotoCorrente && _session.ModoAttuale == Photobooth.Services.SessionState.Modalita.AI && !FluxLocaleInMemoria())
                ? Visibility.Visible : Visibility.Collapsed;
            AggiornaCostoCreditiAI();
            OverlayRedo.Visibility = Visibility.Collapsed;
            BtnRedoLarge.Visibility = Visibility.Collapsed;
            TxtPreviewInfo.Visibility = Visibility.Collapsed;
            AggiornaProgressoPreview(0, bgt.J());
            OverlyAiProcessing.Visibility = Visibility.Collapsed;
            OverlayCoperturaScatto.Visibility = Visibility.Collapsed;
            FermaSimulazioneAI();
            _aiInCorso = false;
            MostraPaginaConRitentivo(false);
            if (File.Exists(_session.PathFinale))
                ImgFinale.Source = BitmapHelper.CaricaSafe(_session.PathFinale);
            // The inset toggle exists only when a base image path is known. If the user had the
            // inset on before, it is switched back on through AttivaInserto.
            BtnInsetOriginale.Visibility = _pathFinaleBase != null
                ? Visibility.Visible : Visibility.Collapsed;
            if (_pathFinaleBase != null && _insetSavedEnabled)
            {
                _insetEnabled = true;
                AttivaInserto();
            }
            AvviaAutoCloseTimerSeNecessario();
            // The before/after comparison is offered only for apply-later sessions with a gallery
            // source and an existing final file, and only when the gallery page is not in front.
            if (_session.IsApplicaDopo && _pathGalleriaSorgente != null
                && File.Exists(_session.PathFinale)
                && PageGalleria.Visibility != Visibility.Visible)
                MostraConfrontoApplicaDopo(_session.PathFinale, _pathGalleriaSorgente);
            // The source path and the apply-later flag are reset every time, even when no
            // comparison was shown, so the next result cannot show a stale comparison.
            _pathGalleriaSorgente = null;
            _session.IsApplicaDopo = false;
            MostraPagina(PageRisultato);
            _session.IsCapturing = false;
        }

        // ── Componenti UI ───────────────────────────────────────

        internal static Rectangle CreaBarraAnimata(VerticalAlignment allineamento)
        {
            // Each tile is GalSpazio wide and 7 high, with an 8x7 white notch rounded at 1.5 on
            // its left and the transparent rectangle spanning the rest of the width.
            var tacca = new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 8, 7), 1.5, 1.5));
            var vuoto = new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, GalSpazio, 7)));
            var gruppo = new DrawingGroup();
            gruppo.Children.Add(vuoto);
            gruppo.Children.Add(tacca);
            var scorrimento = new TranslateTransform();
            // Every 0.6 seconds the pattern shifts by exactly one tile width. With GalSpazio at
            // 20, the notch moves 20 pixels and lands where the next notch was, so the repeat
            // looks seamless.
            scorrimento.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(0, GalSpazio, TimeSpan.FromSeconds(0.6)) { RepeatBehavior = RepeatBehavior.Forever });
            var pennello = new DrawingBrush(gruppo);
            // Absolute viewport and viewbox keep the tile at its real pixel size, whatever the
            // width of the rectangle.
            pennello.TileMode = TileMode.Tile;
            pennello.Stretch = Stretch.None;
            pennello.Viewport = new Rect(0, 0, GalSpazio, 7);
            pennello.ViewportUnits = BrushMappingMode.Absolute;
            pennello.Viewbox = new Rect(0, 0, GalSpazio, 7);
            pennello.ViewboxUnits = BrushMappingMode.Absolute;
            pennello.Transform = scorrimento;
            pennello.Opacity = 0.85;

            // The bar is decorative only. With hit testing off, clicks reach the controls
            // underneath it.
            return new Rectangle
            {
                Height = 7,
                Fill = pennello,
                VerticalAlignment = allineamento,
                Margin = new Thickness(6, 4, 6, 4),
                IsHitTestVisible = false
            };
        }
        /// <summary>
        /// Puts the bgt separator between each pair of characters, so a three-character text gets
        /// two separators. An empty text returns empty, and a null text throws.
        /// </summary>
        internal static string SpaziaCaratteri(string testo) => string.Join(bgt.bX(), testo.ToCharArray());
        (int m, double s) DistanzaDaCentro(int indice) => (indice, Math.Sqrt(Math.Pow(indice % _attCo / (double)_attCo - 0.5, 2) + Math.Pow((indice / _attCo / (double)_attRi - 0.42) * 0.8, 2)) + _attRnd.NextDouble() * 0.06);
        /// <summary>
        /// Timer or event handler. It updates the reopening time only while _bloccoRiapre holds a
        /// value; when it is null, the text is left unchanged.
        /// </summary>
        void AggiornaOrarioRiapertura(object sender, EventArgs args)
        {
            if (_bloccoRiapre is DateTime riapre)
                TxtIdleRiapre.Text = TestoOrario(riapre);
        }
        #endregion

        /// <summary>
        /// Formats the width, the bgt separator and the height in that order, for example 1920,
        /// separator, 1080.
        /// </summary>
        internal static string DescriviFormato(Photobooth.Services.FormatoCamera formato) => $"{formato.Larghezza}{bgt.aW()}{formato.Altezza}";
    }
}
