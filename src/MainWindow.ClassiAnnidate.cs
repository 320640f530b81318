/*
 * Nested helper classes of MainWindow. Each one captures a few values plus, in most cases, an
 * Owner window reference, so that later work can act on the window's fields and controls. That
 * later work includes dispatcher callbacks, timer ticks, routed event handlers and background
 * tasks. Render builds a before/after wipe video from two images. Other classes update and persist
 * the print counter, apply prompt pack syncs, load thumbnails and camera lists, and compare
 * captured generation numbers with window counters to drop stale results. Work started off the UI
 * thread returns to it through Owner.Dispatcher before touching controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth;

public partial class MainWindow : System.Windows.Window
{
    private sealed partial class MontaggioPrimaDopo
    {
        /// <summary>
        /// Reads both images, resizes them to one common size and writes a 75-frame, 30 fps MP4.
        /// The first 45 frames (1.5 s) wipe from the original to the styled image, and the last 30
        /// frames (1 s) hold the styled image. It throws if either image cannot be read, if the
        /// size gets too small, or if no codec opens.
        /// </summary>
        internal void Render()
        {
            using (OpenCvSharp.Mat original = Cv2.ImRead(origPath))
            {
                using (OpenCvSharp.Mat styled = Cv2.ImRead(aiPath))
                {
                    if (original.Empty())
                    {
                        throw new Exception(AppConfig.Tr("VideoOriginalImageError"));
                    }
                    if (styled.Empty())
                    {
                        throw new Exception(AppConfig.Tr("VideoOriginalImageError"));
                    }
                    // The output size comes from the styled image only, and the original is
                    // stretched to the same size whatever its aspect ratio.
                    int sourceWidth = styled.Width;
                    int sourceHeight = styled.Height;
                    double scale = 1.0;
                    // Sizes are capped so the longer side is at most 960 pixels. Example:
                    // 1920x1080 gives a scale of 0.5, so the size becomes 960x540.
                    if (Math.Max(sourceWidth, sourceHeight) > 960)
                    {
                        scale = 960.0 / Math.Max(sourceWidth, sourceHeight);
                    }
                    int width = (int)Math.Round(sourceWidth * scale);
                    int height = (int)Math.Round(sourceHeight * scale);
                    // Both sides are rounded down to multiples of 16. In the 960x540 example the
                    // height drops to 528 because 540 % 16 = 12.
                    width -= width % 16;
                    height -= height % 16;
                    // The check runs after the multiple-of-16 rounding, so a side below 64 in the
                    // source, or one that rounds below 64, is rejected.
                    if (width < 64 || height < 64)
                    {
                        throw new Exception(AppConfig.Tr("VideoMinSizeError"));
                    }
                    using (OpenCvSharp.Mat before = new OpenCvSharp.Mat())
                    {
                        using OpenCvSharp.Mat after = new OpenCvSharp.Mat();
                        Cv2.Resize(original, before, new OpenCvSharp.Size(width, height), 0, 0, InterpolationFlags.Area);
                        Cv2.Resize(styled, after, new OpenCvSharp.Size(width, height), 0, 0, InterpolationFlags.Area);
                        if (!string.IsNullOrWhiteSpace(watermarkText))
                        {
                            // The label is drawn on both resized images before any frame is built,
                            // so every frame carries it.
                            MainWindow.DisegnaEtichetta(before, watermarkText);
                            MainWindow.DisegnaEtichetta(after, watermarkText);
                        }
                        int totalFrames = 75;
                        // The output folder must exist before VideoWriter can create the file.
                        Directory.CreateDirectory(Path.GetDirectoryName(outMp4Path));
                        VideoWriter writer = null;
                        int codec = 0;
                        (string, int)[] codecs = new (string, int)[]
                        {
                            ("VideoCodecH264Av1", VideoWriter.FourCC('a', 'v', 'c', '1')),
                            ("VideoCodecH264", VideoWriter.FourCC('H', '2', '6', '4')),
                            ("VideoCodecMp4v", VideoWriter.FourCC('m', 'p', '4', 'v'))
                        };
                        // Codecs are tried in array order and the first writer that opens is kept.
                        // A writer that fails is released, and any partial file it may have
                        // created is deleted. Errors during that delete are ignored so the next
                        // codec can still be tried.
                        for (int i = 0; i < codecs.Length; i++)
                        {
                            int candidate = codecs[i].Item2;
                            VideoWriter attempt = new VideoWriter(outMp4Path, (FourCC)candidate, 30, new OpenCvSharp.Size(width, height));
                            if (attempt.IsOpened())
                            {
                                writer = attempt;
                                codec = candidate;
                                break;
                            }
                            attempt.Release();
                            try
                            {
                                if (File.Exists(outMp4Path))
                                {
                                    File.Delete(outMp4Path);
                                }
                            }
                            catch
                            {
                            }
                        }
                        if (writer == null)
                        {
                            throw new Exception(AppConfig.Tr("VideoWriterOpenError"));
                        }
                        // The FourCC integer is logged as four characters, lowest byte first.
                        AppLogger.Info($"VideoSelectedCodecPre{codec}VideoSelectedCodecMid{(char)(codec & 255)}{(char)((codec >> 8) & 255)}{(char)((codec >> 16) & 255)}{(char)((codec >> 24) & 255)}VideoSelectedCodecPost");
                        OpenCvSharp.Mat frame = new OpenCvSharp.Mat();
                        try
                        {
                            // t runs from 0 to 1 over 45 frames, and split follows a cubic
                            // ease-in-out curve. fg=0 gives split 0, which shows only the
                            // original. fg=22 gives t=0.5, so split = width/2. fg=44 gives split =
                            // width, which shows only the styled image.
                            for (int fg = 0; fg < 45; fg++)
                            {
                                double t = fg / 44.0;
                                int split = (int)Math.Round((t < 0.5 ? 4.0 * t * t * t : 1.0 - Math.Pow(-2.0 * t + 2.0, 3.0) / 2.0) * width);
                                // Each frame starts as a full copy of the styled image. The region
                                // right of split is then overwritten with the original, so the
                                // styled image is revealed from left to right.
                                after.CopyTo(frame);
                                if (split < width)
                                {
                                    OpenCvSharp.Rect region = new OpenCvSharp.Rect(split, 0, width - split, height);
                                    before[region].CopyTo(frame[region]);
                                }
                                // The divider is drawn only while both images are visible, which
                                // leaves the first and last wipe frames clean.
                                if (split > 0 && split < width)
                                {
                                    // A 6-pixel white bar is centred on split and clamped so it
                                    // never leaves the frame at either edge.
                                    int lineX = Math.Max(0, Math.Min(width - 6, split - 3));
                                    Cv2.Rectangle(frame, new OpenCvSharp.Rect(lineX, 0, 6, height), new Scalar(255.0, 255.0, 255.0), -1);
                                    Cv2.Rectangle(frame, new OpenCvSharp.Rect(Math.Max(0, lineX - 3), 0, CorniciRecentiMax, height), new Scalar(255.0, 220.0, 200.0), 1);
                                }
                                writer.Write(frame);
                                // Progress is counted over all 75 frames, so the wipe ends at 60
                                // percent. Example: (44 + 1) * 100 / 75 = 60.
                                progress?.Report((int)((fg + 1) * 100.0 / totalFrames));
                            }
                            // The hold frames reuse the final styled image, which completes the
                            // progress at 100 percent.
                            for (int fl = 0; fl < 30; fl++)
                            {
                                writer.Write(after);
                                progress?.Report((int)((45 + fl + 1) * 100.0 / totalFrames));
                            }
                            // Releasing the writer finalises the MP4 before Render returns.
                            writer.Release();
                            writer.Dispose();
                            return;
                        }
                        finally
                        {
                            // The working frame is disposed whether writing succeeded or threw.
                            if (frame != null) frame.Dispose();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Decides which video files a cleanup pass may delete.
    /// </summary>
    private sealed class OldVideoFilter
    {
        public DateTime limite;
        public HashSet<string> attivi;

        internal bool IsRemovable(FileInfo file)
        {
            // A file qualifies only if its UTC write time is earlier than limite, its full path is
            // not in attivi, and its name does not start with the working prefix in any letter
            // case. limite must therefore be a UTC time. Path matching follows the comparer the
            // set was built with.
            return file.LastWriteTimeUtc < limite && !attivi.Contains(file.FullName) && !file.Name.StartsWith("AiVideoWorkingPrefix", StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class PrintCountUpdate
    {
        public int copie;
        public MainWindow Owner;

        /// <summary>
        /// Adds copie to the running print total and lowers the pending request count by the same
        /// amount, never below zero. Example: 2 requested and 3 printed leaves 0. The total is then
        /// saved as plain text.
        /// </summary>
        internal void Apply()
        {
            Owner._contatoreStampe = Owner._contatoreStampe + copie;
            Owner._copieRichieste = Math.Max(0, Owner._copieRichieste - copie);
            Owner.AggiornaContatoriStatistiche();
            try
            {
                File.WriteAllText(MainWindow.PrintCountFile, Owner._contatoreStampe.ToString());
            }
            catch (Exception ex)
            {
                // A failed write is only logged, and the in-memory counter keeps the new total.
                AppLogger.Silent("PrintCounterWriteFailed", ex);
            }
        }
    }

    /// <summary>
    /// Carries a message and title so an error overlay can be shown later, through a callback, on
    /// the window.
    /// </summary>
    private sealed class MessageRequest
    {
        public string msg;
        public string titolo;
        public MainWindow Owner;

        internal void Show()
        {
            Owner.MostraOverlayErrore(msg, titolo);
        }
    }

    private sealed class PreviewFrameUpdate
    {
        public WriteableBitmap wb;
        public MainWindow Owner;

        /// <summary>
        /// Assigns the new preview bitmap only for the non-WinRT camera path, only while the
        /// shooting page is visible, and only when the source actually changes, so an unchanged
        /// bitmap is not reassigned.
        /// </summary>
        internal void Apply()
        {
            if (!Owner._useWinRtCamera && Owner.PageScatto.Visibility == Visibility.Visible && Owner.SchermoVideo.Source != wb)
            {
                Owner.SchermoVideo.Source = wb;
            }
            if (!Owner._useWinRtCamera)
            {
                // The FPS flag is raised for every delivered frame on this path, even while the
                // page is hidden.
                Owner._fpsPending = true;
            }
        }
    }

    private sealed class PromptPackSync
    {
        public int packNum;
        public MainWindow Owner;

        /// <summary>
        /// Sync runs asynchronously first. The result is then applied on the UI thread with a
        /// blocking Invoke.
        /// </summary>
        internal async Task SyncAsync()
        {
            PromptSyncService.PromptItem[] items = await PromptSyncService.SincronizzaAsync(packNum, Owner._chiaveLicenza);
            Owner.Dispatcher.Invoke(() =>
            {
                try
                {
                    Owner.AggiornaBottoniPack();
                }
                catch
                {
                }
                // The pack buttons are refreshed even when sync returned nothing. A null result leaves
                // the current prompts untouched.
                if (items == null)
                {
                    return;
                }
                // The items are applied only if the user is still on the synced pack when the
                // callback runs.
                if (Owner._packCorrente == packNum)
                {
                    Owner.ApplicaCachedItems(items, packNum);
                    Owner.CaricaAnteprimeAI(packNum);
                }
                // Pack 0 shows favourites, so any completed sync refreshes them from cache. When
                // packNum is 0, both branches run.
                if (Owner._packCorrente == 0)
                {
                    Owner.AggiornaPreferitiDaCache();
                    Owner.CaricaAnteprimeAI(0);
                }
            });
        }
    }

    private sealed class OnlineStatusUpdate
    {
        public bool online;
        public MainWindow Owner;

        internal void Apply()
        {
            Owner.AggiornaStatoInternet(online);
        }
    }

    private sealed class ToastRemoval
    {
        public Grid root;
        public TextBlock toast;
        public DispatcherTimer t;

        /// <summary>
        /// Removes the toast on the first tick and stops the timer, so the removal happens once.
        /// The timer is stopped even if the removal throws.
        /// </summary>
        internal void OnTick(object sender, EventArgs e)
        {
            try
            {
                root.Children.Remove(toast);
            }
            catch
            {
            }
            t.Stop();
        }
    }

    private sealed class ImageCompressor
    {
        public string filePath;

        /// <summary>
        /// Produces JPEG bytes of the image, with the longer side capped at 2048 and a size target
        /// of 3 MiB.
        /// </summary>
        internal byte[] Encode()
        {
            using (OpenCvSharp.Mat image = Cv2.ImRead(filePath))
            {
                if (image.Empty())
                {
                    throw new Exception(AppConfig.Tr("VideoOriginalImageError"));
                }
                // Example: 4096x3072 gives a scale of 0.5, which resizes to 2048x1536. Smaller
                // images keep a scale of 1 and are not resized.
                double scale = Math.Min(1.0, 2048.0 / Math.Max(image.Width, image.Height));
                if (scale < 1.0)
                {
                    Cv2.Resize(image, image, new OpenCvSharp.Size((int)Math.Round(image.Width * scale), (int)Math.Round(image.Height * scale)), 0, 0, InterpolationFlags.Area);
                }
                int quality = 85;
                byte[] encoded;
                // Quality starts at 85 and drops by 8 on each pass while the output exceeds
                // 3145728 bytes (3 MiB). The passes try 85, 77, 69, 61, 53 and 45, then stop when
                // quality reaches 37. The last encoding is returned even if it is still over the
                // limit.
                do
                {
                    Cv2.ImEncode(".jpg", image, out encoded, new ImageEncodingParam(ImwriteFlags.JpegQuality, quality));
                    quality -= 8;
                } while (encoded.Length > 3145728L && quality >= 40);
                return encoded;
            }
        }
    }

    private sealed class ThumbnailLoad
    {
        public string path;
        public int larghezza;
        public MainWindow Owner;
        public string key;
        public Func<bool> ancoraValido;
        public System.Windows.Controls.Image target;

        /// <summary>
        /// The thumbnail is loaded on the calling thread, and the cache and image control are
        /// updated later on the UI thread.
        /// </summary>
        internal void Load()
        {
            BitmapImage bmp = BitmapHelper.CaricaThumbnail(path, larghezza);
            Owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (bmp != null)
                {
                    // A loaded bitmap is cached under key even when its target is no longer
                    // wanted, so a later request can reuse it.
                    Owner._thumbCache[key] = bmp;
                }
                // ancoraValido is checked at dispatch time, so a thumbnail that finishes after its
                // view has changed is not shown. A failed load sets the source to null when the
                // target is still valid.
                if (ancoraValido())
                {
                    target.Source = bmp;
                }
            }));
        }
    }

    private sealed class FrameClickHandler
    {
        public int idx;
        public MainWindow Owner;

        /// <summary>
        /// Toggles the favourite state of the frame at the captured index.
        /// </summary>
        internal void OnClick(object sender, RoutedEventArgs e)
        {
            Owner.ToggleGestPref(idx);
        }
    }

    private sealed class BrowserGeneration
    {
        public int gen;
        public MainWindow Owner;

        /// <summary>
        /// True only while no newer browser build has advanced the window's counter. Callbacks from
        /// an older build use this to discard their results.
        /// </summary>
        internal bool IsCurrent()
        {
            return gen == Owner._gestBrowserGen;
        }
    }

    private sealed class PreferredGeneration
    {
        public int gen;
        public MainWindow Owner;

        /// <summary>
        /// Same stale check as above, but against the favourites generation counter.
        /// </summary>
        internal bool IsCurrent()
        {
            return gen == Owner._gestPrefGen;
        }
    }

    private sealed class PreferredItemHandlers
    {
        public int idx;
        public PreferredGeneration Generation;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            Generation.Owner.SelezionaSlotGestione(idx);
        }

        /// <summary>
        /// The event is marked handled before removal so the enclosing item's click, which selects
        /// the slot, does not also run.
        /// </summary>
        internal void OnInnerClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            Generation.Owner.RimuoviPreferito(idx);
        }
    }

    private sealed class VideoFolderCheck
    {
        public string dir;
        public MainWindow Owner;

        internal bool HasFile(int id)
        {
            // Looks for a file named from the id followed by a fixed suffix inside dir.
            return File.Exists(Path.Combine(dir, $"{id}VideoPreferredCorniceId0Html"));
        }

        /// <summary>
        /// Each tick re-evaluates the create-video button.
        /// </summary>
        internal void OnTick(object sender, EventArgs e)
        {
            Owner.AggiornaPulsanteCreaVideo();
        }
    }

    private sealed class VideoSlotHandler
    {
        public MainWindow Owner;
        public int n;

        internal void Select(RoutedEventArgs e)
        {
            e.Handled = true;
            // The captured slot number is turned into its current position in the slot list. A
            // slot that is not in the list gives -1. The event is marked handled so outer elements
            // do not react as well.
            Owner.SelezionaVideoAnteprima(Owner._antVideoSlot.IndexOf(n));
        }

        /// <summary>
        /// Touch and mouse input share the same selection path.
        /// </summary>
        internal void OnTouch(object sender, TouchEventArgs e)
        {
            Select(e);
        }

        internal void OnMouse(object sender, MouseButtonEventArgs e)
        {
            Select(e);
        }
    }

    private sealed class VideoFramesLoader
    {
        public string video;

        /// <summary>
        /// Reads the video's frames and stores them in the shared static field. It returns the same
        /// list that was stored.
        /// </summary>
        internal List<byte[]> Load()
        {
            return MainWindow._attVideoFotogrammi = MainWindow.LeggiFotogrammiVideo(video);
        }
    }

    private sealed class VideoFramesPreloader
    {
        public string video;

        /// <summary>
        /// Same read-and-store into the shared static field as the loader above.
        /// </summary>
        internal List<byte[]> Load()
        {
            return MainWindow._attVideoFotogrammi = MainWindow.LeggiFotogrammiVideo(video);
        }
    }

    private sealed class CameraListLoader
    {
        public MainWindow Owner;
        public string selezionePrec;

        /// <summary>
        /// Reads the WinRT camera list and rebuilds the OpenCV index maps. The combo box is then
        /// filled on the UI thread. Any failure is logged and the combo shows a single no-cameras
        /// entry. Failures while showing that entry are ignored.
        /// </summary>
        internal async Task LoadAsync()
        {
            try
            {
                Owner._camereWinRt = await WinRtCameraService.LeggiCamereAsync();
                CameraService.RicostruisciMappeIndiciOpenCv();
                await Owner.Dispatcher.InvokeAsync(new Action(FillCombo));
            }
            catch (Exception ex)
            {
                AppLogger.Warn("SetupWinrtReadFailedPost" + ex.Message);
                try
                {
                    await Owner.Dispatcher.InvokeAsync(new Action(ShowNoCameras));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Must run on the UI thread because it edits the combo box.
        /// </summary>
        internal void FillCombo()
        {
            Owner.CmbFotocamere.Items.Clear();
            // With no cameras, the combo stays empty and the access check is started in the
            // background.
            if (Owner._camereWinRt.Count == 0)
            {
                Owner._cameraDisponibile = false;
                Task.Run(new Func<Task>(CheckAccessAsync));
                Owner.AggiornaBarraPronto();
                return;
            }
            Owner._cameraDisponibile = true;
            // The list has a fixed first entry, then one entry per camera, then a fixed last
            // entry. Example: two cameras give four items.
            Owner.CmbFotocamere.Items.Add("SetupBuiltinDrivers");
            for (int i = 0; i < Owner._camereWinRt.Count; i++)
            {
                InfoCamera camera = Owner._camereWinRt[i];
                string label;
                if (!camera.IsInsta360)
                {
                    label = $"{camera.Nome}SetupGeneric{i}]";
                }
                else
                {
                    label = $"{camera.Nome}SetupDriveGeneric{i}]";
                }
                Owner.CmbFotocamere.Items.Add(label);
                AppLogger.Info($"SetupDriveNamePre{i}SetupDriveBrio{camera.IsBrio}SetupDrivePocket3{camera.IsPocket3}SetupDriveInsta360{camera.IsInsta360}SetupDriveNamePost{camera.Nome}SetupDriveNamePost2");
            }
            Owner.CmbFotocamere.Items.Add("SetupDetectionBuiltin");
            // By default the first camera (index 1) is selected. Since this point is reached only
            // with at least one camera, Count is always above 1 here.
            int selected = Owner.CmbFotocamere.Items.Count > 1 ? 1 : 0;
            // The preferred camera is the previous selection, unless that is empty or the fixed
            // first entry. Otherwise it is the trimmed contents of the last-camera file, and if
            // that file is missing, the auto-mode string.
            string wanted = !string.IsNullOrEmpty(selezionePrec) && selezionePrec != "SetupBuiltinDrivers" ? selezionePrec : File.Exists(MainWindow.LastCameraFile) ? File.ReadAllText(MainWindow.LastCameraFile).Trim() : "SetupAutoMode";
            if (!string.IsNullOrEmpty(wanted))
            {
                for (int j = 0; j < Owner.CmbFotocamere.Items.Count; j++)
                {
                    // Matching is by substring, and the first matching item wins. An empty value
                    // read from the file skips the search and keeps the default.
                    if (Owner.CmbFotocamere.Items[j]?.ToString()?.Contains(wanted) ?? false)
                    {
                        selected = j;
                        break;
                    }
                }
            }
            Owner.CmbFotocamere.SelectedIndex = selected;
            Owner.AggiornaComboRisoluzione();
            Owner.AggiornaBarraPronto();
            Owner.AggiornaControlliCamera();
        }

        /// <summary>
        /// Queries camera access denial off the UI thread, then hands the result to
        /// EsitoAccessoCamera on the UI thread.
        /// </summary>
        internal async Task CheckAccessAsync()
        {
            EsitoAccessoCamera state = new EsitoAccessoCamera();
            state.Loader = this;
            state.denied = await WinRtCameraService.IsCameraAccessDeniedAsync(null);
            await Owner.Dispatcher.InvokeAsync(new Action(state.MostraEsitoAccesso));
        }

        /// <summary>
        /// Marks the camera unavailable and shows one translated placeholder entry, which stays
        /// selected.
        /// </summary>
        internal void ShowNoCameras()
        {
            Owner._cameraDisponibile = false;
            Owner.CmbFotocamere.Items.Clear();
            Owner.CmbFotocamere.Items.Add(Owner.Traduci("SetupNoCamerasDriverDefault"));
            Owner.CmbFotocamere.SelectedIndex = 0;
            Owner.AggiornaBarraPronto();
        }
    }

    private sealed partial class EsitoAccessoCamera
    {
        /// <summary>
        /// Whether camera access was reported as denied, along with the loader that requested the
        /// check.
        /// </summary>
        public bool denied;
        public CameraListLoader Loader;
    }
}
