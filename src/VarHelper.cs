// Stand-in delle stringhe nascoste del programma: il testo vero non e' in questo sorgente, quindi
// ogni membro restituisce il proprio nome (nameof), non una ricostruzione del testo.
namespace Photobooth;

/// <summary>
/// Each value is fixed when the code is compiled, so every call returns the same string. Renaming a
/// member also changes the text it returns, and any code or stored data matching that text would
/// stop matching.
/// </summary>
internal static class VarHelper
{
    public static string BuildServer() => nameof(BuildServer);
    public static string ChiaveCodiceMac() => nameof(ChiaveCodiceMac);
    public static string ChiaveCrediti() => nameof(ChiaveCrediti);
    public static string ChiaveDataUltimoAccesso() => nameof(ChiaveDataUltimoAccesso);
    public static string ChiaveEndTimestamp() => nameof(ChiaveEndTimestamp);
    public static string ChiaveInNetwork() => nameof(ChiaveInNetwork);
    public static string ChiaveKsMessage() => nameof(ChiaveKsMessage);
    public static string ChiaveKsStatus() => nameof(ChiaveKsStatus);
    public static string ChiaveMachineNotActive() => nameof(ChiaveMachineNotActive);
    public static string ChiaveNomeHost() => nameof(ChiaveNomeHost);
    public static string ChiaveSos1() => nameof(ChiaveSos1);
    public static string ChiaveSos2() => nameof(ChiaveSos2);
    public static string ChiaveSos3() => nameof(ChiaveSos3);
    public static string ChiaveSos4() => nameof(ChiaveSos4);
    public static string ChiaveSos5() => nameof(ChiaveSos5);
    public static string ChiaveSos7() => nameof(ChiaveSos7);
    public static string FolderFinale() => nameof(FolderFinale);
    public static string MsgBgNotSelected() => nameof(MsgBgNotSelected);
    public static string MsgCaptureError() => nameof(MsgCaptureError);
    public static string MsgErrorGeneric() => nameof(MsgErrorGeneric);
    public static string MsgNoInternetAi() => nameof(MsgNoInternetAi);
    public static string MsgOriginalNotExist() => nameof(MsgOriginalNotExist);
    public static string MsgRespNonReceived() => nameof(MsgRespNonReceived);
    public static string MsgTermClientError() => nameof(MsgTermClientError);
    public static string MsgTermClientOfflineFirst() => nameof(MsgTermClientOfflineFirst);
    public static string PromptPattern() => nameof(PromptPattern);
    public static string SuffixFinale() => nameof(SuffixFinale);
    public static string ValSos1() => nameof(ValSos1);
    public static string ValSos2() => nameof(ValSos2);
}
