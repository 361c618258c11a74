/*
 * Runs the main soundboard window: twenty slots, each backed by an audio file in the clips folder,
 * that record from a chosen capture device and play back to two outputs at once. Holding a press
 * past 220 ms starts recording into a WAV file, and releasing stops it; a background task then
 * encodes the WAV to MP3. A short tap plays the clip, or stops it if it is already playing. Mouse
 * presses, keyboard hotkeys and remote commands all drive the same shared fields, _slotCapture,
 * _recordingSlotIndex, _isPlaying and _currentlyPlayingSlot, which UpdateSlotVisual and
 * GetCurrentState read to draw tiles and report state to remote clients. Device choices, the clips
 * folder and per-slot labels, colours and hotkeys persist in a JSON settings file. Deleted clips
 * are moved to a trash folder that is purged after 90 days.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Threading;

using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Solnevex.Remote;

namespace Solnevex
{
    public partial class MainWindow : Window, IRemoteCommandHandler
    {
        // ---- IRemoteCommandHandler implementation ----
        public void RemoteBeginRecording(int slotIndex)
        {
            // Slot indices are 1-based everywhere, so valid values run from 1 to the button count;
            // anything outside that range is ignored.
            if (slotIndex < 1 || slotIndex > _slotButtons.Count) return;
            if (SlotHasClipOnDisk(slotIndex)) return; // one clip per slot
            if (_slotCapture != null) return; // already recording
            _recordingSlotIndex = slotIndex;
            // Unlike the mouse and hotkey paths, a remote start begins recording at once, with no
            // hold delay.
            BeginRecording(slotIndex);
            UpdateSlotVisual(_slotButtons[slotIndex - 1]);
            // UpdateSlotVisual does not broadcast on its own, so the new recording state is pushed
            // to remote clients here.
            NotifyRemoteClients();
        }

        public void RemoteEndRecording()
        {
            if (_slotCapture == null) return;
            // EndRecording refreshes all tiles, which also broadcasts state, so no extra notify is
            // needed.
            EndRecording();
        }

        public void RemotePlaySlot(int slotIndex)
        {
            if (slotIndex < 1 || slotIndex > _slotButtons.Count) return;

            // Acts as a toggle: a second play command for the slot already playing stops it. A
            // play command for an empty slot does nothing but still rebroadcasts state.
            if (_isPlaying && _currentlyPlayingSlot == slotIndex)
            {
                StopPlayback();
            }
            else if (File.Exists(GetSlotPath(slotIndex)))
            {
                PlaySlot(slotIndex);
            }

            UpdateAllSlotVisuals();
        }

        public void RemoteStopPlayback()
        {
            StopPlayback();
            UpdateAllSlotVisuals();
        }

        public bool RemoteDeleteSlot(int slotIndex)
        {
            if (slotIndex < 1 || slotIndex > _slotButtons.Count) return false;
            // Playback is stopped first, even for an empty or different slot, so no reader keeps
            // the clip file open while it is moved.
            StopPlayback();

            if (!File.Exists(GetSlotPath(slotIndex)))
                return false;

            // The file is moved rather than deleted; TrySoftDelete also turns delete mode off.
            var deleted = TrySoftDelete(slotIndex);
            UpdateAllSlotVisuals();
            return deleted;
        }

        public SoundboardState GetCurrentState()
        {
            // Null means "nothing". RecordingSlot is set only while a capture exists, and
            // PlayingDurationMs only when a positive clip length is known; for example, a
            // 3.5-second clip reports 3500.
            var state = new SoundboardState
            {
                RecordingSlot = _slotCapture != null ? _recordingSlotIndex : null,
                PlayingSlot = _isPlaying ? _currentlyPlayingSlot : null,
                PlayingDurationMs = (_isPlaying && _playbackDuration.TotalMilliseconds > 0)
                    ? _playbackDuration.TotalMilliseconds
                    : null
            };

            foreach (var s in _slotButtons)
            {
                // HasClip checks the disk on each call, so a WAV still awaiting MP3 conversion
                // already counts as a clip.
                state.Slots.Add(new SlotState
                {
                    Index = s.Index1Based,
                    Label = s.Label,
                    ColorHex = s.ColorHex,
                    HasClip = SlotHasClipOnDisk(s.Index1Based)
                });
            }
            return state;
        }
        // ---- Settings model ----
        private sealed class SlotSettings
        {
            /// <summary>
            /// Stored form of one slot's customisation; only slots with a non-blank label, colour
            /// or hotkey are written.
            /// </summary>
            public int Index { get; set; }
            public string Label { get; set; } = "";
            public string Color { get; set; } = "";
            public string Hotkey { get; set; } = "";
        }

        /// <summary>
        /// Root object of settings.json. Any property may be missing, and LoadSettings and
        /// RefreshDevices treat null or blank as "not set".
        /// </summary>
        private sealed class AppSettings
        {
            public string? ClipsFolder { get; set; }
            /// <summary>
            /// The monitor output is saved by both endpoint ID and friendly name; the ID is tried
            /// first when restoring.
            /// </summary>
            public string? MonitorOutputDeviceId { get; set; }
            public string? MonitorOutputFriendlyName { get; set; }
            public string? ChatSourceFriendlyName { get; set; }
            /// <summary>
            /// The send output is matched only by DirectSound description text, compared
            /// case-insensitively after trimming.
            /// </summary>
            public string? SendOutputDescription { get; set; }
            public List<SlotSettings>? Slots { get; set; }
        }

        /// <summary>
        /// Saving writes indented JSON. Loading uses default options, so property names must match
        /// case exactly, as they do when this class wrote them.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Tests the path that GetSlotPath resolves, meaning the slot's MP3 or else its WAV.
        /// </summary>
        private bool SlotHasClipOnDisk(int idx) => File.Exists(GetSlotPath(idx));

        /// <summary>
        /// Re-selects the saved monitor device by name for up to 24 ticks of 250 ms, about six
        /// seconds, refreshing the device list after each miss.
        /// </summary>
        private void StartMonitorRestoreEnforcer()
        {
            // This counter is captured by the tick lambda; each call creates a fresh timer and a
            // fresh counter.
            int tries = 0;
            // Stopping any previous enforcer keeps only one such timer running.
            _monitorRestoreEnforcer?.Stop();
            _monitorRestoreEnforcer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _monitorRestoreEnforcer.Tick += (_, _) =>
            {
                tries++;

                try
                {
                    var current = (MonitorOutputCombo.SelectedItem as DeviceItem)?.Device?.FriendlyName ?? "";
                    var wanted = (_settings.MonitorOutputFriendlyName ?? "").Trim();

                    // Stops as soon as the combo already shows the wanted name. With no saved name
                    // it never matches, so it just refreshes until the tick limit.
                    if (!string.IsNullOrWhiteSpace(wanted) &&
                        current.Trim().Equals(wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        _monitorRestoreEnforcer.Stop();
                        return;
                    }

                    // RefreshDevices rebuilds ItemsSource and may already select the saved device
                    // by ID or name.
                    RefreshDevices();

                    // ItemsSource is a List<DeviceItem>, which matches IEnumerable<object> through
                    // covariance.
                    if (!string.IsNullOrWhiteSpace(wanted) &&
                        MonitorOutputCombo.ItemsSource is System.Collections.Generic.IEnumerable<object> enumerable)
                    {
                        foreach (var item in enumerable)
                        {
                            if (item is DeviceItem mi &&
                                mi.FriendlyName.Trim().Equals(wanted, StringComparison.OrdinalIgnoreCase))
                            {
                                // Assigning SelectedItem here fires
                                // MonitorOutputCombo_SelectionChanged, which saves the chosen
                                // device's ID and name again.
                                MonitorOutputCombo.SelectedItem = mi;
                                _monitorRestoreEnforcer.Stop();
                                return;
                            }
                        }
                    }
                }
                catch
                {
                    // ignore and keep trying briefly
                }

                // The limit is checked only after a failed attempt, so the 24th tick is the last.
                if (tries >= 24) _monitorRestoreEnforcer.Stop();
            };
            _monitorRestoreEnforcer.Start();
        }

        /// <summary>
        /// Settings live per user under the roaming application-data folder.
        /// </summary>
        private static string SettingsPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solnevex", "settings.json");

        // Glow colors
        private readonly Brush _recordGlow = new SolidColorBrush(Color.FromRgb(255, 80, 100));
        private readonly Brush _playGlow = new SolidColorBrush(Color.FromRgb(0, 230, 180));
        /// <summary>
        /// Idle border. A custom tile colour replaces it only while the slot is neither recording
        /// nor playing.
        /// </summary>
        private readonly Brush _normalBorder = new SolidColorBrush(Color.FromRgb(58, 68, 104));

        /// <summary>
        /// -1 means nothing is playing; otherwise this holds a 1-based slot index and is kept in
        /// step with _isPlaying.
        /// </summary>
        private int _currentlyPlayingSlot = -1;
        private AppSettings _settings = new();

        /// <summary>
        /// Used whenever the saved clips folder is blank, missing on disk, or the settings cannot
        /// be read.
        /// </summary>
        private readonly string _defaultClipsFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Solnevex", "Clips");

        /// <summary>
        /// Soft-deleted clips are moved here under a timestamped name and removed after 90 days,
        /// checked at startup.
        /// </summary>
        private readonly string _trashFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Solnevex", "Trash");

        private string _clipsFolder = "";

        /// <summary>
        /// Clip files use two-digit indices, for example slot07.mp3, which fits this count.
        /// </summary>
        private const int SlotCount = 20;
        private readonly List<SlotButton> _slotButtons = new();

        /// <summary>
        /// When true, the next slot release moves that slot's clip to trash instead of playing or
        /// recording.
        /// </summary>
        private bool _deleteArmed = false;
        private DispatcherTimer? _trashFlashTimer = null;
        private bool _trashFlashOn = false;

        /// <summary>
        /// The slot being recorded or about to be. It counts as recording only while _slotCapture
        /// is non-null.
        /// </summary>
        private int? _recordingSlotIndex = null;
        /// <summary>
        /// A press must last this long before recording starts; shorter presses are treated as
        /// taps.
        /// </summary>
        private readonly TimeSpan _holdThreshold = TimeSpan.FromMilliseconds(220);
        private DispatcherTimer? _holdTimer = null;
        /// <summary>
        /// Cleared on mouse release, so a pending hold timer that fires afterwards does nothing.
        /// </summary>
        private bool _pressedStillDown = false;
        /// <summary>
        /// Guards the mouse and hotkey press and release handlers that read and change the
        /// recording fields.
        /// </summary>
        private readonly object _recordLock = new object();

        // device state
        private DispatcherTimer? _monitorRestoreEnforcer;
        private bool _isPlaying;
        /// <summary>
        /// True while RefreshDevices rebuilds the combo boxes, so their SelectionChanged handlers
        /// skip saving.
        /// </summary>
        private bool _isInitializingDevices;
        private MMDeviceEnumerator? _deviceEnumerator;

        // routing graph
        private WasapiCapture? _chatCapture;
        private WasapiOut? _monitorOut;
        /// <summary>
        /// Bridges capture callbacks and the monitor output, holding up to two seconds of audio.
        /// </summary>
        private BufferedWaveProvider? _monitorBuffer;

        // test tone
        private DirectSoundOut? _directSoundOut;
        private DispatcherTimer? _testToneTimer;

        // slot recording
        private WasapiCapture? _slotCapture;
        /// <summary>
        /// The capture callback appends to this writer; ForceCloseRecording closes the writer and
        /// the capture together.
        /// </summary>
        private WaveFileWriter? _slotWriter;

        // slot playback state (monitor + virtual mic)
        private WasapiOut? _monitorPlayer;
        /// <summary>
        /// Playback opens the clip twice, one reader per output, so each device advances its own
        /// position.
        /// </summary>
        private AudioFileReader? _monitorReader;
        private DirectSoundOut? _sendPlayer;
        private AudioFileReader? _sendReader;

        // playback progress bar
        private DispatcherTimer? _playbackProgressTimer;
        private DateTime _playbackStartTime;
        /// <summary>
        /// The progress bar uses wall-clock time since start divided by this length, not the reader
        /// position.
        /// </summary>
        private TimeSpan _playbackDuration;

        // remote
        private RemoteServer? _remoteServer;

        // licensing
        private LicenseService? _licenseService;

        /// <summary>
        /// Order matters: settings load first so the folders use the saved clips path, and slots
        /// are built before saved labels and colours are applied to them.
        /// </summary>
        public MainWindow(LicenseService licenseService)
        {
            _licenseService = licenseService;
            InitializeComponent();
            // Media Foundation must be started before EndRecording encodes MP3 files.
            NAudio.MediaFoundation.MediaFoundationApi.Startup();

            LoadSettings();
            EnsureFolders();
            // Runs once per launch, after EnsureFolders has created the trash folder.
            PurgeTrashOlderThan90Days();

            BuildSlotsGrid();
            ApplySavedSlotCustomizations();

            // Device lists are filled after the grid exists; _isInitializingDevices keeps this
            // first fill from rewriting settings.
            RefreshDevices();
            UpdateAllSlotVisuals();
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            PreviewKeyUp += MainWindow_PreviewKeyUp;

            SetStatus("Ready. Clips: " + _clipsFolder);

            // Re-pin the monitor device a few times after startup so another app
            // can't silently switch it away.
            Loaded += (_, _) =>
            {
                // Both tasks start only after the window has loaded; the licence check runs
                // without being awaited.
                StartMonitorRestoreEnforcer();
                _ = RunBackgroundLicenseValidation();
            };

            // Start remote control server (fire and forget)
            _ = StartRemoteServerAsync();
        }

        private async Task RunBackgroundLicenseValidation()
        {
            // Skips the network check when there is no service or it reports that no validation is
            // due.
            if (_licenseService == null || !_licenseService.NeedsValidation())
            {
                return;
            }

            // Only the second tuple value is used; true means the stored licence must be dropped.
            var (_, invalidate) = await _licenseService.ValidateAsync();

            if (invalidate)
            {
                MessageBox.Show("Your Solnevex license is no longer valid. Please re-activate.",
                    "License Required", MessageBoxButton.OK, MessageBoxImage.Warning);

                var window = new LicenseWindow(_licenseService);
                // The app stays open only if the dialog returns true and reports activation;
                // closing it any other way shuts the app down.
                if (window.ShowDialog() != true || !window.IsActivated)
                {
                    Application.Current.Shutdown();
                }
            }
        }

        private async void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a current licence the button does nothing.
            if (_licenseService?.CurrentLicense == null) return;

            var license = _licenseService.CurrentLicense;
            var maskedKey = MaskLicenseKey(license.LicenseKey);
            var email = string.IsNullOrEmpty(license.Email) ? "" : $"Licensed to: {license.Email}\n";

            var result = MessageBox.Show(
                $"{email}License key: {maskedKey}\nActivated: {license.ActivatedAt:yyyy-MM-dd}\n\nDo you want to deactivate this license?\n(This lets you move your license to another PC)",
                "Solnevex License",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes)
            {
                // Deactivation is awaited, but its outcome is not checked; the app closes either
                // way.
                await _licenseService.DeactivateAsync();
                MessageBox.Show("License deactivated. The app will now close.",
                    "License Deactivated", MessageBoxButton.OK, MessageBoxImage.Information);
                Application.Current.Shutdown();
            }
        }

        private static string MaskLicenseKey(string key)
        {
            // Keys of eight characters or fewer are shown whole. Longer keys keep their first and
            // last four characters; for example, the 14-character key ABCD-1234-WXYZ becomes
            // ABCD...WXYZ.
            if (key.Length <= 8)
            {
                return key;
            }

            return string.Concat(key.AsSpan(0, 4), "...".AsSpan(), key.AsSpan(key.Length - 4));
        }

        private async Task StartRemoteServerAsync()
        {
            try
            {
                // The server is given the dispatcher and listens on port 9876 for HTTP, with
                // WebSocket on the next port.
                _remoteServer = new RemoteServer(this, Dispatcher, 9876);
                await _remoteServer.StartAsync();
                SetStatus("Ready. Remote: " + _remoteServer.HttpUrl);
            }
            catch (Exception)
            {
                // A failed start leaves _remoteServer null, which NotifyRemoteClients and the
                // Remote button treat as "no server".
                _remoteServer = null;
                SetStatus("Ready. (Remote server unavailable)");
            }
        }

        // -------------------------
        // Settings load/save
        // -------------------------
        private void EnsureFolders()
        {
            // CreateDirectory has no effect on folders that already exist, so this can run again
            // after every clips-folder change.
            Directory.CreateDirectory(_clipsFolder);
            Directory.CreateDirectory(_trashFolder);

            var settingsDir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrWhiteSpace(settingsDir))
                Directory.CreateDirectory(settingsDir);
        }

        private void LoadSettings()
        {
            // The default is set first, so every early return or failure leaves a usable folder.
            _clipsFolder = _defaultClipsFolder;

            try
            {
                if (!File.Exists(SettingsPath)) return;

                var json = File.ReadAllText(SettingsPath);
                var loaded = JsonSerializer.Deserialize<AppSettings>(json);
                if (loaded != null)
                {
                    _settings = loaded;
                    // A saved folder that no longer exists falls back to the default, but it stays
                    // recorded in _settings until replaced.
                    if (!string.IsNullOrWhiteSpace(loaded.ClipsFolder) && Directory.Exists(loaded.ClipsFolder))
                        _clipsFolder = loaded.ClipsFolder!;
                    else
                        _clipsFolder = _defaultClipsFolder;
                }
            }
            catch
            {
                // A corrupt or unreadable file keeps the default settings object and the default
                // folder.
                _clipsFolder = _defaultClipsFolder;
            }
        }

        private void SaveSettings()
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsPath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                // The whole settings object is rewritten on each save; failures are swallowed, so
                // a change can silently fail to persist.
                var json = JsonSerializer.Serialize(_settings, _jsonOptions);
                File.WriteAllText(SettingsPath, json);
            }
            catch
            {
                // ignore
            }
        }

        // -------------------------
        // Trash purge
        // -------------------------
        private void PurgeTrashOlderThan90Days()
        {
            try
            {
                Directory.CreateDirectory(_trashFolder);
                // A file's age is judged by its last write time, compared in UTC; only top-level
                // files are considered.
                var cutoffUtc = DateTime.UtcNow.AddDays(-90);

                foreach (var file in Directory.EnumerateFiles(_trashFolder, "*.*", SearchOption.TopDirectoryOnly))
                {
                    // A failure on one file, such as a locked file, skips just that file.
                    try
                    {
                        var fi = new FileInfo(file);
                        if (fi.LastWriteTimeUtc < cutoffUtc)
                            fi.Delete();
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void OpenFolderInExplorer(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // UseShellExecute lets explorer.exe be started by name through the shell; any
                // failure is ignored.
                Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
            }
            catch { }
        }

        private void OpenClipsButton_Click(object sender, RoutedEventArgs e)
            => OpenFolderInExplorer(_clipsFolder);

        private void OpenTrashButton_Click(object sender, RoutedEventArgs e)
            => OpenFolderInExplorer(_trashFolder);

        private void ChooseClipsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Choose where Solnevex saves clip files",
                    UseDescriptionForTitle = true,
                    SelectedPath = _clipsFolder,
                    ShowNewFolderButton = true
                };

                var result = dlg.ShowDialog(); // WinForms Forms dialog
                // Cancel or an empty path leaves the folder unchanged. A new folder is created if
                // missing and saved at once; existing clips are not moved, so slots then read from
                // the new folder.
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                {
                    _clipsFolder = dlg.SelectedPath;
                    _settings.ClipsFolder = _clipsFolder;
                    EnsureFolders();
                    SaveSettings();
                    SetStatus("Clips folder set to: " + _clipsFolder);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Folder picker error");
            }
        }

        // -------------------------
        // Devices
        // -------------------------
        private void RefreshDevices()
        {
            // Set for the whole rebuild and cleared in finally, so SelectionChanged handlers never
            // save selections made here.
            _isInitializingDevices = true;
            try
            {
                // Create the enumerator once
                if (_deviceEnumerator == null)
                {
                    // Reused across refreshes and disposed in OnClosed.
                    _deviceEnumerator = new MMDeviceEnumerator();
                }

                // Counts devices skipped because building their DeviceItem threw while reading
                // properties.
                int errorCount = 0;

                // Enumerate active capture devices.
                var chat = new List<DeviceItem>();
                try
                {
                    foreach (var dev in _deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                    {
                        try { chat.Add(new DeviceItem(dev)); }
                        catch { errorCount++; }
                    }
                }
                catch { }

                // The new list holds new DeviceItem objects, so the old selection is lost; it is
                // restored by name below.
                ChatSourceCombo.ItemsSource = chat;
                ChatSourceCombo.DisplayMemberPath = "Display";

                // Enumerate active render devices.
                var mon = new List<DeviceItem>();
                try
                {
                    foreach (var dev in _deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                    {
                        try { mon.Add(new DeviceItem(dev)); }
                        catch { errorCount++; }
                    }
                }
                catch { }

                // Remember the currently selected device
                string previousName = (MonitorOutputCombo.SelectedItem as DeviceItem)?.FriendlyName?.Trim() ?? "";
                // The previous name is read before the list is replaced, because the replacement
                // drops the selected object.
                MonitorOutputCombo.ItemsSource = mon;
                MonitorOutputCombo.DisplayMemberPath = "Display";

                // DirectSound device list for virtual mic (Voicemod)
                var ds = new List<DsDeviceItem>();
                try
                {
                    // DirectSound devices are listed separately, because the send output plays
                    // through DirectSound by GUID.
                    foreach (var item in DirectSoundOut.Devices)
                    {
                        try { ds.Add(new DsDeviceItem(item)); }
                        catch { errorCount++; }
                    }
                }
                catch { }

                SendOutputCombo.ItemsSource = ds;
                SendOutputCombo.DisplayMemberPath = "Display";

                // This status may be overwritten by the auto-detect message further down.
                if (errorCount > 0)
                    StatusText.Text = $"Status: Skipped {errorCount} device(s) with unreadable properties";

                // --- restore saved CAPTURE selection by name ---
                string savedChatName = _settings.ChatSourceFriendlyName?.Trim() ?? "";
                bool chatSelected = false;
                // The capture device is restored by trimmed friendly name, case-insensitively; if
                // names repeat, the first match wins.
                if (!string.IsNullOrWhiteSpace(savedChatName))
                {
                    var matchByName = chat.FirstOrDefault(d =>
                        string.Equals(d.FriendlyName.Trim(), savedChatName, StringComparison.OrdinalIgnoreCase));
                    if (matchByName != null)
                    {
                        ChatSourceCombo.SelectedItem = matchByName;
                        chatSelected = true;
                    }
                }
                bool autoDetectChatSource = false;
                // With no saved match, a capture device whose name contains both substrings tested
                // below is picked automatically, and that choice is reported in the status.
                if (!chatSelected)
                {
                    var vbCable = chat.FirstOrDefault(d =>
                        d.FriendlyName.Contains("cable output", StringComparison.OrdinalIgnoreCase) &&
                        d.FriendlyName.Contains("vb", StringComparison.OrdinalIgnoreCase));
                    if (vbCable != null)
                    {
                        ChatSourceCombo.SelectedItem = vbCable;
                        autoDetectChatSource = true;
                    }
                }

                // --- restore saved MONITOR selection by ID (preferred) or name ---
                string savedName = _settings.MonitorOutputFriendlyName?.Trim() ?? "";
                string savedId = _settings.MonitorOutputDeviceId?.Trim() ?? "";

                DeviceItem? foundMonitor = null;

                // An exact endpoint ID match takes precedence; the trimmed name is compared only
                // if the ID finds nothing.
                if (!string.IsNullOrWhiteSpace(savedId))
                    foundMonitor = mon.FirstOrDefault(d => d.Id == savedId);

                if (foundMonitor == null && !string.IsNullOrWhiteSpace(savedName))
                    foundMonitor = mon.FirstOrDefault(d =>
                        string.Equals(d.FriendlyName.Trim(), savedName, StringComparison.OrdinalIgnoreCase));

                if (foundMonitor != null)
                {
                    MonitorOutputCombo.SelectedItem = foundMonitor;
                }
                else if (!string.IsNullOrWhiteSpace(previousName))
                {
                    // Saved device not found - keep the previous selection if it still exists by name
                    var stillExists = mon.FirstOrDefault(d =>
                        string.Equals(d.FriendlyName.Trim(), previousName, StringComparison.OrdinalIgnoreCase));
                    if (stillExists != null)
                    {
                        MonitorOutputCombo.SelectedItem = stillExists;
                    }
                }

                // --- restore saved SEND selection by description ---
                string savedSendOutput = _settings.SendOutputDescription?.Trim() ?? "";
                bool sendSelected = false;
                if (!string.IsNullOrWhiteSpace(savedSendOutput))
                {
                    var matchByDesc = ds.FirstOrDefault(d =>
                        string.Equals((d.Info.Description ?? "").Trim(), savedSendOutput, StringComparison.OrdinalIgnoreCase));
                    if (matchByDesc != null)
                    {
                        SendOutputCombo.SelectedItem = matchByDesc;
                        sendSelected = true;
                    }
                }
                bool autoDetectSendOutput = false;
                // Likewise, a DirectSound device whose description contains the tested substring
                // is chosen when nothing saved matches.
                if (!sendSelected)
                {
                    var voicemod = ds.FirstOrDefault(d =>
                        (d.Info.Description ?? "").Contains("voicemod", StringComparison.OrdinalIgnoreCase));
                    if (voicemod != null)
                    {
                        SendOutputCombo.SelectedItem = voicemod;
                        autoDetectSendOutput = true;
                    }
                }

                // status message (only if auto-detect fired)
                if (autoDetectChatSource && autoDetectSendOutput)
                    SetStatus("Auto-detected VB-Cable as Chat Source, Voicemod as Send Output");
                else if (autoDetectChatSource)
                    SetStatus("Auto-detected VB-Cable as Chat Source");
                else if (autoDetectSendOutput)
                    SetStatus("Auto-detected Voicemod as Send Output");
            }
            catch (System.Exception ex)
            {
                // Any other failure is shown in full; the finally block still clears the
                // initialising flag.
                MessageBox.Show(ex.ToString(), "Device refresh error");
            }
            finally
            {
                _isInitializingDevices = false;
            }
        }

        private void MonitorOutputCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made during a refresh are not saved; only user picks and assignments made
            // after a refresh reach the settings file.
            if (_isInitializingDevices)
                return;

            if (MonitorOutputCombo.SelectedItem is DeviceItem di)
            {
                // Save by ID AND friendly name for stability
                _settings.MonitorOutputDeviceId = di.Id;
                _settings.MonitorOutputFriendlyName = di.FriendlyName;
                SaveSettings();
            }
        }

        private void ChatSourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializingDevices)
                return;
            if (ChatSourceCombo.SelectedItem is DeviceItem di)
            {
                // Save by friendly name
                _settings.ChatSourceFriendlyName = di.FriendlyName;
                SaveSettings();
            }
        }

        private void SendOutputCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializingDevices)
                return;
            if (SendOutputCombo.SelectedItem is DsDeviceItem di)
            {
                // Only the description is stored, so two DirectSound devices with the same
                // description cannot be told apart on restore.
                _settings.SendOutputDescription = di.Info.Description;
                SaveSettings();
            }
        }

        /// <summary>
        /// Returns the index of the first item whose device is active, else 0 if the list has any
        /// items, else -1.
        /// </summary>
        private static int FindFirstActiveIndex(ComboBox combo)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is DeviceItem di && di.State == DeviceState.Active)
                    return i;
            }
            return combo.Items.Count > 0 ? 0 : -1;
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
            => RefreshDevices();

        // -------------------------
        // Monitor Start/Stop
        // -------------------------
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // Only one monitor graph may run at a time; if either half exists, the monitor counts
            // as running.
            if (_chatCapture != null || _monitorOut != null)
            {
                SetStatus("Monitor already running.");
                return;
            }

            if (ChatSourceCombo.SelectedItem is not DeviceItem chat ||
                MonitorOutputCombo.SelectedItem is not DeviceItem mon)
            {
                MessageBox.Show("Pick a Chat Source and Monitor Output.", "Missing selection");
                return;
            }

            if (chat.State != DeviceState.Active || mon.State != DeviceState.Active)
            {
                MessageBox.Show("Pick ACTIVE devices (enabled in Windows).", "Device not active");
                return;
            }

            try
            {
                // Monitoring stays on WASAPI (fastest path for low latency).
                _chatCapture = new WasapiCapture(chat.Device)
                {
                    ShareMode = AudioClientShareMode.Shared
                };

                // Holds two seconds of audio in the capture format. Once full, incoming samples
                // are discarded instead of throwing, which caps the backlog.
                _monitorBuffer = new BufferedWaveProvider(_chatCapture.WaveFormat)
                {
                    DiscardOnBufferOverflow = true,
                    BufferDuration = TimeSpan.FromSeconds(2)
                };

                // Use WasapiOut in event mode with 50ms latency for low-latency monitoring
                _monitorOut = new WasapiOut(mon.Device, AudioClientShareMode.Shared, true, 50);
                // Output starts before capture, so the buffer is drained from the first callback;
                // until data arrives, it plays silence.
                _monitorOut.Init(_monitorBuffer);
                _monitorOut.Play();

                _chatCapture.DataAvailable += (s, a) =>
                {
                    // Runs on the capture thread; the null check covers callbacks that arrive
                    // after StopEngine has cleared the buffer.
                    _monitorBuffer?.AddSamples(a.Buffer, 0, a.BytesRecorded);
                };

                _chatCapture.RecordingStopped += (s, a) =>
                {
                    // RecordingStopped can be raised on another thread, so teardown is marshalled
                    // to the dispatcher.
                    Dispatcher.Invoke(() => StopEngine());
                };

                _chatCapture.StartRecording();

                StartButton.IsEnabled = false;
                StopButton.IsEnabled = true;
                RefreshButton.IsEnabled = false;

                SetStatus("Monitor running (chat → headphones).");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Start monitor error");
                // Tears down whatever part of the graph was created before the failure.
                StopEngine();
            }
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
            => StopEngine();

        private void StopEngine()
        {
            // Each step is guarded separately so one failing device call does not skip the rest.
            // The fields are nulled so StartButton_Click sees the engine as stopped.
            try { _chatCapture?.StopRecording(); } catch { }
            try { _chatCapture?.Dispose(); } catch { }
            _chatCapture = null;

            try { _monitorOut?.Stop(); } catch { }
            try { _monitorOut?.Dispose(); } catch { }
            _monitorOut = null;
            _monitorBuffer = null;

            StartButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            RefreshButton.IsEnabled = true;

            SetStatus("Monitor stopped.");
        }

        private void TestSendButton_Click(object sender, RoutedEventArgs e)
        {
            if (SendOutputCombo.SelectedItem is not DsDeviceItem sendDevice)
            {
                MessageBox.Show("Select a Send Output device first.", "Missing Send Output");
                return;
            }

            try
            {
                // Any previous tone is stopped first, so repeated clicks restart the tone rather
                // than stack it.
                StopTestTone();

                // A 440 Hz sine at gain 0.2, mono at 48 kHz, converted to 16-bit PCM for
                // DirectSound.
                var tone = new SignalGenerator(48000, 1)
                {
                    Type = SignalGeneratorType.Sin,
                    Frequency = 440.0,
                    Gain = 0.2
                }.ToWaveProvider16();

                _directSoundOut = new DirectSoundOut(sendDevice.Info.Guid);
                _directSoundOut.Init(tone);
                _directSoundOut.Play();

                // A one-second timer ends the tone, and StopTestTone also stops the timer, so it
                // fires once.
                _testToneTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _testToneTimer.Tick += (_, _) => StopTestTone();
                _testToneTimer.Start();

                SetStatus("Test tone sent to: " + sendDevice.Info.Description);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Test tone error");
                StopTestTone();
            }
        }

        private void StopTestTone()
        {
            try { _testToneTimer?.Stop(); } catch { }
            _testToneTimer = null;

            try { _directSoundOut?.Stop(); } catch { }
            try { _directSoundOut?.Dispose(); } catch { }
            _directSoundOut = null;
        }

        // -------------------------
        // Grid building + visuals
        // -------------------------
        private void BuildSlotsGrid()
        {
            // Both the visual children and the model list are cleared so they stay aligned: button
            // i sits at list position i - 1 and carries i in its Tag.
            SlotsGrid.Children.Clear();
            _slotButtons.Clear();

            for (int i = 1; i <= SlotCount; i++)
            {
                var btn = new Button
                {
                    Style = (Style)FindResource("SlotButton"),
                    Height = 82,
                    Margin = new Thickness(6),
                    Tag = i
                };

                // We DO NOT use Button.Click, because we need true hold vs tap detection.
                btn.PreviewMouseLeftButtonDown += SlotButton_MouseDown;
                btn.PreviewMouseLeftButtonUp += SlotButton_MouseUp;

                // Right-click shows file
                btn.MouseRightButtonUp += SlotButton_RightClick;

                var sb = new SlotButton(i, btn);
                _slotButtons.Add(sb);
                SlotsGrid.Children.Add(btn);
            }
        }

        private void UpdateAllSlotVisuals()
        {
            foreach (var s in _slotButtons)
                UpdateSlotVisual(s);
            // Every full refresh also broadcasts state; single-tile updates elsewhere call
            // NotifyRemoteClients themselves.
            NotifyRemoteClients();
        }

        private void NotifyRemoteClients()
        {
            if (_remoteServer == null) return;
            // State is rebuilt from the current fields on every broadcast.
            _remoteServer.BroadcastState(GetCurrentState());
        }

        private void UpdateSlotVisual(SlotButton slot)
        {
            // Each state flag is recomputed from the shared fields and the disk; recording
            // outranks playing, which outranks having a clip.
            bool hasClip = SlotHasClipOnDisk(slot.Index1Based);
            bool isPlaying = _isPlaying && _currentlyPlayingSlot == slot.Index1Based;
            bool isRecording = _slotCapture != null && _recordingSlotIndex == slot.Index1Based;

            // Border: red glow = recording, mint glow = playing, default = slate.
            if (isRecording)
            {
                slot.Button.BorderBrush = _recordGlow;
                slot.Button.BorderThickness = new Thickness(2.5);
            }
            else if (isPlaying)
            {
                slot.Button.BorderBrush = _playGlow;
                slot.Button.BorderThickness = new Thickness(2.5);
            }
            else
            {
                slot.Button.BorderBrush = _normalBorder;
                slot.Button.BorderThickness = new Thickness(1);
            }

            // Text: custom label (or "Slot NN"), then a status line.
            string nameText = string.IsNullOrWhiteSpace(slot.Label) ? $"Slot {slot.Index1Based:00}" : slot.Label;
            // An empty idle slot shows the same REC text as a recording slot; only the grey colour
            // and the missing glow tell them apart.
            string statusText =
                isRecording ? "● REC" :
                isPlaying ? "▶ PLAYING" :
                hasClip ? "▶ PLAY" : "● REC";
            Color statusColor =
                isRecording ? Color.FromRgb(255, 100, 120) :
                isPlaying ? Color.FromRgb(0, 230, 200) :
                hasClip ? Color.FromRgb(0, 210, 255) : Color.FromRgb(107, 115, 148);

            var nameBlock = new TextBlock
            {
                Text = nameText,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(0, 0, 0),
                    BlurRadius = 6,
                    ShadowDepth = 1,
                    Opacity = 0.7
                }
            };

            var statusBlock = new TextBlock
            {
                Text = statusText,
                Foreground = new SolidColorBrush(statusColor),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            // Glow states only (no background tint). Keeps every button looking the same.
            if (isRecording)
            {
                statusBlock.Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(255, 64, 96),
                    BlurRadius = 8,
                    ShadowDepth = 0,
                    Opacity = 0.6
                };
            }
            else if (isPlaying)
            {
                statusBlock.Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(52, 211, 153),
                    BlurRadius = 8,
                    ShadowDepth = 0,
                    Opacity = 0.6
                };
            }

            var textPanel = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The 8-pixel empty Border acts as a spacer between the name and status lines.
            textPanel.Children.Add(nameBlock);
            textPanel.Children.Add(new System.Windows.Controls.Border { Height = 8 });
            textPanel.Children.Add(statusBlock);

            // Progress bar overlays at bottom of button during playback.
            var progressBar = new System.Windows.Controls.Border
            {
                Height = 4,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Width = 0,
                Background = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromArgb(200, 74, 232, 173),
                    System.Windows.Media.Color.FromArgb(80, 52, 211, 153),
                    0),
                CornerRadius = new System.Windows.CornerRadius(0, 0, 14, 14)
            };

            // Store reference so playback timer can update it.
            slot.ProgressBar = progressBar;

            // The whole tile content is rebuilt on each update, so the progress bar stored above
            // replaces the old one, and the timer always resizes the bar that is on screen.
            var grid = new Grid();
            grid.Children.Add(textPanel);
            grid.Children.Add(progressBar);

            slot.Button.Content = grid;

            // Apply custom tile color.
            if (!string.IsNullOrWhiteSpace(slot.ColorHex) &&
                slot.ColorHex.Length >= 7 &&
                slot.ColorHex[0] == '#')
            {
                try
                {
                    // Only strings starting with '#' and at least 7 characters long are parsed,
                    // for example #3366FF; a value that fails to parse falls back to the style's
                    // background.
                    var baseColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(slot.ColorHex);
                    if (hasClip)
                    {
                        // Filled tile: color at ~82% opacity, gradient, matching border
                        var c1 = System.Windows.Media.Color.FromArgb(210, baseColor.R, baseColor.G, baseColor.B);
                        var c2 = System.Windows.Media.Color.FromArgb(150, baseColor.R, baseColor.G, baseColor.B);
                        var border = System.Windows.Media.Color.FromArgb(220, baseColor.R, baseColor.G, baseColor.B);
                        slot.Button.Background = new System.Windows.Media.LinearGradientBrush(c1, c2, 90);
                        // The tinted border is applied only in idle states, so the record and play
                        // glows set above stay visible.
                        if (!isRecording && !isPlaying) slot.Button.BorderBrush = new System.Windows.Media.SolidColorBrush(border);
                    }
                    else
                    {
                        // Subtle tint on the dark base
                        var c1 = System.Windows.Media.Color.FromArgb(80, baseColor.R, baseColor.G, baseColor.B);
                        var c2 = System.Windows.Media.Color.FromArgb(45, baseColor.R, baseColor.G, baseColor.B);
                        var border = System.Windows.Media.Color.FromArgb(90, baseColor.R, baseColor.G, baseColor.B);
                        slot.Button.Background = new System.Windows.Media.LinearGradientBrush(c1, c2, 90);
                        if (!isRecording && !isPlaying) slot.Button.BorderBrush = new System.Windows.Media.SolidColorBrush(border);
                    }
                }
                catch
                {
                    slot.Button.ClearValue(Control.BackgroundProperty);
                }
            }
            else
            {
                slot.Button.ClearValue(Control.BackgroundProperty);
            }

            // Leave every button at full brightness; glow/state already identifies playing/recording.
            slot.Button.Opacity = 1.0;
        }

        private string GetSlotPath(int idx)
        {
            // Uses two-digit naming; for example, slot 7 becomes slot07. The MP3 is preferred, and
            // the WAV path is returned even when that file does not exist, so callers test
            // existence themselves.
            var baseName = $"slot{idx:00}";
            var mp3 = Path.Combine(_clipsFolder, baseName + ".mp3");
            var wav = Path.Combine(_clipsFolder, baseName + ".wav");

            if (File.Exists(mp3)) return mp3;
            return wav; // legacy fallback
        }

        // -------------------------
        // Delete Mode (UI TOGGLE) - reliable flashing
        // -------------------------
        private void TrashArmButton_Click(object sender, RoutedEventArgs e)
        {
            // Each click toggles the mode; arming starts a 400 ms flashing timer, and disarming
            // stops it and restores the style.
            _deleteArmed = !_deleteArmed;

            if (_deleteArmed)
            {
                TrashStateText.Text = "Delete mode: ARMED (next slot click deletes once)";
                StartTrashFlash();
            }
            else
            {
                TrashStateText.Text = "Delete mode: off";
                StopTrashFlash();
            }
        }

        private void StartTrashFlash()
        {
            StopTrashFlash();
            // The flash state always restarts from off, so the first tick shows the brighter
            // colour.
            _trashFlashOn = false;

            _trashFlashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _trashFlashTimer.Tick += (_, _) =>
            {
                _trashFlashOn = !_trashFlashOn;

                // force visual state on the actual button
                TrashArmButton.Background = _trashFlashOn
                    ? new SolidColorBrush(Color.FromRgb(127, 29, 29))
                    : new SolidColorBrush(Color.FromRgb(92, 21, 21));

                TrashArmButton.BorderBrush = new SolidColorBrush(Color.FromRgb(251, 113, 133));
            };

            _trashFlashTimer.Start();
        }

        private void StopTrashFlash()
        {
            try { _trashFlashTimer?.Stop(); } catch { }
            // Clearing the local Background returns the button to its style's colour.
            _trashFlashTimer = null;

            // restore normal danger style
            TrashArmButton.ClearValue(Control.BackgroundProperty);
        }

        /// <summary>
        /// Called after a delete, so delete mode lasts for one removal only.
        /// </summary>
        private void DisarmTrash()
        {
            _deleteArmed = false;
            TrashStateText.Text = "Delete mode: off";
            StopTrashFlash();
        }

        // -------------------------
        // Edit Grid (custom labels, colors, hotkeys)
        // -------------------------
        private void EditGridButton_Click(object sender, RoutedEventArgs e)
        {
            // The editor receives copies as SlotData objects; the slot buttons change only if the
            // dialog returns true.
            var currentData = new List<SlotData>();
            foreach (var s in _slotButtons)
            {
                currentData.Add(new SlotData
                {
                    Index = s.Index1Based,
                    Label = s.Label,
                    Color = s.ColorHex,
                    Hotkey = s.Hotkey
                });
            }

            var editor = new SlotEditorWindow(currentData)
            {
                Owner = this
            };

            if (editor.ShowDialog() == true && editor.Result != null)
            {
                foreach (var data in editor.Result)
                {
                    // Result entries are applied by their 1-based Index, so each must lie between
                    // 1 and the slot count.
                    var slot = _slotButtons[data.Index - 1];
                    slot.Label = data.Label;
                    slot.ColorHex = data.Color;
                    slot.Hotkey = data.Hotkey;
                }

                // Settings are rebuilt from the buttons before saving; then the tiles are redrawn
                // and state is rebroadcast.
                SyncSlotsToSettings();
                SaveSettings();
                UpdateAllSlotVisuals();
                SetStatus("Grid customizations saved.");
            }
        }

        private void SyncSlotsToSettings()
        {
            _settings.Slots = new List<SlotSettings>();
            foreach (var s in _slotButtons)
            {
                // Uncustomised slots are left out, so a slot cleared back to blank disappears from
                // the file.
                if (!string.IsNullOrWhiteSpace(s.Label) || !string.IsNullOrWhiteSpace(s.ColorHex) || !string.IsNullOrWhiteSpace(s.Hotkey))
                {
                    _settings.Slots.Add(new SlotSettings
                    {
                        Index = s.Index1Based,
                        Label = s.Label,
                        Color = s.ColorHex,
                        Hotkey = s.Hotkey
                    });
                }
            }
        }

        private void ApplySavedSlotCustomizations()
        {
            if (_settings.Slots == null) return;

            foreach (var slot in _settings.Slots)
            {
                // Out-of-range indices in the file are ignored, and null strings from JSON become
                // empty.
                if (slot.Index >= 1 && slot.Index <= _slotButtons.Count)
                {
                    var btn = _slotButtons[slot.Index - 1];
                    btn.Label = slot.Label ?? "";
                    btn.ColorHex = slot.Color ?? "";
                    btn.Hotkey = slot.Hotkey ?? "";
                }
            }
        }

        // -------------------------
        // Instructions
        // -------------------------
        private void InstructionsButton_Click(object sender, RoutedEventArgs e)
        {
            var win = new InstructionsWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        // -------------------------
        // Remote Control (QR + server)
        // -------------------------
        private void RemoteButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog needs a running server for its address.
            if (_remoteServer == null)
            {
                MessageBox.Show("Remote server is not running.", "Remote Control");
                return;
            }

            var dialog = new QrDialog(_remoteServer);
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void SlotButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Tag holds the 1-based slot index set in BuildSlotsGrid.
            if (sender is not Button btn || btn.Tag is not int idx) return;

            lock (_recordLock)
            {
                // Delete mode: ignore (deletion happens on mouse up)
                if (_deleteArmed)
                    return;

                // If the slot already has a clip, do nothing on press; play happens on release.
                if (File.Exists(GetSlotPath(idx)))
                    return;

                // A press on an empty slot marks the button as held and arms a hold timer;
                // recording begins only if the timer fires before release.
                _pressedStillDown = true;

                // The slot is claimed as the recording target only when no capture is running, so
                // a press elsewhere does not retarget an active recording.
                if (_slotCapture == null)
                    _recordingSlotIndex = idx;

                // Hold timer starts recording if they keep holding for a threshold
                _holdTimer?.Stop();
                // Each press replaces any pending timer. For example, a release after 150 ms
                // clears _pressedStillDown and stops the timer before its 220 ms tick, giving a
                // tap; holding for 300 ms lets the tick start recording.
                _holdTimer = new DispatcherTimer { Interval = _holdThreshold };
                _holdTimer.Tick += (_, _) =>
                {
                    _holdTimer?.Stop();
                    _holdTimer = null;

                    if (_pressedStillDown)
                    {
                        BeginRecording(idx);
                        UpdateSlotVisual(_slotButtons[idx - 1]);
                        NotifyRemoteClients();
                    }
                };
                _holdTimer.Start();

            }
        }

        private void SlotButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not int idx) return;

            lock (_recordLock)
            {
                // In delete mode, a release moves the clip to trash and disarms; releasing on an
                // empty slot leaves delete mode armed.
                if (_deleteArmed)
                {
                    if (TrySoftDelete(idx))
                    {
                        DisarmTrash(); // auto-turn off after 1 delete
                        UpdateSlotVisual(_slotButtons[idx - 1]);
                        NotifyRemoteClients();
                        SetStatus($"Slot {idx:00} moved to Trash.");
                    }
                    else
                    {
                        SetStatus($"Slot {idx:00} is empty (nothing to delete).");
                    }
                    return;
                }

                // stop the "start recording" hold timer
                _pressedStillDown = false;

                // If we were recording this exact slot, stop recording on release
                if (_slotCapture != null && _recordingSlotIndex == idx)
                {
                    // Releasing ends recording only for the slot being recorded; releasing any
                    // other slot falls through to tap handling.
                    EndRecording();
                    UpdateSlotVisual(_slotButtons[idx - 1]);
                    NotifyRemoteClients();
                    return;
                }

                // Otherwise: normal tap/toggle playback
                _holdTimer?.Stop();
                _holdTimer = null;

                // If this slot is already playing, the tap stops it instead of restarting it.
                if (_isPlaying && _currentlyPlayingSlot == idx)
                {
                    StopPlayback();
                    UpdateAllSlotVisuals();
                    SetStatus($"Stopped Slot {idx:00}.");
                    return;
                }

                var path = GetSlotPath(idx);
                if (File.Exists(path))
                {
                    PlaySlot(idx);
                    UpdateAllSlotVisuals();
                    return;
                }

                SetStatus($"Slot {idx:00} is empty. Hold to record.");

            }
        }

        private void SlotButton_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not int idx) return;

            var path = GetSlotPath(idx);
            if (!File.Exists(path))
            {
                SetStatus($"Slot {idx:00} already empty.");
                UpdateAllSlotVisuals();
                return;
            }

            // Show the file in Explorer
            try
            {
                // Explorer's /select switch opens the folder with the file highlighted; the path
                // is quoted so spaces survive.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            }
            catch { }
        }

        // -------------------------
        // Recording
        // -------------------------
        private void BeginRecording(int idx)
        {
            // Clear any active playback before starting a recording
            StopPlayback();

            // Any playing clip is stopped first. Without an active chat source nothing is
            // recorded, and the status says why.
            if (ChatSourceCombo.SelectedItem is not DeviceItem chat || chat.State != DeviceState.Active)
            {
                SetStatus("Pick an ACTIVE Chat Source (Recording device).");
                return;
            }

            try
            {
                // Clear any wedged recorder before starting a new slot recording.
                ForceCloseRecording();
                // Recording always writes WAV; EndRecording converts it to MP3 afterwards.
                var path = Path.Combine(_clipsFolder, $"slot{idx:00}.wav");

                // A leftover WAV for this slot is removed so the new recording starts from an
                // empty file.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                _recordingSlotIndex = idx;

                // Capture from the chat source device via WASAPI
                _slotCapture = new WasapiCapture(chat.Device)
                {
                    ShareMode = AudioClientShareMode.Shared
                };

                // The WAV takes the capture's own format; nothing is resampled before writing.
                _slotWriter = new WaveFileWriter(path, _slotCapture.WaveFormat);

                _slotCapture.DataAvailable += (s, a) =>
                {
                    try
                    {
                        _slotWriter?.Write(a.Buffer, 0, a.BytesRecorded);
                        // Flushing after each buffer keeps the file's header lengths updated as
                        // the recording grows.
                        _slotWriter?.Flush();
                    }
                    catch { }
                };

                _slotCapture.StartRecording();
                SetStatus($"Recording Slot {idx:00}...");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Record error");
                // A failed start closes any capture or writer already opened.
                ForceCloseRecording();
            }
        }

        private void EndRecording()
        {
            // Capture index before reset so the async conversion still knows which slot this was.
            var endedSlot = _recordingSlotIndex;
            // The index is cleared first, so the visuals redrawn below already show the slot as
            // not recording.
            _recordingSlotIndex = null;
            // StopRecording is requested, then ForceCloseRecording disposes the capture and the
            // writer, completing the WAV before it is read for conversion.
            try { _slotCapture?.StopRecording(); } catch { }
            ForceCloseRecording();

            UpdateAllSlotVisuals();

            // Only convert if a slot was recording and a wav was actually saved.
            if (endedSlot == null) return;
            int slot = endedSlot.Value;
            string wavPath = System.IO.Path.Combine(_clipsFolder, $"slot{slot:00}.wav");
            string mp3Path = System.IO.Path.Combine(_clipsFolder, $"slot{slot:00}.mp3");
            // If no WAV was written, for example because the recorder never started, the slot is
            // reported as recorded without conversion.
            if (!System.IO.File.Exists(wavPath)) { SetStatus($"Recorded Slot {slot:00}."); return; }

            SetStatus($"Converting Slot {slot:00} to MP3...");
            // Encoding runs on a pool thread at 192 kbps while the UI stays responsive; status and
            // tile updates are marshalled back with Dispatcher.Invoke.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (var reader = new NAudio.Wave.AudioFileReader(wavPath))
                    {
                        NAudio.Wave.MediaFoundationEncoder.EncodeToMp3(reader, mp3Path, 192000);
                    }
                    // The WAV is deleted only after a successful encode; on failure it stays, and
                    // GetSlotPath keeps returning it.
                    System.IO.File.Delete(wavPath);
                    Dispatcher.Invoke(() =>
                    {
                        SetStatus($"Recorded Slot {slot:00} (MP3).");
                        UpdateAllSlotVisuals();
                    });
                }
                catch (System.Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        System.Windows.MessageBox.Show("MP3 conversion failed: " + ex.Message, "Solnevex");
                        SetStatus($"Recorded Slot {slot:00} (WAV — conversion failed).");
                        UpdateAllSlotVisuals();
                    });
                }
            });
        }

        private void ForceCloseRecording()
        {
            // Disposing the capture waits for its thread, so no buffer is written while the writer closes.
            try { _slotCapture?.Dispose(); } catch { }
            _slotCapture = null;

            try { _slotWriter?.Dispose(); } catch { }
            _slotWriter = null;
        }

        // -------------------------
        // Soft delete (move into Trash)
        // -------------------------
        private bool TrySoftDelete(int idx)
        {
            try
            {
                var src = GetSlotPath(idx);
                if (!File.Exists(src))
                    return false;

                // stop previews/playback first
                DisarmTrash();
                // Disarming and redrawing happen before the move, so delete mode turns off even if
                // the move then fails.
                UpdateAllSlotVisuals();
                StopPlayback();

                Directory.CreateDirectory(_trashFolder);
                // The name uses a UTC timestamp and a three-digit index and keeps the clip's
                // extension; for example, slot 7 gives slot_007_ followed by the yyyyMMdd_HHmmss
                // stamp and .mp3.
                string stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                string dst = Path.Combine(_trashFolder, $"slot_{idx:000}_{stamp}{Path.GetExtension(src)}");

                // Up to five move attempts, 60 ms apart, retry IOExceptions such as a file still
                // in use. An IOException on the fifth attempt reaches the outer catch, which shows
                // it and returns false.
                for (int attempt = 1; attempt <= 5; attempt++)
                {
                    try
                    {
                        File.Move(src, dst);
                        return true;
                    }
                    catch (IOException) when (attempt < 5)
                    {
                        System.Threading.Thread.Sleep(60);
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Delete error");
                return false;
            }
        }

        // -------------------------
        // Playback: monitor (headphones) + send (DirectSound device)
        // -------------------------
        private void PlaySlot(int idx)
        {
            var path = GetSlotPath(idx);

            // if slot is empty, do nothing (no beep)
            if (!SlotHasClipOnDisk(idx))
            {
                SetStatus($"Slot {idx:00} is empty.");
                UpdateAllSlotVisuals();
                return;
            }

            if (!File.Exists(path))
            {
                SetStatus($"Slot {idx:00} is empty.");
                return;
            }

            // Playback needs both outputs chosen. Missing either one leaves any current clip
            // playing and only sets a status.
            if (MonitorOutputCombo.SelectedItem is not DeviceItem mon || mon.State != DeviceState.Active)
            {
                SetStatus("Select an ACTIVE Monitor Output device.");
                return;
            }

            if (SendOutputCombo.SelectedItem is not DsDeviceItem ds)
            {
                SetStatus("Select a Send Output (DirectSound) device.");
                return;
            }

            try
            {
                // If same slot is currently playing, stop it (toggle behavior)
                if (_isPlaying && _currentlyPlayingSlot == idx)
                {
                    StopPlayback();
                    SetStatus($"Stopped Slot {idx:00}.");
                    return;
                }

                // If something else is playing, stop it first
                StopPlayback();

                // Use WASAPI for monitoring: AudioFileReader → WasapiOut (event mode, 50ms latency)
                _monitorReader = new AudioFileReader(path);
                _monitorPlayer = new WasapiOut(mon.Device, AudioClientShareMode.Shared, true, 50);
                _monitorPlayer.Init(_monitorReader);

                // Use DirectSound for send (Voicemod)
                _sendReader = new AudioFileReader(path);
                _sendPlayer = new DirectSoundOut(ds.Info.Guid);
                _sendPlayer.Init(_sendReader);

                // The playing state is set before Play, so the first progress tick and any stop
                // event see this slot.
                _currentlyPlayingSlot = idx;
                _isPlaying = true;
                // Start progress bar tracking.
                _playbackDuration = _monitorReader.TotalTime;
                // Progress is timed from here, just before both outputs start.
                _playbackStartTime = DateTime.UtcNow;
                StartPlaybackProgressTimer();

                // When monitor playback ends (clip finished), reset the playing state.
                _monitorPlayer.PlaybackStopped += (s, e) =>
                {
                    // The reset is posted to the dispatcher so it runs on the UI thread, whichever
                    // thread raises the event.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Ignores a late stop event from an earlier clip: once another slot
                            // has started or playback was stopped, _currentlyPlayingSlot no longer
                            // equals idx. The send player is not disposed here; the next
                            // StopPlayback releases it.
                            if (_currentlyPlayingSlot != idx) return;

                            StopPlaybackProgressTimer();
                            _isPlaying = false;
                            _currentlyPlayingSlot = -1;
                            UpdateAllSlotVisuals();
                        }
                        catch { }
                    }));
                };

                _monitorPlayer.Play();
                _sendPlayer.Play();

                SetStatus($"Playing Slot {idx:00} (monitor + send).");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Playback error");
                // Clears any half-built players and readers after a failure.
                StopPlayback();
            }
        }

        private void StopPlayback()
        {
            // Players are stopped before their readers are disposed. Both flags are reset last, so
            // a late stop event finds no matching slot.
            StopPlaybackProgressTimer();

            try { _monitorPlayer?.Stop(); } catch { }
            try { _monitorPlayer?.Dispose(); } catch { }
            _monitorPlayer = null;

            try { _monitorReader?.Dispose(); } catch { }
            _monitorReader = null;

            try { _sendPlayer?.Stop(); } catch { }
            try { _sendPlayer?.Dispose(); } catch { }
            _sendPlayer = null;

            try { _sendReader?.Dispose(); } catch { }
            _sendReader = null;

            _isPlaying = false;
            _currentlyPlayingSlot = -1;
        }

        private void StartPlaybackProgressTimer()
        {
            StopPlaybackProgressTimer();
            // Ticks every 40 ms, about 25 updates a second.
            _playbackProgressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _playbackProgressTimer.Tick += PlaybackProgressTimer_Tick;
            _playbackProgressTimer.Start();
        }

        private void StopPlaybackProgressTimer()
        {
            try { _playbackProgressTimer?.Stop(); } catch { }
            _playbackProgressTimer = null;
            // Reset any in-progress bar to empty.
            foreach (var s in _slotButtons)
            {
                // Every slot's bar is reset to zero width, not only the one that was playing.
                if (s.ProgressBar != null) s.ProgressBar.Width = 0;
            }
        }

        private void PlaybackProgressTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!_isPlaying || _currentlyPlayingSlot < 1 || _currentlyPlayingSlot > _slotButtons.Count)
                    return;

                var slot = _slotButtons[_currentlyPlayingSlot - 1];
                if (slot.ProgressBar == null) return;

                var elapsed = DateTime.UtcNow - _playbackStartTime;
                // Example: a 4-second clip, 1 second in, on a 200-pixel button gives a fraction of
                // 0.25 and a 50-pixel bar. The fraction is capped at 1 and stays 0 for a
                // zero-length clip.
                double fraction = _playbackDuration.TotalMilliseconds > 0
                    ? Math.Min(1.0, elapsed.TotalMilliseconds / _playbackDuration.TotalMilliseconds)
                    : 0;

                // ActualWidth is 0 before layout, so the bar is left unchanged until the button
                // has a size.
                double btnWidth = Math.Max(0, slot.Button.ActualWidth);
                if (btnWidth > 0)
                    slot.ProgressBar.Width = btnWidth * fraction;
            }
            catch { }
        }

        private void SetStatus(string msg)
            => StatusText.Text = "Status: " + msg;

        // -------------------------
        // Global hotkeys
        // -------------------------
        private int FindSlotForHotkey(Key key, ModifierKeys mods)
        {
            // Matching is textual and case-insensitive against the stored strings; if two slots
            // share a hotkey, the first wins, and -1 means no slot matched.
            string hotkeyString = FormatHotkey(key, mods);
            foreach (var s in _slotButtons)
            {
                if (string.IsNullOrEmpty(s.Hotkey)) continue;
                if (string.Equals(s.Hotkey, hotkeyString, StringComparison.OrdinalIgnoreCase))
                    return s.Index1Based;
            }
            return -1;
        }

        private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Ignore while a text box or combo box has focus
            if (Keyboard.FocusedElement is TextBoxBase or ComboBox)
                return;

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Skip modifier keys alone
            if (key == Key.LeftCtrl || key == Key.RightCtrl ||
                key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LeftShift || key == Key.RightShift ||
                key == Key.LWin || key == Key.RWin)
                return;

            // The Windows-key modifier is not part of the formatted string, so Win+F1 matches a
            // hotkey stored as F1.
            var mods = Keyboard.Modifiers;
            int slotIdx = FindSlotForHotkey(key, mods);
            if (slotIdx < 1) return;

            // Ignore key repeats
            if (e.IsRepeat)
            {
                // Repeats of a mapped key are swallowed, so an auto-repeating held key does not
                // restart the hold timer.
                e.Handled = true;
                return;
            }

            // Fire as if this slot button was just pressed down
            HotkeyDown(slotIdx);
            e.Handled = true;
        }

        private void MainWindow_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Key-up handling runs only while a hotkey press is being tracked.
            if (_hotkeyHeldSlot < 0)
                return;

            if (Keyboard.FocusedElement is TextBoxBase or ComboBox)
                return;

            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Skip modifier keys alone
            if (key == Key.LeftCtrl || key == Key.RightCtrl ||
                key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LeftShift || key == Key.RightShift ||
                key == Key.LWin || key == Key.RWin)
                return;

            // The release is matched to the held slot, not to the released key, so releasing any
            // non-modifier key ends the hotkey press.
            var slotIdx = _hotkeyHeldSlot;
            if (slotIdx > 0)
            {
                HotkeyUp(slotIdx);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Hotkey presses use their own held flag, slot and timer, separate from the mouse fields,
        /// but share _recordLock and the recording fields.
        /// </summary>
        private bool _hotkeyPressedDown = false;
        private int _hotkeyHeldSlot = -1;
        private DispatcherTimer? _hotkeyHoldTimer = null;

        private void HotkeyDown(int idx)
        {
            lock (_recordLock)
            {
                // Delete mode: ignore
                if (_deleteArmed)
                    return;

                // Set before the clip check, so releasing the key for a slot that has a clip still
                // reaches HotkeyUp and plays it.
                _hotkeyHeldSlot = idx;

                // If the slot already has a clip, do nothing on press; play happens on release.
                if (File.Exists(GetSlotPath(idx)))
                    return;

                _hotkeyPressedDown = true;
                if (_slotCapture == null)
                    _recordingSlotIndex = idx;

                // Hold timer starts recording if they keep holding for a threshold
                _hotkeyHoldTimer?.Stop();
                // Same 220 ms hold rule as the mouse: releasing before the tick makes a tap.
                _hotkeyHoldTimer = new DispatcherTimer { Interval = _holdThreshold };
                _hotkeyHoldTimer.Tick += (_, _) =>
                {
                    _hotkeyHoldTimer?.Stop();
                    _hotkeyHoldTimer = null;

                    if (_hotkeyPressedDown)
                    {
                        BeginRecording(idx);
                        UpdateSlotVisual(_slotButtons[idx - 1]);
                        NotifyRemoteClients();
                    }
                };
                _hotkeyHoldTimer.Start();
            }
        }

        private void HotkeyUp(int idx)
        {
            lock (_recordLock)
            {
                // Clearing both fields first stops a pending hold tick from starting a recording
                // after release.
                _hotkeyHeldSlot = -1;
                _hotkeyPressedDown = false;

                // If we were recording this exact slot, stop recording on release
                if (_slotCapture != null && _recordingSlotIndex == idx)
                {
                    EndRecording();
                    UpdateSlotVisual(_slotButtons[idx - 1]);
                    NotifyRemoteClients();
                    return;
                }

                // Otherwise: normal tap/toggle playback
                _hotkeyHoldTimer?.Stop();
                _hotkeyHoldTimer = null;

                if (_isPlaying && _currentlyPlayingSlot == idx)
                {
                    StopPlayback();
                    UpdateAllSlotVisuals();
                    SetStatus($"Stopped Slot {idx:00}.");
                    return;
                }

                var path = GetSlotPath(idx);
                if (File.Exists(path))
                {
                    PlaySlot(idx);
                    UpdateAllSlotVisuals();
                    return;
                }

                SetStatus($"Slot {idx:00} is empty. Hold to record.");
            }
        }

        private static string FormatHotkey(Key key, ModifierKeys modifiers)
        {
            var parts = new System.Collections.Generic.List<string>();

            // Builds the string in a fixed order, Ctrl, Alt, Shift, then the key name, for example
            // Ctrl+Shift+F1; stored hotkeys must use this form to match.
            if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");

            parts.Add(key.ToString());
            return string.Join("+", parts);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stop remote server
            try { _remoteServer?.StopAsync().GetAwaiter().GetResult(); } catch { }

            // Each teardown is guarded on its own so one failure does not skip the rest; the
            // remote server is stopped first, blocking until its stop task finishes.
            try { StopPlayback(); } catch { }
            try { ForceCloseRecording(); } catch { }
            try { StopTestTone(); } catch { }
            try { StopEngine(); } catch { }
            try { DisarmTrash(); } catch { }

            // The enumerator is disposed last, after everything that used its devices has shut
            // down.
            _deviceEnumerator?.Dispose();
            base.OnClosed(e);
        }

        // -------------------------
        // model
        // -------------------------
        private sealed class SlotButton
        {
            public int Index1Based { get; }
            public Button Button { get; }
            public DateTime PressDownAtUtc { get; set; } = DateTime.MinValue;
            /// <summary>
            /// Replaced on every UpdateSlotVisual call; null until the first draw.
            /// </summary>
            public Border? ProgressBar { get; set; }

            // Customization (set by the user in Edit Grid, persisted in settings).
            public string Label { get; set; } = "";
            public string ColorHex { get; set; } = ""; // e.g. "#RRGGBB" or ""
            public string Hotkey { get; set; } = ""; // e.g. "Ctrl+F1" or ""

            public SlotButton(int index1Based, Button button)
            {
                Index1Based = index1Based;
                Button = button;
            }
        }

        // device list model
        private sealed class DeviceItem
        {
            public MMDevice? Device { get; }
            public string Display { get; }
            public string Id { get; }
            public string FriendlyName { get; }
            public DeviceState State { get; }

            /// <summary>
            /// Properties are read once here. A throw propagates to RefreshDevices, which counts
            /// the device and skips it.
            /// </summary>
            public DeviceItem(MMDevice d)
            {
                Device = d;
                Id = d.ID;
                // Safely get friendly name - some devices may throw on property access
                FriendlyName = d.FriendlyName ?? "";
                State = d.State;
                // Display shows the name and state, for example "Speakers  [Active]".
                Display = $"{FriendlyName}  [{State}]";
            }
        }

        private sealed class DsDeviceItem
        {
            public DirectSoundDeviceInfo Info { get; }
            public string Display { get; }

            public DsDeviceItem(DirectSoundDeviceInfo info)
            {
                Info = info;
                // Falls back to a placeholder when the driver gives no description.
                Display = info.Description ?? "(Unknown DirectSound device)";
            }
        }
    }
}
