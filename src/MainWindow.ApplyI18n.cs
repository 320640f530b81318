/*
 * Rewrites the visible text of the main window (labels, button contents, combo items and tooltips)
 * in the current language. Each string comes from `this.T` applied to a key from `Lingua`, and a
 * few untranslated `Lingua` constants are added as prefixes or placeholders. Helper calls such as
 * `SincronizzaLinguaTopBar`, `AggiornaBarraPronto`, `AggiornaTastoScattoUI` and `AggiornaWbLabel`
 * are mixed in with the direct assignments; they refresh text that depends on other window state.
 * The method reads the fields `_lingua`, `_insetEnabled`, `_isStampaMultipla` and
 * `_printer.AlternanzaAttiva` and changes none of them. Most assignments first check that their
 * control is not null, but the final block does not, so those controls must exist.
 */
using System;
using System.Linq;
using System.Windows.Controls;

namespace Photobooth
{
    public partial class MainWindow
    {
        /// <summary>Traduzioni interfaccia runtime: panoramica, statistiche, standby, setup, stampa, certificato, pin.</summary>
        private void BindTestiHardcodedDeHex()
        {
            // Each `if (X != null)` guard skips a missing control instead of throwing, so the rest
            // of the method still runs. Unguarded assignments further down have no such
            // protection.
            if (LblSezioneSessione != null)
                LblSezioneSessione.Text = this.T(Lingua.SezioneSessione);
            // The current language `_lingua` goes to the top-bar and overlay helpers as an
            // argument. Those helpers set their own controls, which this method does not touch
            // directly.
            SincronizzaLinguaTopBar(_lingua);
            // Called early with `AggiornaBarraPronto`, so the summary and ready bar are refreshed
            // before the long run of label assignments that follows.
            ApplicaAltoDestraRiepilogo();
            AggiornaBarraPronto();
            if (LblLabelNomeEvento != null)
                LblLabelNomeEvento.Text = this.T(Lingua.LabelNomeEvento).ToUpperInvariant();
            if (LblNomeNegliEffetti != null)
                LblNomeNegliEffetti.Text = Lingua.PrefissoNomeNegliEffetti + this.T(Lingua.NomeNegliEffetti).ToUpperInvariant();
            // Only `TxtBtnStatistiche` is checked here. The subtitle `TxtBtnStatisticheSub` is
            // assumed to exist whenever the main title does.
            if (TxtBtnStatistiche != null) { TxtBtnStatistiche.Text = this.T(Lingua.Statistiche); TxtBtnStatisticheSub.Text = this.T(Lingua.StatisticheSub); }
            if (LblLabelFotocamera != null) LblLabelFotocamera.Text = this.T(Lingua.LabelFotocamera).ToUpperInvariant();
            if (TxtBtnLogo != null) TxtBtnLogo.Text = this.T(Lingua.Logo);
            if (LblNellEvento != null) LblNellEvento.Text = this.T(Lingua.NellEvento);
            if (TxtBtnSupportoSetup != null) TxtBtnSupportoSetup.Text = this.T(Lingua.SupportoSetup);
            if (TxtBtnGuida != null) TxtBtnGuida.Text = this.T(Lingua.Guida);
            if (TxtStandbyTitolo != null) TxtStandbyTitolo.Text = this.T(Lingua.StandbyTitolo);
            if (TxtStandbyDesc != null) TxtStandbyDesc.Text = this.T(Lingua.StandbyDesc);
            // `AggiornaLinguaOverlay` and `AggiornaTestiImpostazioniVisibilita` run before the
            // standby combo items are rebuilt below.
            AggiornaLinguaOverlay(_lingua);
            AggiornaTestiImpostazioniVisibilita();
            if (ItemStandbyMai != null) ItemStandbyMai.Content = this.T(Lingua.StandbyMai);
            // One translated template serves all five standby intervals. `Replace` swaps every "•"
            // in it for the interval constant from `Lingua`. For example, a template "after •"
            // becomes "after " followed by `Lingua.Standby5Minuti` for the 5-minute item. If the
            // template has no "•", all five items show the same text.
            var stTpl = this.T(Lingua.StandbyDopo);
            if (ItemStandby5  != null) ItemStandby5.Content  = stTpl.Replace("•", Lingua.Standby5Minuti);
            if (ItemStandby10 != null) ItemStandby10.Content = stTpl.Replace("•", Lingua.Standby10Minuti);
            if (ItemStandby15 != null) ItemStandby15.Content = stTpl.Replace("•", Lingua.Standby15Minuti);
            if (ItemStandby30 != null) ItemStandby30.Content = stTpl.Replace("•", Lingua.Standby30Minuti);
            if (ItemStandby60 != null) ItemStandby60.Content = stTpl.Replace("•", Lingua.Standby60Minuti);
            if (TxtLogoStandbyTitolo != null) TxtLogoStandbyTitolo.Text = this.T(Lingua.LogoStandbyTitolo);
            if (TxtLogoStandbyDesc != null) TxtLogoStandbyDesc.Text = this.T(Lingua.LogoStandbyDesc);
            if (TxtBtnLogoStandby != null) TxtBtnLogoStandby.Text = this.T(Lingua.LogoStandby);
            if (LblLogoQrTitolo != null) LblLogoQrTitolo.Text = this.T(Lingua.LogoQrTitolo);
            if (LblLogoQrDesc != null) LblLogoQrDesc.Text = this.T(Lingua.LogoQrDesc);
            if (TxtMaxEffettiLabel != null) TxtMaxEffettiLabel.Text = this.T(Lingua.MaxEffettiLabel);
            if (TxtMaxEffettiHint != null) TxtMaxEffettiHint.Text = this.T(Lingua.MaxEffettiHint);
            if (TxtMaxStampeLabel != null) TxtMaxStampeLabel.Text = this.T(Lingua.MaxStampeLabel);
            // `Lingua.HintLimite` is a shared hint text. It is used for the four limit hints:
            // prints per session, prints per event, video per photo and video per event.
            if (TxtMaxStampeHint != null) TxtMaxStampeHint.Text = this.T(Lingua.HintLimite);
            if (TxtBurstLabel != null) TxtBurstLabel.Text = this.T(Lingua.BurstLabel);
            if (TxtBurstDesc != null) TxtBurstDesc.Text = this.T(Lingua.BurstDesc);
            // The camera-settings button gets a translated tooltip rather than text. The same is
            // done below for several icon-only buttons.
            if (BtnImpostazioniCamera != null) BtnImpostazioniCamera.ToolTip = this.T(Lingua.ImpostazioniCamera);
            if (TxtMaxStampeEventoLabel != null) TxtMaxStampeEventoLabel.Text = this.T(Lingua.MaxStampeEventoLabel);
            if (TxtMaxStampeEventoHint != null) TxtMaxStampeEventoHint.Text = this.T(Lingua.HintLimite);
            if (TxtMaxVideoFotoLabel != null) TxtMaxVideoFotoLabel.Text = this.T(Lingua.MaxVideoFotoLabel);
            if (TxtMaxVideoFotoHint != null) TxtMaxVideoFotoHint.Text = this.T(Lingua.HintLimite);
            if (TxtMaxVideoEventoLabel != null) TxtMaxVideoEventoLabel.Text = this.T(Lingua.MaxVideoEventoLabel);
            if (TxtMaxVideoEventoHint != null) TxtMaxVideoEventoHint.Text = this.T(Lingua.HintLimite);
            // The printer buttons and camera settings are refreshed by their own helpers. Their
            // text may depend on the current printer or camera state, not only on the language.
            AggiornaBottoniStampanti();
            AggiornaImpostazioniCamera();
            if (TxtBtnPreferitiSetup != null) TxtBtnPreferitiSetup.Text = this.T(Lingua.PreferitiSetup);
            if (TxtBtnDatiQrSetup != null) TxtBtnDatiQrSetup.Text = this.T(Lingua.DatiQrSetup);
            if (BtnPackPreferiti != null) BtnPackPreferiti.Content = this.T(Lingua.PackPreferiti);
            if (BtnModificaPreferiti != null) BtnModificaPreferiti.Content = this.T(Lingua.ModificaPreferiti);
            if (TxtGestTitolo != null) TxtGestTitolo.Text = this.T(Lingua.GestTitolo);
            if (TxtGestAggiungiDa != null) TxtGestAggiungiDa.Text = this.T(Lingua.GestAggiungiDa);
            if (TxtGestHint != null) TxtGestHint.Text = this.T(Lingua.GestHint);
            if (TxtGestColSx != null) TxtGestColSx.Text = this.T(Lingua.GestColSx);
            if (TxtGestColDx != null) TxtGestColDx.Text = this.T(Lingua.GestColDx);
            if (BtnGestSalva != null) BtnGestSalva.Content = this.T(Lingua.GestSalva);
            if (LblSezioneRisorse != null) LblSezioneRisorse.Text = this.T(Lingua.SezioneRisorse);
            if (TxtHelpRisorse != null) TxtHelpRisorse.Text = this.T(Lingua.HelpRisorse);
            if (TxtTastoScattoTitolo != null) TxtTastoScattoTitolo.Text = this.T(Lingua.TastoScattoTitolo);
            if (TxtTastoScattoDesc != null) TxtTastoScattoDesc.Text = this.T(Lingua.TastoScattoDesc);
            // The button is only reset to "change key" when its content is not the translated
            // waiting text. This keeps a key capture that is in progress from being overwritten.
            // Content that is not a string gives null from `as string`, compares unequal, and is
            // therefore replaced.
            if (BtnCambiaTastoScatto != null && (BtnCambiaTastoScatto.Content as string) != this.T(Lingua.TastoScattoInAttesa)) BtnCambiaTastoScatto.Content = this.T(Lingua.CambiaTastoScatto);
            // `AggiornaTastoScattoUI` runs after the button text is settled, so the shutter-key
            // display reflects the language just applied.
            AggiornaTastoScattoUI();
            if (TxtHelpStampa != null) TxtHelpStampa.Text = this.T(Lingua.HelpStampa);
            // Cornice: label, card jpg/editor, info
            if (LblLabelCornice != null) LblLabelCornice.Text = this.T(Lingua.LabelCornice);
            if (LblLabelSfondoIA != null) LblLabelSfondoIA.Text = this.T(Lingua.LabelSfondoIA);
            if (TxtBtnSfondiSetup != null) TxtBtnSfondiSetup.Text = this.T(Lingua.SfondiSetup);
            if (TxtBtnSfondiCambia != null) TxtBtnSfondiCambia.Text = this.T(Lingua.SfondiCambia);
            if (TxtBtnCaricaCornice != null) TxtBtnCaricaCornice.Text = this.T(Lingua.CaricaCornice);
            if (TxtBtnEditorCornice != null) TxtBtnEditorCornice.Text = this.T(Lingua.EditorCornice);
            if (TxtBtnCaricaCorniceSub != null) TxtBtnCaricaCorniceSub.Text = this.T(Lingua.CaricaCorniceSub);
            if (TxtBtnEditorCorniceSub != null) TxtBtnEditorCorniceSub.Text = this.T(Lingua.EditorCorniceSub);
            if (ChkCorniceAttiva != null) ChkCorniceAttiva.ToolTip = this.T(Lingua.CorniceAttiva);
            if (BtnToggleInquadratura != null) BtnToggleInquadratura.ToolTip = this.T(Lingua.ToggleInquadratura);
            if (BtnApriColore != null) BtnApriColore.ToolTip = this.T(Lingua.ApriColore);
            if (BtnPtzCentra != null) BtnPtzCentra.ToolTip = this.T(Lingua.PtzCentra);
            if (BtnWbMeno != null) BtnWbMeno.ToolTip = this.T(Lingua.WbMeno);
            if (BtnWbPiu != null) BtnWbPiu.ToolTip = this.T(Lingua.WbPiu);
            if (BtnBestShot != null) BtnBestShot.ToolTip = this.T(Lingua.BestShot);
            // `LblInfoCornice` is reset to the generic frame info only when its text does not
            // already contain `Lingua.InfoCorniceMarcatore`. Text carrying the marker is left
            // unchanged.
            if (LblInfoCornice != null && !LblInfoCornice.Text.Contains(Lingua.InfoCorniceMarcatore)) LblInfoCornice.Text = this.T(Lingua.InfoCornice);
            // Stampa
            if (LblSezioneStampa != null) LblSezioneStampa.Text = this.T(Lingua.SezioneStampa);
            if (LblStampantiConf != null) LblStampantiConf.Text = this.T(Lingua.StampantiConf);
            if (LblScalaStampa != null) LblScalaStampa.Text = this.T(Lingua.ScalaStampa);
            if (TxtLblPrimaria != null) TxtLblPrimaria.Text = this.T(Lingua.Primaria);
            if (TxtLblSecondaria != null) TxtLblSecondaria.Text = this.T(Lingua.Secondaria);
            // The inset label shows one of two translations, chosen by `_insetEnabled` at the
            // moment of the call.
            if (TxtInset != null) TxtInset.Text = _insetEnabled ? this.T(Lingua.InsetAttivo) : this.T(Lingua.InsetDisattivo);
            if (TxtSessioneAttivaTitolo != null) TxtSessioneAttivaTitolo.Text = this.T(Lingua.SessioneAttivaTitolo);
            if (TxtSessioneAttivaDesc != null) TxtSessioneAttivaDesc.Text = this.T(Lingua.SessioneAttivaDesc);
            if (TxtBtnSessioneTransfer != null) TxtBtnSessioneTransfer.Text = this.T(Lingua.SessioneTransfer);
            if (TxtBtnSessioneAcquista != null) TxtBtnSessioneAcquista.Text = this.T(Lingua.SessioneAcquista);
            if (TxtBtnSessioneAnnulla != null) TxtBtnSessioneAnnulla.Text = this.T(Lingua.SessioneAnnulla);
            if (TxtSessioneSecondaLicenza != null) TxtSessioneSecondaLicenza.Text = this.T(Lingua.SessioneSecondaLicenza);
            // Pannello "sessione attiva" standalone
            TxtSessioneAttivaGrande.Text = this.T(Lingua.SessioneAttivaGrande);
            TxtSessioneInUso.Text = this.T(Lingua.SessioneInUso);
            TxtRimandaCodice.Text = this.T(Lingua.RimandaCodice);
            if (TxtBtnAvviaAI != null) TxtBtnAvviaAI.Text = this.T(Lingua.AvviaAI);
            if (TxtBtnAvviaTrad != null) TxtBtnAvviaTrad.Text = this.T(Lingua.AvviaTrad);
            // The background-start label is passed through `SfondoLabelMenu` after translation, so
            // what is shown is that method's result, not the raw translation.
            if (TxtBtnAvviaSfondo != null) TxtBtnAvviaSfondo.Text = SfondoLabelMenu(this.T(Lingua.AvviaSfondo));
            if (BtnClassico != null) BtnClassico.Content = this.T(Lingua.Classico);
            if (BtnSceltaAI != null) BtnSceltaAI.Content = this.T(Lingua.SceltaAI);
            if (BtnCambioSfondoScelta != null) BtnCambioSfondoScelta.Content = this.T(Lingua.CambioSfondo);
            // Pannello scatto: 3 card (Timer / Scatta subito / Best Shot)
            if (TxtBtnCountdown != null) TxtBtnCountdown.Text = this.T(Lingua.Countdown);
            if (TxtBtnCountdownSub != null) TxtBtnCountdownSub.Text = this.T(Lingua.CountdownSub);
            // `SenzaIconaConverter.Togli` is applied to the translated text before display. The
            // same is done for the PIN setup title and the kiosk title.
            if (TxtBtnScattaSubito != null) TxtBtnScattaSubito.Text = SenzaIconaConverter.Togli(this.T(Lingua.ScattaSubito));
            if (TxtBtnScattaSubitoSub != null) TxtBtnScattaSubitoSub.Text = this.T(Lingua.ScattaSubitoSub);
            if (TxtBtnBestShotSub != null) TxtBtnBestShotSub.Text = this.T(Lingua.BestShotSub);
            // `AggiornaFiltroAI` is called from the middle of the shooting-panel texts, after the
            // three capture-card labels are set.
            AggiornaFiltroAI();
            if (BtnCompletaStrip != null) BtnCompletaStrip.Content = this.T(Lingua.CompletaStrip);
            if (BtnNuovoScatto != null) BtnNuovoScatto.Content = this.T(Lingua.NuovoScatto);
            if (BtnRifaiFoto != null) BtnRifaiFoto.Content = this.T(Lingua.RifaiFoto);
            if (BtnMagiaIA != null) BtnMagiaIA.Content = this.T(Lingua.MagiaIA);
            if (TxtLblEffettoSfondo != null) TxtLblEffettoSfondo.Text = this.T(Lingua.CambioSfondo);
            if (BtnQR != null) BtnQR.Content = this.T(Lingua.QR);
            if (TxtQrInquadra != null) TxtQrInquadra.Text = this.T(Lingua.QrInquadra);
            if (TxtBtnStampa != null) TxtBtnStampa.Text = this.T(Lingua.Stampa);
            if (TxtBtnStampaDoppia != null) TxtBtnStampaDoppia.Text = this.T(Lingua.StampaDoppia);
            if (TxtBtnApplicaAIGal != null) TxtBtnApplicaAIGal.Text = this.T(Lingua.ApplicaAIGal);
            if (BtnGalleria != null) BtnGalleria.Content = this.T(Lingua.Galleria);
            if (BtnEliminaFoto != null) BtnEliminaFoto.Content = this.T(Lingua.EliminaFoto);
            if (TxtStampando != null) TxtStampando.Text = this.T(Lingua.Stampando);
            // The short gallery label is derived from the full gallery translation. The text is
            // split on `Lingua.SeparatoreGalleria`, the last piece is kept and lower-cased, then
            // its first letter is upper-cased. For example, "X | GALLERY" with separator " | "
            // gives "Gallery". If the separator is missing, the whole string is used. The `Length
            // > 0` check avoids indexing an empty string, and a one-letter result gets an empty
            // `g[1..]`.
            if (TxtBtnGalleriaScatto != null) { var g = this.T(Lingua.Galleria).Split(Lingua.SeparatoreGalleria, StringSplitOptions.None).Last().ToLower(); TxtBtnGalleriaScatto.Text = g.Length > 0 ? char.ToUpper(g[0]) + g[1..] : g; }
            // This repeats the derivation from the previous line for the gallery title.
            // `TxtGalleriaVaiOra` is assumed to exist whenever `TxtGalleriaTitolo` does.
            if (TxtGalleriaTitolo != null) { var g = this.T(Lingua.Galleria).Split(Lingua.SeparatoreGalleria, StringSplitOptions.None).Last().ToLower(); TxtGalleriaTitolo.Text = g.Length > 0 ? char.ToUpper(g[0]) + g[1..] : g; TxtGalleriaVaiOra.Text = this.T(Lingua.GalleriaVaiOra); }
            if (BtnTornaGalleria != null) BtnTornaGalleria.Content = this.T(Lingua.TornaGalleria);
            if (LblFiltroTitolo != null) LblFiltroTitolo.Text = this.T(Lingua.FiltroTitolo);
            if (LblCorniceTitolo != null) LblCorniceTitolo.Text = this.T(Lingua.CorniceTitolo);
            if (LblMultiplaTitolo != null) LblMultiplaTitolo.Text = this.T(Lingua.MultiplaTitolo);
            if (LblAlternanzaTitolo != null) LblAlternanzaTitolo.Text = this.T(Lingua.AlternanzaTitolo);
            // These two lines set toggle state, not text. The multiple-print and alternation
            // toggles are made to match `_isStampaMultipla` and `_printer.AlternanzaAttiva`.
            // `_printer` is used without a null check.
            if (BtnModoStampa != null) BtnModoStampa.IsChecked = _isStampaMultipla;
            if (BtnToggleAlternanza != null) BtnToggleAlternanza.IsChecked = _printer.AlternanzaAttiva;
            if (TxtStampaMultiplaTitolo != null) TxtStampaMultiplaTitolo.Text = this.T(Lingua.StampaMultiplaTitolo);
            // The untranslated prefix `Lingua.PrefissoAnnulla` is placed in front of the shared
            // "cancel" translation. Other cancel buttons use the translation alone.
            if (BtnAnnullaStampaMultipla != null) BtnAnnullaStampaMultipla.Content = Lingua.PrefissoAnnulla + this.T(Lingua.Annulla);
            if (BtnAdminAnnulla != null) BtnAdminAnnulla.Content = this.T(Lingua.Annulla);
            if (TxtPinOverlayTitolo != null) TxtPinOverlayTitolo.Text = this.T(Lingua.PinOverlayTitolo);
            // PIN setup/codice standalone
            if (LblPinSetupTitolo != null) LblPinSetupTitolo.Text = SenzaIconaConverter.Togli(this.T(Lingua.PinSetupTitolo));
            if (LblPinSetupDesc != null) LblPinSetupDesc.Text = this.T(Lingua.PinSetupDesc);
            if (TxtPinAdminSetup != null) TxtPinAdminSetup.ToolTip = this.T(Lingua.PinAdminSetup);
            if (BtnAdminTornaScatto != null) BtnAdminTornaScatto.Content = this.T(Lingua.AdminTornaScatto);
            if (BtnAdminSetup != null) BtnAdminSetup.Content = this.T(Lingua.AdminSetup);
            if (BtnAdminStandby != null) BtnAdminStandby.Content = this.T(Lingua.AdminStandby);
            if (BtnAdminChiudi != null) BtnAdminChiudi.Content = this.T(Lingua.AdminChiudi);
            // The idle icon is refreshed through `AggiornaIconaIdle`, and only when `TxtIdleTocca`
            // exists.
            if (TxtIdleTocca != null) AggiornaIconaIdle();
            // Only `TxtBloccoTitolo` is checked. All the other lock-panel controls in this block
            // are assumed present whenever it is.
            if (TxtBloccoTitolo != null)
            {
                TxtBloccoTitolo.Text = this.T(Lingua.BloccoTitolo);
                TxtBloccoDesc.Text = this.T(Lingua.BloccoDesc);
                BtnBloccoTra.Content = this.T(Lingua.BloccoTra);
                BtnBloccoAlle.Content = this.T(Lingua.BloccoAlle);
                LblBloccoNota.Text = this.T(Lingua.BloccoNota);
                BtnBloccoAnnulla.Content = this.T(Lingua.Annulla);
                TxtBloccoSubito.Text = this.T(Lingua.BloccoSubito);
                TxtBloccoSubitoSub.Text = this.T(Lingua.BloccoSubitoSub);
                TxtBloccoOppure.Text = this.T(Lingua.BloccoOppure);
            }
            if (TxtRiapriCamera != null) TxtRiapriCamera.Text = this.T(Lingua.RiapriCamera);
            if (TxtDatiPubTitolo != null) TxtDatiPubTitolo.Text = this.T(Lingua.DatiPubTitolo);
            if (TxtDatiPubSub != null) TxtDatiPubSub.Text = this.T(Lingua.DatiPubSub);
            if (LblDatiPubSezContatti != null) LblDatiPubSezContatti.Text = this.T(Lingua.DatiPubSezContatti);
            if (LblDatiPubSezContattiDesc != null) LblDatiPubSezContattiDesc.Text = this.T(Lingua.DatiPubSezContattiDesc);
            if (LblAdNome != null) LblAdNome.Text = this.T(Lingua.AdNome);
            if (LblAdWhatsApp != null) LblAdWhatsApp.Text = this.T(Lingua.AdWhatsApp);
            if (LblAdIg != null) LblAdIg.Text = this.T(Lingua.AdIg);
            if (LblAdFb != null) LblAdFb.Text = this.T(Lingua.AdFb);
            if (LblAdTk != null) LblAdTk.Text = this.T(Lingua.AdTk);
            if (LblAdSitoWeb != null) LblAdSitoWeb.Text = this.T(Lingua.AdSitoWeb);
            if (LblQrCta != null) LblQrCta.Text = this.T(Lingua.QrCta);
            if (LblQrWm != null) LblQrWm.Text = this.T(Lingua.QrWm);
            // `AggiornaEsempioFirma` refreshes the signature sample after the contact and QR
            // labels above it are translated.
            AggiornaEsempioFirma();
            if (TxtBtnCertificato != null) TxtBtnCertificato.Text = this.T(Lingua.Certificato);
            if (TxtBtnCertificatoEffetto != null) TxtBtnCertificatoEffetto.Text = this.T(Lingua.CertificatoEffetto);
            // `LblCorniceAiScatto` reuses the `Certificato` key. Likewise, the title-font and
            // title-size labels below reuse `CertFont` and `CertDim`.
            if (LblCorniceAiScatto != null) LblCorniceAiScatto.Text = this.T(Lingua.Certificato);
            if (LblCertTitolo != null) LblCertTitolo.Text = this.T(Lingua.CertTitolo);
            if (TxtBtnCertScegliPng != null) TxtBtnCertScegliPng.Text = this.T(Lingua.CertScegliPng);
            if (LblCertGraficaHint != null) LblCertGraficaHint.Text = this.T(Lingua.CertGraficaHint);
            if (LblCertCardAi != null) LblCertCardAi.Text = this.T(Lingua.CertCardAi);
            if (TxtCertCardAiDesc != null) TxtCertCardAiDesc.Text = this.T(Lingua.CertCardAiDesc);
            if (LblCertCardPng != null) LblCertCardPng.Text = this.T(Lingua.CertCardPng);
            if (LblCertCardFesta != null) LblCertCardFesta.Text = this.T(Lingua.CertCardFesta);
            if (LblCertCardSimpatia != null) LblCertCardSimpatia.Text = this.T(Lingua.CertCardSimpatia);
            if (LblCertPartiDa != null) LblCertPartiDa.Text = this.T(Lingua.CertPartiDa);
            if (LblCertFesta != null) LblCertFesta.Text = this.T(Lingua.CertFesta);
            if (LblCertOspiti != null) LblCertOspiti.Text = this.T(Lingua.CertOspiti);
            if (LblCertRidere != null) LblCertRidere.Text = this.T(Lingua.CertRidere);
            if (LblCertEsempi != null) LblCertEsempi.Text = this.T(Lingua.CertEsempi);
            if (LblCertLingua != null) LblCertLingua.Text = this.T(Lingua.CertLingua);
            if (LblCertTonoNota != null) LblCertTonoNota.Text = this.T(Lingua.CertTonoNota);
            if (LblCertSelCampo != null) LblCertSelCampo.Text = this.T(Lingua.CertSelCampo);
            if (LblCertFont != null) LblCertFont.Text = this.T(Lingua.CertFont);
            if (LblCertTitoloFont != null) LblCertTitoloFont.Text = this.T(Lingua.CertFont);
            if (LblCertCardTitolo != null) LblCertCardTitolo.Text = this.T(Lingua.CertCardTitolo);
            if (LblCertCardTesto != null) LblCertCardTesto.Text = this.T(Lingua.CertCardTesto);
            if (TxtBtnCertCopiaStile != null) TxtBtnCertCopiaStile.Text = this.T(Lingua.CertCopiaStile);
            if (LblCertCardLogo != null) LblCertCardLogo.Text = this.T(Lingua.CertCardLogo);
            if (TxtBtnCertAltroLogo != null) TxtBtnCertAltroLogo.Text = this.T(Lingua.CertAltroLogo);
            if (LblCertPeso != null) LblCertPeso.Text = this.T(Lingua.CertPeso);
            if (LblCertDim != null) LblCertDim.Text = this.T(Lingua.CertDim);
            if (LblCertDimNota != null) LblCertDimNota.Text = this.T(Lingua.CertDimNota);
            if (LblCertColore != null) LblCertColore.Text = this.T(Lingua.CertColore);
            if (LblCertContorno != null) LblCertContorno.Text = this.T(Lingua.CertContorno);
            if (LblCertAllinea != null) LblCertAllinea.Text = this.T(Lingua.CertAllinea);
            if (LblCertMaiuscolo != null) LblCertMaiuscolo.Text = this.T(Lingua.CertMaiuscolo);
            if (LblCertTitoloRiga != null) LblCertTitoloRiga.Text = this.T(Lingua.CertTitoloRiga);
            if (LblCertDimTitolo != null) LblCertDimTitolo.Text = this.T(Lingua.CertDim);
            if (LblCertIcona != null) LblCertIcona.Text = this.T(Lingua.CertIcona);
            if (LblCertStileHint != null) LblCertStileHint.Text = this.T(Lingua.CertStileHint);
            if (LblCertModo != null) LblCertModo.Text = this.T(Lingua.CertModo);
            if (LblCertPrivacy != null) LblCertPrivacy.Text = this.T(Lingua.CertPrivacy);
            if (TxtBtnCertIndietro != null) TxtBtnCertIndietro.Text = this.T(Lingua.CertIndietro);
            if (TxtBtnCertAvanti != null) TxtBtnCertAvanti.Text = this.T(Lingua.CertAvanti);
            if (TxtBtnCertSalva != null) TxtBtnCertSalva.Text = this.T(Lingua.CertSalva);
            if (LblCertAnteprimaNota != null) LblCertAnteprimaNota.Text = this.T(Lingua.CertAnteprimaNota);
            if (LblCertDescrizione != null) LblCertDescrizione.Text = this.T(Lingua.CertDescrizione);
            if (TxtBtnCertScrivimelo != null) TxtBtnCertScrivimelo.Text = this.T(Lingua.CertScrivimelo);
            if (TxtBtnCertificatoRigenera != null) TxtBtnCertificatoRigenera.Text = this.T(Lingua.CertificatoRigenera);
            // `BindTestiCertPreview` handles the certificate preview texts, after all certificate
            // editor labels are set.
            BindTestiCertPreview();
            if (LblAdFrase != null) LblAdFrase.Text = this.T(Lingua.AdFrase);
            if (LblAdFraseDefault != null) LblAdFraseDefault.Text = this.T(Lingua.AdFraseDefault);
            if (LblAdGrazieLabel != null) LblAdGrazieLabel.Text = this.T(Lingua.AdGrazie);
            if (LblAdGate != null) LblAdGate.Text = this.T(Lingua.AdGate);
            if (BtnSalvaDatiPub != null) BtnSalvaDatiPub.Content = this.T(Lingua.Salva);
            // `AggiornaAnteprimaLogoQr` runs after the advertising and QR labels, so the preview
            // is rebuilt with the new language's texts.
            AggiornaAnteprimaLogoQr();
            if (BtnApriShop != null) BtnApriShop.Content = this.T(Lingua.ApriShop);
            // From here to the end, no assignment is null-guarded. A missing control here throws
            // `NullReferenceException`, and every later line, including `AggiornaWbLabel`, is then
            // skipped.
            TxtControlloLicenza.Text = this.T(Lingua.ControlloLicenza);
            LblKioskTitolo.Text = SenzaIconaConverter.Togli(this.T(Lingua.KioskTitolo));
            LblEspoScatto.Text = this.T(Lingua.EspoScatto);
            TxtSdkModo.Text = this.T(Lingua.SdkModo);
            TxtSdkTempo.Text = this.T(Lingua.SdkTempo);
            TxtSdkDiaframma.Text = this.T(Lingua.SdkDiaframma);
            TxtSdkLuce.Text = this.T(Lingua.SdkLuce);
            TxtSdkBianco.Text = this.T(Lingua.SdkBianco);
            TxtSdkGrandezza.Text = this.T(Lingua.SdkGrandezza);
            // The three size buttons get short translated labels through the keys `SizeL`, `SizeM`
            // and `SizeS`.
            BtnSizeL.Content = this.T(Lingua.SizeL);
            BtnSizeM.Content = this.T(Lingua.SizeM);
            BtnSizeS.Content = this.T(Lingua.SizeS);
            TxtSdkRuota.Text = this.T(Lingua.SdkRuota);
            TxtSdkSpecchio.Text = this.T(Lingua.SdkSpecchio);
            LblEffTitolo.Text = this.T(Lingua.EffTitolo);
            LblEffNone.Text = this.T(Lingua.EffNone);
            LblEffBW.Text = this.T(Lingua.EffBW);
            LblEffSepia.Text = this.T(Lingua.EffSepia);
            LblEffSoftBW.Text = this.T(Lingua.EffSoftBW);
            LblEffHiContrast.Text = this.T(Lingua.EffHiContrast);
            LblEffFilmWarm.Text = this.T(Lingua.EffFilmWarm);
            LblEffFilmCool.Text = this.T(Lingua.EffFilmCool);
            TxtEditMessaggioDesc.Text = this.T(Lingua.EditMessaggioDesc);
            BtnEditMessaggioAnnulla.Content = this.T(Lingua.Annulla);
            BtnEditMessaggioSalva.Content = this.T(Lingua.Salva);
            LblAdRecensioni.Text = this.T(Lingua.AdRecensioni);
            BtnRefreshCamere.ToolTip = this.T(Lingua.RefreshCamere);
            // The chained assignment gives both edit-message buttons the same translated tooltip.
            BtnEditMessaggioEffetti.ToolTip = BtnEditMessaggioStampe.ToolTip = this.T(Lingua.EditMessaggio);
            BtnProiezioneSetting.ToolTip = this.T(Lingua.ProiezioneSetting);
            // One "close" translation is set as the tooltip of three close buttons at once.
            BtnInquadraChiudi.ToolTip = BtnDatiPubX.ToolTip = BtnProiezioneX.ToolTip = this.T(Lingua.Chiudi);
            BtnGalPrec.ToolTip = this.T(Lingua.GalPrec);
            BtnGalSucc.ToolTip = this.T(Lingua.GalSucc);
            BtnWbAutoWinRt.ToolTip = this.T(Lingua.WbAuto);
            // All four colour-reset buttons share the `ResetValore` tooltip.
            BtnResetTint.ToolTip = BtnResetTemp.ToolTip = BtnResetSat.ToolTip = BtnResetContr.ToolTip = this.T(Lingua.ResetValore);
            // `string.Format` puts the slot number, 1 or 2, into the translated template. A
            // template reading "Memory {0}" gives "Memory 1" and "Memory 2". The template may only
            // use the `{0}` placeholder; a higher index makes `string.Format` throw
            // `FormatException`.
            BtnMemColore1.ToolTip = string.Format(this.T(Lingua.MemColore), 1); BtnMemColore2.ToolTip = string.Format(this.T(Lingua.MemColore), 2);
            // The save-slot tooltips follow the same `{0}` pattern, with `MemColoreSalva` as the
            // template.
            BtnMemColore1Salva.ToolTip = string.Format(this.T(Lingua.MemColoreSalva), 1);
            BtnMemColore2Salva.ToolTip = string.Format(this.T(Lingua.MemColoreSalva), 2);
            BtnResetLogoQr.ToolTip = this.T(Lingua.ResetLogoQr);
            // `AggiornaWbLabel` is the last step, so the white-balance label is written after
            // every other text has been set.
            AggiornaWbLabel();
        }
    }
}
