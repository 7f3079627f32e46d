/*
 * Builds WAV files from a timeline of WavSlots sized by Bars, Beats, BeatsInBar and Tempo, filled
 * from a palette of imported clips, with one WavFile used as the preview player. Importing picks a
 * file and converts it to WAV and, if needed, to 44.1 kHz stereo 32-bit. AddPaletteItem then adds
 * it, asking for a tempo when no suggestion matches the session's. Every timing setter rebuilds
 * the slots and keeps clip assignments by bar and beat. GenerateWav evaluates the slots into
 * WavParts, concatenates them into OutputFolder and adds the result to the palette. Invalid input
 * goes to LastException, which posts a warning instead of throwing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using RC600_Editor.Services;
using System.IO;
using System.Text.Json;

namespace RC600_Editor.Classes;

/// <summary>
/// Pairs a time with a volume; the empty constructor leaves both at zero for callers that fill the
/// settable properties afterwards.
/// </summary>
public class WavVolumePoint
{
    public WavVolumePoint()
    {
        
    }

    public WavVolumePoint(float timeInSeconds, float volume)
    {
        TimeInSeconds = timeInSeconds;
        Volume = volume;
    }

    public float TimeInSeconds { get; set; }
    public float Volume { get; set; }
}

public class WavStudioSession : INotifyPropertyChanged
{
    /// <summary>
    /// Preferences key for the output folder: read once in the constructor and rewritten on every
    /// OutputFolder assignment.
    /// </summary>
    private const string _outputFolderKey = "WavStudioOutputFolder";

    private WavSlot _selectedWavSlot;
    private PaletteItem _selectedPaletteItem;
    private string _outputFileName;
    private string _outputFolder;
    private ObservableCollection<PaletteItem> _paletteItems = new();
    private ObservableCollection<WavSlot> _wavSlots = new();
    private WavFile _wavFile;

    /// <summary>
    /// Timing defaults are 4 bars of 4 beats at 120 BPM with no extra beats. The constructor does
    /// not build slots from them, so WavSlots stays empty until a timing setter runs.
    /// </summary>
    private int _bars = 4;
    private int _beats = 0;
    private int _beatsInBar = 4;
    private double _tempo = 120;

    /// <summary>
    /// Slot colours are chosen by (bar - 1) modulo the list size, so the six shades cycle: bar 7
    /// reuses entry 0 and bar 8 reuses entry 1.
    /// </summary>
    private List<Color> colorPalette =
    [
        Color.FromArgb("#1E90FF"), // 0 dodger blue (darkest in this family)
        Color.FromArgb("#329BFF"), // 1
        Color.FromArgb("#4CA5FF"), // 2
        Color.FromArgb("#66B0FF"), // 3
        Color.FromArgb("#80BBFF"), // 4
        Color.FromArgb("#99C6FF") // 5 lightest in common set
    ];

    public WavStudioSession()
    {
        // One player instance serves the whole session; SetAudioPlayer repoints it at the selected
        // clip instead of replacing it.
        WavFile = new WavFile(Guid.Empty, string.Empty);
        WavFile.UseTrackPlayLevels = true;
        ImportCommand = new Command(
            () =>
            {
                Microsoft.Maui.Controls.Application.Current?.Dispatcher.Dispatch(Import);
            },
            () => true);
        RefreshWavsCommand = new Command(
            () =>
            {
                Microsoft.Maui.Controls.Application.Current?.Dispatcher.Dispatch(RefreshWavs);
            },
            () => true);
        // Restores the saved folder, defaulting to Documents; the setter writes it straight back
        // to Preferences.
        OutputFolder = Preferences.Default.Get<string>(_outputFolderKey, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

        GenerateCommand = new Command(
            () =>
            {
                GenerateWav();
            },
            () => true);

        ClearAllCommand = new Command(
            () =>
            {
                ClearAll();
            },
            () => true);

        BrowseFolderCommand = new Command(
            BrowseFolder,
            () => true);

        // Gives an initial name from the default timing, starting ws_120_4_0_ and followed by the
        // date and time.
        RefreshOutputFileName();
    }

    /// <summary>
    /// Replaces CurrentWavDirectory with a fresh listing from the connected drive's root and
    /// refreshes it; does nothing unless a drive is connected and reports valid directories.
    /// </summary>
    private void RefreshWavs()
    {
        if (CommonObjectService.ViewModel.IsConnected)
        {
            if (CommonObjectService.ConnectedDrive.ValidDirectories)
            {
                CommonObjectService.ViewModel.WavStudio.CurrentWavDirectory = new WavDirectory(CommonObjectService.ConnectedDrive.RootFolderPath, true);
                CommonObjectService.ViewModel.WavStudio.CurrentWavDirectory.Refresh();
            }
        }
    }


    /// <summary>
    /// Writes a normalized copy with a _nrm suffix into OutputFolder (loop.wav becomes
    /// loop_nrm.wav) and adds it to the palette at the source's tempo; an existing entry for that
    /// path is kept.
    /// </summary>
    public async void NormalizeWav(PaletteItem pItem)
    {
        var justFName = Path.GetFileNameWithoutExtension(pItem.FileName);
        var newFilename = Path.Combine(OutputFolder, justFName + "_nrm.wav");

        WavHelper.NormalizeWavFile(pItem.FileName, newFilename);

        await AddPaletteItem(newFilename, pItem.Tempo);

        return;
    }

    /// <summary>
    /// Writes a stretched copy into OutputFolder with a time-of-day suffix in its name. A clip
    /// without a tempo first takes the session tempo so the helper has a source rate, and the
    /// result joins the palette at the clip's TargetTempo.
    /// </summary>
    public async void TimeStretchWav(PaletteItem pItem)
    {
        var justFName = Path.GetFileNameWithoutExtension(pItem.FileName);
        var newFilename = Path.Combine(OutputFolder, justFName + "_" + DateTime.Now.ToString("hhmmss") +".wav");

        if (pItem.Tempo == 0) pItem.Tempo = Tempo;

        WavHelper.TimeStretchWavFile(pItem, newFilename);

        await AddPaletteItem(newFilename, pItem.TargetTempo);

        return;
    }

    /// <summary>
    /// Encodes tempo, bars and extra beats, then the date and time; 120 BPM, 4 bars and 0 beats
    /// give a name starting ws_120_4_0_.
    /// </summary>
    private void RefreshOutputFileName() =>
        OutputFileName = $"ws_{Tempo}_{Bars}_{Beats}_{DateTime.Now.ToString("yyyyMMdd_hhmm")}.wav";

    private async void BrowseFolder()
    {
        CancellationToken cancellationToken = default;
        await PickFolder(cancellationToken);
    }

    /// <summary>
    /// OutputFolder changes only when the picker returns a folder; cancellation or any exception
    /// leaves it as it was.
    /// </summary>
    private async Task PickFolder(CancellationToken cancellationToken)
    {
        try
        {
            var folder = await FolderPicker.Default.PickAsync(cancellationToken);
            if (folder.Folder != null)
            {
                OutputFolder = folder.Folder.Path;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Empties the palette and unassigns every slot without touching its play levels.
    /// SelectedWavSlot is cleared first so that assigning slot 0 afterwards runs the full setter
    /// even if slot 0 was already selected, which resets every other slot's IsSelected.
    /// </summary>
    private void ClearAll()
    {
        SelectedPaletteItem = null;
        PaletteItems.Clear();
        SelectedWavSlot = null;
        foreach (var slot in WavSlots)
            slot.PaletteItem = null;
        if (WavSlots.Any())
            SelectedWavSlot = WavSlots[0];
        OnPropertyChanged(nameof(HasPaletteItems));
    }

    public bool HasPaletteItems => PaletteItems.Any();

    private async void GenerateWav()
    {
        try
        {
            if (WavSlots.Count == 0)
            {
            }
            else if (!Directory.Exists(OutputFolder))
            {
                LastException = new DirectoryNotFoundException("Directory not found: " + OutputFolder);
            }
            else
            {
                // Each slot is evaluated against the part built for the slot before it, starting
                // from null for the first slot.
                var wavParts = new List<WavPart>();
                var firstSlot = WavSlots[0];
                var wavPart = WavPart.EvaluateSlot(null, firstSlot);
                wavParts.Add(wavPart);

                foreach (var slot in WavSlots)
                {
                    if (slot == firstSlot)
                        continue;
                    wavPart = WavPart.EvaluateSlot(wavPart, slot);
                    // EvaluateSlot may hand back a part already in the list; the Contains check
                    // keeps it from being concatenated twice.
                    if (!wavParts.Contains(wavPart))
                    {
                        wavParts.Add(wavPart);
                    }
                }

                var targetFileName = Path.Combine(OutputFolder, OutputFileName);
                // When the preview player points at the file about to be overwritten, it is
                // disconnected and cleared first.
                if (WavFile.FileLocation == targetFileName)
                {
                    WavFile.Disconnect();
                    WavFile.FileLocation = string.Empty;
                }
                await WavHelper.ConcatenateWavFiles(wavParts, targetFileName);
                CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Information, "Wav file generated: " + targetFileName);
                // Drops any earlier palette entry for this path, since AddPaletteItem would
                // otherwise return the stale entry instead of reading the new file.
                RemovePaletteItem(targetFileName);
                // Tempo always lies between 40 and 300, so bpm is non-zero and no tempo prompt
                // appears. AddPaletteItem also selects the new item, which points WavFile at the
                // generated file for the playback below. ConfigureAwait(false) lets the rest run
                // off the UI thread.
                var pItem = await AddPaletteItem(targetFileName, CommonObjectService.ViewModel.WavStudio.Session.Tempo).ConfigureAwait(false);
                pItem.IsOutputFile = true;
                if (ShowFolderOnCreation)
                {
                    await Launcher.OpenAsync(OutputFolder);
                }
                if (PlayWavOnCreation)
                {
                    WavFile.StopAudio();
                    await WavFile.PlayAudio();
                }
            }
        }
        catch (Exception ex)
        {
            LastException = ex;
        }
    }

    private async void Import()
    {
        await PickAndShowNew();
    }

    /// <summary>
    /// Returns the picked path even when it is not imported because its extension is not wav, mp3
    /// or m4a (in any case) or the file is missing. After an error it shows a notification and
    /// returns null.
    /// </summary>
    public async Task<string> PickAndShowNew()
    {
        try
        {
            var fileName =await DialogService.PickWavFileAsync();

            if (fileName != null)
                if (fileName.EndsWith("wav", StringComparison.InvariantCultureIgnoreCase) || fileName.EndsWith("mp3", StringComparison.InvariantCultureIgnoreCase) ||
                    fileName.EndsWith("m4a", StringComparison.InvariantCultureIgnoreCase))
                    if (File.Exists(fileName))
                        await ImportFile(fileName);
            return fileName;
        }
        catch (Exception e)
        {
            CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Error, e.Message);
        }

        return null;
    }

    private async Task ImportFile(string wavFileName)
    {
        var converted = false;
        var name = Path.GetFileName(wavFileName);
        // Non-WAV input is converted first; ConvertToWav has already reported any failure, so this
        // just stops.
        if (!wavFileName.EndsWith(".wav", StringComparison.InvariantCultureIgnoreCase))
        {
            wavFileName = ConvertToWav(wavFileName);
            if (string.IsNullOrWhiteSpace(wavFileName) || !File.Exists(wavFileName))
                return;
            else
                converted = true;
        }

        var wavInfo = new WavInfo(wavFileName);
        wavInfo.GetBpm();
        // Files not already 44.1 kHz, 2-channel and 32-bit are rewritten beside the source with an
        // _rc.WAV suffix, so kick.wav becomes kick_rc.WAV.
        if (wavInfo.SampleRate != 44100 || wavInfo.Channels != 2 || wavInfo.BitsPerSample != 32)
        {
            var convertedWavFileName = Path.Combine(Path.GetDirectoryName(wavFileName) ?? throw new InvalidOperationException(), Path.GetFileNameWithoutExtension(wavFileName) + "_rc.WAV");

            var wavConvertor = new WavConvertor();
            var result = wavConvertor.ConvertWav(wavInfo, wavFileName, convertedWavFileName);
            if (!result)
            {
                CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Error, "could not convert WAV to RC format: " + wavConvertor.LastException.Message, wavConvertor.LastException);
                return;
            }
            WavHelper.PackWavFile512(convertedWavFileName);
            // Only the intermediate file made from non-WAV input is deleted; a WAV the user picked
            // stays in place.
            if (converted)
            {
                File.Delete(wavFileName);
            }
            wavFileName = convertedWavFileName;
            wavInfo = new WavInfo(wavFileName);
            wavInfo.GetBpm();
        }
        else
        {
            WavHelper.PackWavFile512(wavFileName);
        }
        // A bpm of 0 makes AddPaletteItem look up or ask for a tempo. Files converted from another
        // format show the picked file's name, since their working file is named differently.
        await AddPaletteItem(wavFileName, 0, converted ? name : null);
    }

    /// <summary>
    /// An empty result from the helper triggers an error notification carrying
    /// WavHelper.LastException and returns null.
    /// </summary>
    private string ConvertToWav(string sourceFileName)
    {
        var filePath = WavHelper.ConvertToWav(sourceFileName);
        if (string.IsNullOrWhiteSpace(filePath))
        {
            CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Error, "could not convert " + sourceFileName + " to RC WAV format: " + WavHelper.LastException.Message, WavHelper.LastException);
            return null;
        }
        return filePath;
    }

    public PaletteItem SelectedPaletteItem
    {
        get => _selectedPaletteItem;
        set
        {
            // The guard skips repeated assignments, so the player is not stopped and reloaded for
            // an item that is already selected.
            if (_selectedPaletteItem == value) return;
            _selectedPaletteItem = value;
            if (value != null)
            {
                value.IsSelected = true;
                SetAudioPlayer(value);
                foreach (var pItem in CommonObjectService.ViewModel.WavStudio.Session.PaletteItems)
                {
                    if (pItem != _selectedPaletteItem)
                    {
                        pItem.IsSelected = false;
                    }
                }
            }
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasPaletteItems));
        }
    }

    private bool _showFolderOnCreation = false;

    public bool ShowFolderOnCreation
    {
        get => _showFolderOnCreation; 
        set
        {
            _showFolderOnCreation = value;
            OnPropertyChanged();
        }
    }

    private bool _playWavOnCreation = true;

    public bool PlayWavOnCreation
    {
        get => _playWavOnCreation;
        set
        {
            _playWavOnCreation = value;
            OnPropertyChanged();
        }
    }

    public string OutputFileName
    {
        get => _outputFileName;
        set
        {
            _outputFileName = value;
            OnPropertyChanged();
        }
    }

    public string OutputFolder
    {
        get => _outputFolder;
        set
        {
            // Every assignment, including the constructor's, is saved to Preferences.
            _outputFolder = value;
            UpdateWavStudioOutputFolder();
            OnPropertyChanged();
        }
    }

    private void UpdateWavStudioOutputFolder()
    {
        Preferences.Default.Set(_outputFolderKey, OutputFolder);
    }

    /// <summary>
    /// Stops current playback before switching file, records whether the file is on disk and uses
    /// the clip's play level as volume. It then asks the player's command to re-check whether it
    /// can run.
    /// </summary>
    private void SetAudioPlayer(PaletteItem value)
    {
        if (value != null)
        {
            WavFile.StopAudio();
            WavFile.FileLocation = value.FileName;
            WavFile.Exists = File.Exists(value.FileName);
            WavFile.PlayVolume = value.PlayLevel;
            ((Command)WavFile.ActionCommand).ChangeCanExecute();
        }
    }

    public ObservableCollection<PaletteItem> PaletteItems
    {
        get => _paletteItems;
        set
        {
            _paletteItems = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<WavSlot> WavSlots
    {
        get => _wavSlots;
        set
        {
            _wavSlots = value;
            OnPropertyChanged();
        }
    }

    private int _slotsPerRow = 4;

    public int SlotsPerRow
    {
        get => _slotsPerRow;
        set
        {
            _slotsPerRow = value;
            OnPropertyChanged();
        }
    }

    public WavSlot SelectedWavSlot
    {
        get => _selectedWavSlot;
        set
        {
            // Setting IsSelected on the new slot calls WavSlot.IsSelected, which assigns this
            // property again; this guard ends that loop at once.
            if (_selectedWavSlot == value) return;
            _selectedWavSlot = value;
            if (_selectedWavSlot != null)
            {
                ((Command)_selectedWavSlot.RemoveCommand).ChangeCanExecute();
                if (WavSlots != null)
                    foreach (var wavSlot in WavSlots)
                    {
                        if (wavSlot != _selectedWavSlot)
                        {
                            wavSlot.IsSelected = false;
                        }
                    }
                _selectedWavSlot.IsSelected = true;
            }
            OnPropertyChanged();
        }
    }

    public WavFile WavFile
    {
        get => _wavFile;
        set
        {
            _wavFile = value;
            OnPropertyChanged();
        }
    }

    private bool _showBeats = true;

    public bool ShowBeats
    {
        get => _showBeats;
        set
        {
            // This guard lets GenerateWavSections force ShowBeats to true while recursing at most
            // once.
            if (value == _showBeats) return;
            _showBeats = value;
            OnPropertyChanged();
            GenerateWavSections();
        }
    }

    /// <summary>
    /// Set by the Beats setter: true only while Beats is 0, since extra beats force the beat view.
    /// </summary>
    private bool _showShowBeats = true;

    public bool ShowShowBeats
    {
        get => _showShowBeats;
        set
        {
            _showShowBeats = value;
            OnPropertyChanged();
        }
    }


    public int Bars
    {
        get => _bars;
        set
        {
            // Out-of-range values are not thrown; they go to LastException as a warning and the
            // old value stays.
            if (value < 1 || value > 128)
            {
                LastException = new ArgumentOutOfRangeException("Bars must be between 1 and 128");
            }
            else
            {
                _bars = value;
                OnPropertyChanged();
                GenerateWavSections();
            }
        }
    }

    /// <summary>
    /// Rebuilds WavSlots from the timing settings, with one slot per beat in beat view or one per
    /// bar otherwise, and puts clips back by bar and beat.
    /// </summary>
    private void GenerateWavSections()
    {
        try
        {
            // A partial bar cannot be shown as bar slots, so extra beats force the beat view.
            if (Beats > 0)
            {
                ShowBeats = true;
            }
            SlotsPerRow = ShowBeats ? BeatsInBar : 4;
            // Example: 4 bars of 4 with 2 extra beats gives 4 * 4 + 2 = 18 beat slots. In bar view
            // Beats is 0 by the rule above, so the count is Bars.
            int count = ShowBeats ? Bars * BeatsInBar + Beats : Bars + Beats;
            string label = ShowBeats ? "Beat" : "Bar";

            // Seconds per slot: 60 / Tempo per beat, times BeatsInBar in bar view. At 120 BPM in
            // 4/4 that is 0.5 s per beat slot or 2.0 s per bar slot.
            var timePerMeasure = (float) (60.0 / Tempo * (ShowBeats ? 1 : BeatsInBar));
            var durationPerMeasure = (float)(60.0 / Tempo * BeatsInBar);

            // Assignments are keyed by (bar, beat) so they survive the rebuild. Bar slots all have
            // beat 1, so switching from beat view to bar view keeps only clips on the first beat
            // of each bar, and positions that no longer exist lose their clips.
            var currentSlotData = new Dictionary<(int Bar, int Beat), PaletteItem>();
            if (WavSlots != null)
            {
                foreach (var s in WavSlots)
                {
                    if (s.HasPaletteItem)
                    {
                        currentSlotData[(s.BarNumber, s.BeatNumber)] = s.PaletteItem;
                    }
                }
            }
            SelectedWavSlot = null;
            if (WavSlots == null)
            {
                WavSlots = new ObservableCollection<WavSlot>();
            }
            else
            {
                WavSlots.Clear();
            }

            for (int i = 0; i < count; i++)
            {
                // With 4 beats per bar, i = 16 is bar 5, beat 1, and i = 17 is bar 5, beat 2.
                var barNumber = ShowBeats ? (i / _beatsInBar) + 1 : i + 1;
                var beatNumber = ShowBeats ? (i % _beatsInBar) + 1 : 1;
                var colorIndex = (barNumber - 1) % colorPalette.Count;
                var color = colorPalette[colorIndex];

                var slot = new WavSlot ();
                slot.BarNumber = barNumber;
                slot.BeatNumber = beatNumber;
                slot.SlotDuration = timePerMeasure;
                // 44100 matches the sample rate that imports are converted to; 0.5 s gives 22050
                // samples.
                slot.SlotSamples = (long)Math.Floor(44100 * timePerMeasure);
                slot.Name = $"{label} {i + 1}";
                slot.BackgroundColor = color;

                if (currentSlotData.TryGetValue((barNumber, beatNumber), out var paletteItem))
                {
                    slot.PaletteItem = paletteItem;
                }

                WavSlots.Add(slot);
            }
            if (WavSlots.Any())
                SelectedWavSlot = WavSlots[0];
            RefreshOutputFileName();
        }
        catch (Exception e)
        {
            LastException = e;
        }
    }

    private void UpdatePaletteItems()
    {
        if (PaletteItems == null)
            PaletteItems = new ObservableCollection<PaletteItem>();

        foreach (var pItem in PaletteItems)
        {
            pItem.CalculateMeasures(Tempo, BeatsInBar);
        }
    }


    public int Beats
    {
        get => _beats;
        set
        {
            // The upper limit is the current BeatsInBar, so 0 to 4 in 4/4.
            if (value < 0 || value > _beatsInBar)
            {
                LastException = new ArgumentOutOfRangeException($"Beats must be between 0 and {_beatsInBar}");
            }
            else
            {
                _beats = value;
                OnPropertyChanged();
                GenerateWavSections();
                // Updated after the rebuild, because any non-zero Beats has just forced ShowBeats
                // on.
                ShowShowBeats = value == 0;
            }
        }
    }

    public int BeatsInBar
    {
        get => _beatsInBar;
        set
        {
            if (value < 1 || value > 16)
            {
                LastException = new ArgumentOutOfRangeException("BeatsInBar must be between 1 and 16");
            }
            else
            {
                _beatsInBar = value;
                OnPropertyChanged();
                GenerateWavSections();
            }
        }
    }

    public double Tempo
    {
        get => _tempo;
        set
        {
            if (value < 40 || value > 300)
            {
                LastException = new ArgumentOutOfRangeException("Tempo must be between 40 and 300");
            }
            else
            {
                // The tempo is stored to one decimal, so 128.36 becomes 128.4. The slots are
                // rebuilt before the clip measures are recomputed.
                _tempo = Math.Round(value, 1);
                OnPropertyChanged();
                GenerateWavSections();
                UpdatePaletteItems();
            }
        }
    }

    public ICommand RefreshWavsCommand { get; private set; }
    public ICommand ImportCommand { get; private set; }
    public ICommand GenerateCommand { get; private set; }
    public ICommand ClearAllCommand { get; private set; }
    public ICommand BrowseFolderCommand { get; private set; }
    private Exception _lastException;

    /// <summary>
    /// An existing entry for the same path is returned as it is. With no bpm given, a suggestion
    /// equal to the session tempo is used; otherwise the user is asked. The result is null if the
    /// user cancels. The first clip sets the session tempo. A given name is the one it shows.
    /// </summary>
    internal async Task<PaletteItem> AddPaletteItem(string fileName, double bpm = 0, string name = null)
    {
        if (PaletteItems == null)
            PaletteItems = new ObservableCollection<PaletteItem>();
        // Paths are compared as exact strings, so the same file under a differently written path
        // is added again.
        if (PaletteItems.Any(p => p.FileName == fileName))
            return PaletteItems.FirstOrDefault(p => p.FileName == fileName);
        var pItem = new PaletteItem(fileName);
        if (name != null) pItem.WavInfo.Name = name;

        if (bpm == 0)
        {
            var sessionBpm = CommonObjectService.ViewModel.WavStudio.Session.Tempo;
            pItem.WavInfo.GetBpmSuggestions(4);
            if (pItem.WavInfo.SuggestedBpms.Any())
            {
                // A suggestion is taken only when it equals the session tempo exactly; otherwise
                // the user is asked.
                var suggested = pItem.WavInfo.SuggestedBpms.Where(sbpm => sbpm.Bpm == sessionBpm).FirstOrDefault();
                if (suggested != null)
                    bpm = suggested.Bpm;
            }
            if (bpm == 0)
            {
                var bpmInfo = await CommonObjectService.ViewModel.GetBpmInfo(pItem.WavInfo, "Import " + pItem.WavInfo.Name,
                    Tempo, BeatsInBar);
                if (bpmInfo == null)
                {
                    CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Information, "Wav file '" + pItem.WavInfo.Name + "' was not imported as BPM info was not supplied.");
                    return null;
                }
                bpm = bpmInfo.Bpm;
            }
        }
        pItem.Tempo = bpm;
        // Measures use the current session tempo; for the first clip, the Tempo change below
        // recomputes them through UpdatePaletteItems.
        pItem.CalculateMeasures(Tempo, BeatsInBar);
        PaletteItems.Add(pItem);
        // A bpm outside 40 to 300 is rejected by the Tempo setter with a warning, which leaves the
        // session tempo unchanged.
        if (PaletteItems.Count == 1)
        {
            Tempo = bpm;
        }
        SelectedPaletteItem = pItem;
        return pItem;
    }

    /// <summary>
    /// After removal, the item now at the same index is selected, or the last item if the removed
    /// one was last; removing index 2 of 3 selects index 1. An unknown path changes nothing.
    /// </summary>
    internal void RemovePaletteItem(string fileName)
    {
        if (PaletteItems == null)
            PaletteItems = new ObservableCollection<PaletteItem>();
        var paletteItem = PaletteItems.FirstOrDefault(p => p.FileName == fileName);
        var paletteIndex = PaletteItems.IndexOf(paletteItem);
        if (paletteItem != null)
        {
            PaletteItems.Remove(paletteItem);
            if (PaletteItems.Count > 0)
                SelectedPaletteItem = PaletteItems[Math.Min(paletteIndex, PaletteItems.Count - 1)];
        }
    }

    public Exception LastException
    {
        get => _lastException;
        set
        {
            _lastException = value;
            OnPropertyChanged();
            if (value != null)
            {
                CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Warning, value.Message);
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnPropertyChanged([CallerMemberName] string name = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
