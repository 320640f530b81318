// "apu" e' l'esito della richiesta di licenza di questo PC con un altro nome.
global using apu = Photobooth.Services.Licensing.EsitoLicenza;
