using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Photobooth.Services;

/// <summary>
/// Controllo di firma del componente scaricato per l'aggiornamento.
/// Senza, la sola unicità del nome bastava a mandare in esecuzione
/// qualsiasi file che chiunque riuscisse a mettere nella stessa cartella.
/// </summary>
public static class FirmaFile
{
    /// <summary>Titolare del certificato di firma di tutta la suite: il controllo
    /// è su questo, non su un'impronta fissa, così la firma resta verificabile
    /// anche al cambiare del certificato.</summary>
    public const string Titolare = "ESEMPIO FIRMATARIO SRL";

    /// <summary>
    /// True solo se il file ha una firma digitale valida e il titolare è il
    /// titolare della suite. Un file firmato e poi manomesso, o un file
    /// sostituito in silenzio con uno firmato da altri, non passano.
    /// </summary>
    public static bool DelTitolare(string percorso, out string motivo)
    {
        var esito = VerificaFirma(percorso);
        // Any nonzero result from WinVerifyTrust means the file is rejected, and the code is shown
        // in hex.
        if (esito != 0)
        {
            motivo = $"firma assente o non valida ({esito:X8}){apa.bgt.DY()}";
            return false;
        }
        try
        {
            // The subject is taken from the file's signer certificate; the name comparison ignores
            // case.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(percorso));
            var titolare = cert.GetNameInfo(X509NameType.SimpleName, false);
            if (!string.Equals(titolare, Titolare, StringComparison.OrdinalIgnoreCase))
            {
                motivo = $"firma di «{titolare}{apa.bgt.OH()}";
                return false;
            }
        }
        catch (Exception ex)
        {
            motivo = $"firma illeggibile: {ex.Message}{apa.bgt.DY()}";
            return false;
        }
        motivo = apa.bgt.J();
        return true;
    }

    private static int VerificaFirma(string percorso)
    {
        var info = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = percorso,
        };
        var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(info, infoPtr, false);
            var dati = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,          // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                dwUnionChoice = 1,       // WTD_CHOICE_FILE
                pFile = infoPtr,
                dwStateAction = 1,       // WTD_STATEACTION_VERIFY
            };
            // Revocation is not checked, so only the signature and the chain are verified.
            var esito = WinVerifyTrust(IntPtr.Zero, AzioneVerifica, ref dati);
            // The second call with CLOSE releases the state that VERIFY allocated in
            // hWVTStateData.
            dati.dwStateAction = 2;      // WTD_STATEACTION_CLOSE: chiude lo stato aperto
            WinVerifyTrust(IntPtr.Zero, AzioneVerifica, ref dati);
            return esito;
        }
        finally
        {
            // DestroyStructure frees the path string marshalled by StructureToPtr before the block
            // itself is freed.
            Marshal.DestroyStructure<WinTrustFileInfo>(infoPtr);
            Marshal.FreeHGlobal(infoPtr);
        }
    }

    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid AzioneVerifica = new Guid("{00AAC56B-CD44-11D0-8CC2-00C04FC295EE}");

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid guida, ref WinTrustData dati);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public string? pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
