/*
 * Exercises Certificato: saving and reloading its JSON, laying out fields on the sheet, keeping
 * them within bounds, sharing row style, label fallbacks, and producing the print graphic and
 * resized base images. Nuovo builds one field per id in IdCampi, so index 0 is the title and the
 * last is the level. Tests that write under Certificato.Cartella run inside ConFileDaParte. It
 * restores the earlier file bytes, or deletes the file if there was none, even when an assertion
 * fails.
 */
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth.Tests;

// Salvataggio e grafica per la stampa scrivono nella cartella dati del certificato: ciò che c'era
// prima si rimette a posto alla fine.
public class CertificatoTests
{
    private static readonly string Dati = Path.Combine(Certificato.Cartella, "certificato.json");

    private static Certificato Nuovo()
    {
        var c = new Certificato();
        foreach (var id in Certificato.IdCampi) c.Campi.Add(new CampoCertificato { Id = id });
        return c;
    }

    private static void Casella(CampoCertificato c, double x, double y, double w, double h)
    {
        Assert.Equal(x, c.X, 6); Assert.Equal(y, c.Y, 6);
        Assert.Equal(w, c.W, 6); Assert.Equal(h, c.H, 6);
    }

    private static void ConFileDaParte(string percorso, Action prova)
    {
        byte[]? prima = File.Exists(percorso) ? File.ReadAllBytes(percorso) : null;
        try { prova(); }
        finally
        {
            if (prima != null) File.WriteAllBytes(percorso, prima);
            else File.Delete(percorso);
        }
    }

    [Fact]
    public void UnCertificatoSalvatoSiRicaricaUgualeEUnFileGuastoNonSiCarica()
    {
        ConFileDaParte(Dati, () =>
        {
            File.Delete(Dati);
            Assert.Null(Certificato.Carica());

            var c = Nuovo();
            c.Attivo = true; c.OgniScatto = true; c.AdattaAlleFrasi = false;
            c.Nome = "Festa di Anna"; c.Esempi = "Anna, Marco"; c.Logo = false;
            c.AreaScritte = [930, 110, 800, 650]; c.LogoPos = [10, 20, 200];
            c.CorniceApplicata = "cornice.png";
            c.Campi[1].Attivo = false; c.Campi[1].Etichetta = "Motto"; c.Campi[1].DimEtichetta = 24;
            c.Campi[4].Icona = Shell.RegCommon.IconaDue();
            c.Salva();

            var json = File.ReadAllText(Dati);
            // The saved JSON must not mention Pronto or CampiAttivi. CampiAttivi is still read
            // back below as the active fields: four of five, since Campi[1] was switched off.
            Assert.DoesNotContain("Pronto", json);
            Assert.DoesNotContain("CampiAttivi", json);
            var letto = Certificato.Carica()!;
            Assert.True(letto.Attivo && letto.OgniScatto && !letto.AdattaAlleFrasi);
            Assert.Equal("Festa di Anna", letto.Nome);
            Assert.False(letto.Logo);
            Assert.Equal(c.AreaScritte, letto.AreaScritte);
            Assert.Equal(c.LogoPos, letto.LogoPos);
            Assert.Equal("cornice.png", letto.CorniceApplicata);
            Assert.Equal(Certificato.IdCampi, letto.Campi.Select(x => x.Id));
            Assert.Equal(4, letto.CampiAttivi.Count());
            Assert.Equal("Motto", letto.Campi[1].Etichetta);
            Assert.Equal(24d, letto.Campi[1].DimEtichetta);
            Assert.Null(letto.Campi[0].DimEtichetta);
            Assert.Equal(Shell.RegCommon.IconaDue(), letto.Campi[4].Icona);

            File.WriteAllText(Dati, "{ non è json");
            Assert.Null(Certificato.Carica());
        });
    }

    [Fact]
    public void ImpaginaMetteICampiAttiviUnoSottoLAltroSuTuttaLaLarghezza()
    {
        var c = Nuovo();
        var spento = c.Campi[2];
        spento.Attivo = false; spento.X = 5; spento.Y = 6; spento.W = 7; spento.H = 8;
        // Il livello sta più in alto di una domanda: l'ordine è quello dall'alto.
        c.Campi[4].Y = 1; c.Campi[3].Y = 2;

        // Quote: titolo 1,6 + domande 1 + 1 + livello 0,8, con tre spazi da 0,25: 5,15 righe in 515.
        c.Impagina(100, 50, 900, 565);

        // The arguments read as left, top, right and bottom, giving a box 800 wide and 515 high,
        // so one unit of quota is 100. The rows are title 50 to 210, a gap of 25, the first
        // question 235 to 335, then the level 360 to 440, then the second question 465 to 565,
        // filling the height exactly.
        var titolo = c.Campi[0];
        Casella(titolo, 100, 50, 800, 160);
        Assert.Equal(84, titolo.Dim);                      // (160 - 8) / 1,8
        Casella(c.Campi[1], 100, 50 + 160 + 25, 800, 100);
        Casella(c.Campi[4], 100, 360, 800, 80);
        Casella(c.Campi[3], 100, 465, 800, 100);
        Casella(spento, 5, 6, 7, 8);

        // Un riquadro vuoto lascia tutto com'è.
        c.Impagina(900, 50, 100, 565);
        // Here right (100) lies left of left (900), so the width is negative and the title keeps Y
        // 50.
        Assert.Equal(50, titolo.Y);
    }

    [Fact]
    public void DisponiCampiUsaLAreaDelleScritteOppureIlFoglioADestra()
    {
        // Without AreaScritte, on an 1800×1200 sheet at scale 1 every field spans x 936 to 1746,
        // and the column runs from y 108 to 768.
        var c = Nuovo();
        c.DisponiCampi(1800, 1200, 1);
        Assert.All(c.Campi, x => { Assert.Equal(936, x.X, 6); Assert.Equal(1746, x.X + x.W, 6); });
        Assert.Equal(108, c.Campi[0].Y, 6);
        Assert.Equal(768, c.Campi[^1].Y + c.Campi[^1].H, 6);

        // AreaScritte is x, y, width and height, multiplied by the scale. With 0.5, x 100..500
        // becomes 50..250 and the bottom at 400 becomes 200.
        c.AreaScritte = [100, 100, 400, 300];
        c.DisponiCampi(1800, 1200, 0.5);
        Assert.All(c.Campi, x => { Assert.Equal(50, x.X, 6); Assert.Equal(250, x.X + x.W, 6); });
        Assert.Equal(200, c.Campi[^1].Y + c.Campi[^1].H, 6);
    }

    [Fact]
    public void ICampiRestanoDentroIlRiquadroESopraIlBasso()
    {
        var c = new Certificato();
        CampoCertificato largo = new() { X = 0, Y = 0, W = 900, H = 100 }, fuori = new() { X = 700, Y = 500, W = 200, H = 300 };
        c.Campi.AddRange([largo, fuori]);

        // StaiDentro takes left, top and right. largo moves from x 0 to 100 and is cut from 900 to
        // 700 wide so that it ends at 800. fuori, being 200 wide, is shifted from 700 to 600
        // instead of being cut.
        c.StaiDentro(100, 50, 800);
        Casella(largo, 100, 50, 700, 100);
        Casella(fuori, 600, 500, 200, 300);

        // StaiSopra raises a field until its bottom meets the limit (800 to 700 gives Y 400). A
        // field taller than the limit goes to Y 0 with its height cut to the limit. The top of 50
        // set earlier is not kept, so largo ends at Y 20.
        c.StaiSopra(700);
        Casella(fuori, 600, 400, 200, 300);
        c.StaiSopra(120);
        Casella(largo, 100, 20, 700, 100);
        Casella(fuori, 600, 0, 200, 120);
    }

    [Fact]
    public void UniformaRigheDaATutteLeRigheLoStileELaCasellaDellaPrimaDomanda()
    {
        var c = Nuovo();
        var (titolo, prima, seconda, livello) = (c.Campi[0], c.Campi[1], c.Campi[3], c.Campi[4]);
        c.Campi[2].Attivo = false;
        titolo.Colore = "#111111"; titolo.X = 0; titolo.Y = 0; titolo.W = 50; titolo.H = 50;
        prima.Colore = "#FF0000"; prima.Font = "Cabin"; prima.Dim = 44; prima.PosizioneEtichetta = "Sopra";
        prima.X = 100; prima.Y = 100; prima.W = 300; prima.H = 40;
        seconda.X = 120; seconda.Y = 200; seconda.W = 500; seconda.H = 30;
        livello.X = 110; livello.Y = 300; livello.W = 100; livello.H = 100;

        // The first active question passes its colour and label position to the other active
        // non-title rows, but its font and size only to questions, so the level keeps PT Sans. The
        // title and the disabled field are left as they are. The rows then share one x span and
        // equal heights.
        c.UniformaRighe();

        Assert.All(new[] { seconda, livello }, x => Assert.Equal(("#FF0000", "Sopra"), (x.Colore, x.PosizioneEtichetta)));
        Assert.Equal(("Cabin", 44.0), (seconda.Font, seconda.Dim));
        Assert.Equal("PT Sans", livello.Font);
        Assert.Equal("#111111", titolo.Colore);
        Casella(titolo, 0, 0, 50, 50);
        Assert.Equal("PT Sans", c.Campi[2].Font);
        // Insieme occupano da 100 a 400, fra 100 e 620: tre caselle da 100.
        Casella(prima, 100, 100, 520, 100);
        Casella(seconda, 100, 200, 520, 100);
        Casella(livello, 100, 300, 520, 100);
    }

    [Fact]
    public void LEtichettaSenzaSceltaSegueIlCampoEPrendeCarattereEColoreDelTesto()
    {
        var c = Nuovo();
        var (titolo, domanda) = (c.Campi[0], c.Campi[1]);
        Assert.True(titolo.IsTitolo && c.Campi[^1].IsLivello && !domanda.IsTitolo && !domanda.IsLivello);
        // With no PosizioneEtichetta chosen, Etichettatura is the above position for the title and
        // the inline one for questions; an explicit value such as Nascosta wins.
        Assert.Equal(Shell.RegCommon.EtichettaSopra(), titolo.Etichettatura);
        Assert.Equal(Shell.RegCommon.EtichettaInLinea(), domanda.Etichettatura);
        domanda.PosizioneEtichetta = "Nascosta";
        Assert.Equal("Nascosta", domanda.Etichettatura);

        domanda.Colore = "#123456"; domanda.Font = "Nunito";
        // ColoreTitolo and FontTitolo fall back to the field's own Colore and Font while the label
        // values are unset, and an empty colour counts as unset.
        Assert.Equal(("#123456", "Nunito"), (domanda.ColoreTitolo, domanda.FontTitolo));
        domanda.ColoreEtichetta = "";
        Assert.Equal("#123456", domanda.ColoreTitolo);
        domanda.ColoreEtichetta = "#ABCDEF"; domanda.FontEtichetta = "Dharma";
        Assert.Equal(("#ABCDEF", "Dharma"), (domanda.ColoreTitolo, domanda.FontTitolo));
    }

    [Fact]
    public void LoStileDallaGraficaColoraIlTitoloELeEtichetteSoloConUnColoreDelNome()
    {
        var c = Nuovo();
        // Without ColoreNome no label colour is set. With it, the title text takes that colour,
        // while every other field gets white text and labels in that colour.
        c.StileDaGrafica();
        Assert.All(c.Campi, x => Assert.Null(x.ColoreEtichetta));

        c.ColoreNome = "#3A2B1C";
        c.StileDaGrafica();
        Assert.Equal("#3A2B1C", c.Campi[0].Colore);
        Assert.Null(c.Campi[0].ColoreEtichetta);
        Assert.All(c.Campi.Skip(1), x => Assert.Equal(("#FFFFFF", "#3A2B1C"), (x.Colore, x.ColoreEtichetta)));
    }

    [Fact]
    public void IlRaccontoUnisceLePartiScritte()
    {
        var c = new Certificato { Festa = " Compleanno di Anna ", Ospiti = " ", Ridere = "le torte" };
        Assert.Equal("Compleanno di Anna\nle torte", c.Racconto);
    }

    [Fact]
    public void LaGraficaPerLaStampantePrendeLaMisuraRealeETieneLaTrasparenza()
    {
        var uscita = Path.Combine(Certificato.Cartella, "grafica_stampa.png");
        ConFileDaParte(uscita, () =>
        {
            using var grafica = new Mat(120, 180, MatType.CV_8UC4, new Scalar(10, 20, 30, 255));
            Cv2.Rectangle(grafica, new OpenCvSharp.Rect(10, 10, 60, 100), new Scalar(0, 0, 0, 0), -1);
            Cv2.ImEncode(".png", grafica, out var png);

            // A width of 1800.4 gives an image 1800 wide, ten times the 180-pixel source. The
            // clear block then covers x 100..700 and y 100..1100, so row 600 is transparent at
            // column 400 and opaque at column 1500.
            var percorso = Certificato.FiltroReale(png, 1800.4, 1200);

            Assert.Equal(uscita, percorso);
            using var letta = Cv2.ImRead(percorso!, ImreadModes.Unchanged);
            Assert.Equal((1800, 1200, 4), (letta.Width, letta.Height, letta.Channels()));
            Assert.Equal(0, letta.At<Vec4b>(600, 400)[3]);
            Assert.Equal(255, letta.At<Vec4b>(600, 1500)[3]);

            // Bytes that do not decode as an image, or a width of 0, give null.
            Assert.Null(Certificato.FiltroReale([1, 2, 3], 1800, 1200));
            Assert.Null(Certificato.FiltroReale(png, 0, 1200));
        });
    }

    [Fact]
    public void LaBaseDellaGraficaSiSalvaConUnaCopiaPerOgniLarghezza()
    {
        var cartella = Directory.CreateTempSubdirectory("cert-").FullName;
        try
        {
            Assert.Null(Certificato.SalvaGraficaBase(cartella, Path.Combine(cartella, "manca.jpg"), [320]));

            var foto = Path.Combine(cartella, "foto.jpg");
            using (var img = new Mat(900, 1600, MatType.CV_8UC3, new Scalar(40, 90, 140))) Cv2.ImWrite(foto, img);

            // Width 0 in the list is skipped. Every other width gets certificato_base_{width}.jpg
            // with the base image's aspect ratio, and the return value is the path of
            // certificato_base.jpg.
            var base0 = Certificato.SalvaGraficaBase(cartella, foto, [320, 0, 640]);

            Assert.Equal(Path.Combine(cartella, "certificato_base.jpg"), base0);
            using var grande = Cv2.ImRead(base0!);
            foreach (var l in new[] { 320, 640 })
            {
                using var copia = Cv2.ImRead(Path.Combine(cartella, $"certificato_base_{l}.jpg"));
                Assert.Equal(l, copia.Width);
                Assert.Equal((double)grande.Height / grande.Width, (double)copia.Height / copia.Width, 2);
            }
            Assert.False(File.Exists(Path.Combine(cartella, "certificato_base_0.jpg")));
        }
        finally { Directory.Delete(cartella, true); }
    }
}
