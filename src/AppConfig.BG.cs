// Stand-in delle stringhe nascoste del programma: il testo vero non e' in questo sorgente, quindi
// ogni membro restituisce il proprio nome (nameof), non una ricostruzione del testo.
namespace Photobooth;

public static partial class AppConfig
{
    internal static class BG
    {
        // Stand-in, non il testo nascosto: dC, tB e ta sono i colori del pallino della rete, che
        // ColorConverter rifiuterebbe col loro nome; valgono il colore dei testi dei tasti ("White").
        public const string Bu = nameof(Bu);
        public const string CI = nameof(CI);
        public const string Cw = nameof(Cw);
        public const string ML = nameof(ML);
        public const string Mk = nameof(Mk);
        public const string ap = nameof(ap);
        public const string dC = "White"; // colore: vedi sotto
        public const string eG = nameof(eG);
        public const string eH = nameof(eH);
        public const string im = nameof(im);
        public const string jF = nameof(jF);
        public const string sX = nameof(sX);
        public const string tB = "White"; // colore: vedi sotto
        public const string tC = nameof(tC);
        public const string tD = nameof(tD);
        public const string tE = nameof(tE);
        public const string tF = nameof(tF);
        public const string tG = nameof(tG);
        public const string tH = nameof(tH);
        public const string tI = nameof(tI);
        public const string tJ = nameof(tJ);
        public const string tK = nameof(tK);
        public const string tL = nameof(tL);
        public const string ta = "White"; // colore: vedi sotto
        public const string tb = nameof(tb);
        public const string tc = nameof(tc);
        public const string td = nameof(td);
        public const string te = nameof(te);
        public const string tf = nameof(tf);
        public const string tg = nameof(tg);
        public const string th = nameof(th);
        public const string ti = nameof(ti);
        public const string tj = nameof(tj);
        public const string tk = nameof(tk);
    }
}
