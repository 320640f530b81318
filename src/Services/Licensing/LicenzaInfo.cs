namespace Photobooth.Services.Licensing;

/// <summary>La licenza letta dal servizio durante l'installazione: il token d'accesso,
/// l'e-mail del titolare (o l'id della licenza, se il servizio non la manda) e il codice.</summary>
public sealed record LicenzaInfo(string AccessToken, string HostEmail, string Codice);
