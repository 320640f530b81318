// Stand-in delle stringhe nascoste del programma: il testo vero non e' in questo sorgente, quindi
// ogni membro restituisce il proprio nome (nameof), non una ricostruzione del testo.
namespace Photobooth;

public partial class MainWindow
{
    private static readonly TestiA10 _testiA10 = new();

    private static TestiA10 A10() => _testiA10;

    private sealed class TestiA10
    {
        public string B() => nameof(B);
        public string BE() => nameof(BE);
        public string BF() => nameof(BF);
        public string BG() => nameof(BG);
        public string BH() => nameof(BH);
        public string BI() => nameof(BI);
        public string BJ() => nameof(BJ);
        public string BK() => nameof(BK);
        public string BL() => nameof(BL);
        public string BM() => nameof(BM);
        public string BN() => nameof(BN);
        public string BO() => nameof(BO);
        public string BP() => nameof(BP);
        public string BQ() => nameof(BQ);
        public string BR() => nameof(BR);
        // Stand-in, non il testo nascosto: il filtro del dialogo dei file rifiuta il nome (senza
        // "|") e lancia, quindi vale il predefinito di OpenFileDialog.Filter ("").
        public string BS() => "";
        public string BT() => nameof(BT);
        public string BU() => nameof(BU);
        public string BV() => nameof(BV);
        public string Bd() => nameof(Bd);
        public string Be() => nameof(Be);
        public string Bf() => nameof(Bf);
        public string Bg() => nameof(Bg);
        public string Bh() => nameof(Bh);
        public string Bi() => nameof(Bi);
        public string Bj() => nameof(Bj);
        public string Bk() => nameof(Bk);
        public string Bl() => nameof(Bl);
        public string Bm() => nameof(Bm);
        public string Bn() => nameof(Bn);
        public string Bo() => nameof(Bo);
        public string Bp() => nameof(Bp);
        public string Bq() => nameof(Bq);
        public string Br() => nameof(Br);
        public string Bs() => nameof(Bs);
        public string Bt() => nameof(Bt);
        public string Bu() => nameof(Bu);
        public string Bv() => nameof(Bv);
        public string Ce() => nameof(Ce);
        public string J() => nameof(J);
        public string aW() => nameof(aW);
    }
}
