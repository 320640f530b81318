// Stand-in delle stringhe nascoste del programma: il testo vero non e' in questo sorgente, quindi
// ogni membro restituisce il proprio nome (nameof), non una ricostruzione del testo.
namespace Photobooth;

internal static class VariabiliSegrete
{
    public const string AggiornamentoNonApplicatoPrefix = nameof(AggiornamentoNonApplicatoPrefix);
    public const string AggiornamentoRiuscitoPrefix = nameof(AggiornamentoRiuscitoPrefix);
    public const string AggiornamentoRiuscitoSuffix = nameof(AggiornamentoRiuscitoSuffix);
    public const string AggiornamentoVersioneCorrente = nameof(AggiornamentoVersioneCorrente);
    public const string ChiavePrecedenteSaltataPrefix = nameof(ChiavePrecedenteSaltataPrefix);
    public const string ChiavePrecedenteSaltataSuffix = nameof(ChiavePrecedenteSaltataSuffix);
    public const string CifraturaFallita = nameof(CifraturaFallita);
    public const string CreditoPendenteIgnorato = nameof(CreditoPendenteIgnorato);
    public const string CreditoPendenteScrittoErrore = nameof(CreditoPendenteScrittoErrore);
    public const string CreditoPendenteTrovato = nameof(CreditoPendenteTrovato);
    public const string CreditoPendenteVerificaFallita = nameof(CreditoPendenteVerificaFallita);
    public const string CreditoTipoEffetto = nameof(CreditoTipoEffetto);
    public const string CreditoTipoPro = nameof(CreditoTipoPro);
    public const string CreditoTipoSfondo = nameof(CreditoTipoSfondo);
    public const string CreditoTipoVideo = nameof(CreditoTipoVideo);
    public const string DateTimeFormat = nameof(DateTimeFormat);
    public const string DecifraturaFallitaPrefix = nameof(DecifraturaFallitaPrefix);
    public const string DecifraturaFallitaSuffixInvalidato = nameof(DecifraturaFallitaSuffixInvalidato);
    // Stand-in, non il valore nascosto: l'entropia DPAPI e' in byte, quindi valgono i byte del nome.
    public static readonly byte[] DpapiEntropy = System.Text.Encoding.UTF8.GetBytes(nameof(DpapiEntropy));
    public const string HmacCreditoSuffisso = nameof(HmacCreditoSuffisso);
    // Stand-in, non il testo nascosto: StringContent rifiuta il nome come tipo di contenuto e
    // lancia, quindi vale il suo predefinito.
    public const string HttpMediaTypeJson = "text/plain";
    public const string LetturaFileFallitaPrefix = nameof(LetturaFileFallitaPrefix);
    // Stand-in, non il testo nascosto: Guid.ToString rifiuta il nome come formato e lancia,
    // quindi vale il formato di Guid.ToString() ("D").
    public const string MachineIdGuidFormat = "D";
    public const string RegistroLetturaFallita = nameof(RegistroLetturaFallita);
    public const string RegistroScritturaFallita = nameof(RegistroScritturaFallita);
    public const string RegistroSetupLetturaFallita = nameof(RegistroSetupLetturaFallita);
    public const string RegistroSetupMancante = nameof(RegistroSetupMancante);
    public const string RegistroSetupRigaPrefix = nameof(RegistroSetupRigaPrefix);
    public const string RegistroSetupRighePrefix = nameof(RegistroSetupRighePrefix);
    public const string RegistroSetupRigheSuffix = nameof(RegistroSetupRigheSuffix);
    public const string RegistryKLIPath = nameof(RegistryKLIPath);
    public const string RegistryMachineIdValue = nameof(RegistryMachineIdValue);
    public const string RegistryValueKey = nameof(RegistryValueKey);
    public const string ScritturaFileFallitaPrefix = nameof(ScritturaFileFallitaPrefix);
    public const string ScritturaPrecedenteFallitaPrefix = nameof(ScritturaPrecedenteFallitaPrefix);
    public const string ToastAggiornamentoFallito = nameof(ToastAggiornamentoFallito);
    public const string TrialAlreadyActive = nameof(TrialAlreadyActive);
    public const string TrialCodiceNonValido = nameof(TrialCodiceNonValido);
    public const string TrialErroreConnessioneGenerico = nameof(TrialErroreConnessioneGenerico);
    public const string TrialMacchinaNonAutorizzata = nameof(TrialMacchinaNonAutorizzata);
    public const string TrialPrefissoFisso = nameof(TrialPrefissoFisso);
    public const string TrialRispostaNonLeggibile = nameof(TrialRispostaNonLeggibile);
    public const string TrialTokenFirmaNonValida = nameof(TrialTokenFirmaNonValida);
    public const string TrialTokenMancante = nameof(TrialTokenMancante);
    public const string VerificaAggiornamentoFallita = nameof(VerificaAggiornamentoFallita);
}
