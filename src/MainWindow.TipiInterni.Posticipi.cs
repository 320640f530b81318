/*
 * Holds small nested data types used by the main window, together with a set of delayed-start
 * helpers. ConfermaPosa ends a pose preview and then either moves on to the next strip pose or
 * shows the result. Each Posticipa method waits a fixed time and then runs one follow-up step,
 * several of them through the Dispatcher so that step runs on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using OpenCvSharp;
using Window = System.Windows.Window;
using Photobooth.Dialogs;
using Photobooth.Services;
using QRCoder;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace Photobooth;

public partial class MainWindow : Window
{
    private sealed partial record InfoDiscoEvento
    {
        public DateTime? Prima { get; init; }
        public DateTime? Ultima { get; init; }
        public List<string> Ultime { get; init; }

        /// <summary>
        /// Lets callers unpack an instance in this fixed order, for example var (foto, bytes,
        /// prima, ultima, ultime) = info.
        /// </summary>
        public void Deconstruct(out int foto, out long bytes, out DateTime? prima, out DateTime? ultima, out List<string> ultime)
        {
            foto = Foto;
            bytes = Bytes;
            prima = Prima;
            ultima = Ultima;
            ultime = Ultime;
        }
    }

    private sealed record MacchinaRegistrata(string MachineId, string MachineName, string UltimoAccesso);

    private sealed class GalleriaVoce
    {
        public string Rep = apa.bgt.J();
        public DateTime When;
        public List<string> Versioni = new List<string>();
        /// <summary>
        /// Uses a case-insensitive comparer, so names differing only in letter case count once;
        /// "A.jpg" and "a.JPG" are the same entry.
        /// </summary>
        public HashSet<string> ConVideo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool Caricata;
    }

    private sealed record UploadTarget(string UploadUrl, string QrUrl, string Disposition);

    private async void ConfermaPosa()
    {
        // The post-capture timer and the redo and preview overlays are cleared whichever branch
        // follows.
        _postSecondTimer.Stop();
        BtnRedoLarge.Visibility = Visibility.Collapsed;
        OverlayRedo.Visibility = Visibility.Collapsed;
        TxtPreviewInfo.Visibility = Visibility.Collapsed;
        // Strip mode needs NumPose captured poses; with NumPose 4 and two mats stored, the next
        // pose is prepared and the result waits. Single-shot mode or a full strip falls through to
        // the result.
        if (_session.IsStripMode && _session.PoseMats.Count < _session.NumPose)
        {
            PreparaProssimaPosa();
            return;
        }
        await MostraRisultatoAsync(false);
    }

    private async Task PosticipaAggiornamentoAsync()
    {
        try
        {
            // The delay does not block the UI thread, and only the follow-up call is marshalled
            // with Dispatcher.Invoke. A failure in either step is logged silently rather than
            // rethrown.
            await Task.Delay(3000);
            Dispatcher.Invoke(ProponiArchiviazioneStorico);
        }
        catch (Exception ex)
        {
            AppLogger.Silent(apa.bgt.adr(), ex);
        }
    }

    private async Task PosticipaRipristinoAsync()
    {
        try
        {
            await Task.Delay(1500);
            Dispatcher.Invoke(AvviaRipristinoUltimaModalita);
        }
        catch (Exception ex)
        {
            AppLogger.Silent(apa.bgt.adS(), ex);
        }
    }

    private async void AvviaInBackground()
    {
        await DelayedRefreshAsync();
    }

    private async Task PosticipaVerificaAsync()
    {
        // With no try/catch here, an exception from the delayed check ends up in the returned
        // task.
        await Task.Delay(2000);
        await ControllaLicenzaBackgroundAsync();
    }

    private async Task PosticipaControlloAsync()
    {
        await Task.Delay(3000);
        await RicontrollaLicenzaAsync();
    }

    private async Task PosticipaAggiornamentoUiAsync()
    {
        await Task.Delay(4000);
        // InvokeAsync queues the interface refresh, and the await completes once it has run.
        await Dispatcher.InvokeAsync(AggiornaInterfaccia);
    }
}
