/*
 * Imports, exports and deletes the WAV of one track folder, and exposes a command that plays all
 * WAVs. Import picks a file, converts it to 44.1 kHz stereo float when needed, and replaces the
 * folder's visible WAVs with one copy named after the folder. If the import's BPM differs from the
 * memory tempo, it rewrites that tempo and saves. Import and delete call DisconnectWavFiles before
 * touching files and GetWavs afterwards to rebuild the track list.
 */
using System.Windows.Input;
using RC600_Editor.Services;

namespace RC600_Editor.Classes;

/// <summary>
/// The audio manager's actions on one track's WAV: import, export and delete; and play all.
/// </summary>
public partial class RcFile
{
    private ICommand _playAllWavsCommand;

    /// <summary>
    /// The command is created on first access and the same instance is returned afterwards.
    /// </summary>
    public ICommand PlayAllWavsCommand => _playAllWavsCommand ??= new Command(async () => await PlayAllWavs());

    /// <summary>
    /// Picks an audio file (an MP3 is decoded to WAV first) and puts it in the track's folder in the
    /// looper's format (44.1 kHz stereo 32-bit float). A file that states no BPM is asked one in
    /// the BPM dialog; cancelling imports nothing. A BPM other than the memory's tempo becomes the
    /// memory's tempo, and the memory is saved.
    /// </summary>
    public async Task ImportWav(WavFile wavFile)
    {
        var fileName = await DialogService.PickWavFileAsync();
        if (string.IsNullOrWhiteSpace(fileName)) return;
        // A .wav is used as picked; any other file goes through WavHelper.ConvertToWav, whose null
        // result signals failure, with the cause left in WavHelper.LastException.
        var source = fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? fileName : WavHelper.ConvertToWav(fileName);
        if (source == null)
        {
            SendNotificationMessage(NotifyMessageLevel.Error, "could not convert " + fileName + " to RC WAV format: " + WavHelper.LastException.Message, WavHelper.LastException);
            return;
        }

        var rcWav = source;
        try
        {
            var wavInfo = new WavInfo(source) { Name = Path.GetFileName(fileName) };
            if (wavInfo.LastException != null) throw wavInfo.LastException;
            EnsureInitialized();
            var bpm = wavInfo.GetBpm();
            // A BPM of 0 means the file states none; a cancelled dialog yields null, which also
            // becomes 0 and stops the import.
            if (bpm == 0) bpm = (await GetBpmInfo(wavInfo))?.Bpm ?? 0;
            if (bpm == 0)
            {
                SendNotificationMessage(NotifyMessageLevel.Information, "Wav file '" + wavInfo.Name + "' was not imported as BPM info was not supplied.");
                return;
            }

            // Only a file that differs from 44100 Hz, 2 channels or IEEE float is converted, into
            // a temporary "_rc.WAV" copy; otherwise rcWav stays equal to source.
            if (wavInfo.SampleRate != 44100 || wavInfo.Channels != 2 || !wavInfo.IsIeeeFloat)
            {
                rcWav = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(source) + "_rc.WAV");
                var wavConvertor = new WavConvertor();
                if (!await Task.Run(() => wavConvertor.ConvertWav(wavInfo, source, rcWav)))
                    throw wavConvertor.LastException;
            }

            DisconnectWavFiles();
            Directory.CreateDirectory(wavFile.DirectoryName);
            // Every visible WAV in the folder is removed first, so the track ends up with one
            // file, e.g. folder "…/X" gets "X.WAV".
            foreach (var wav in VisibleWavs(wavFile.DirectoryName).ToList()) File.Delete(wav);
            var target = Path.Combine(wavFile.DirectoryName, Path.GetFileName(wavFile.DirectoryName) + ".WAV");
            File.Copy(rcWav, target, true);
            WavHelper.PackWavFile512(target);
            GetWavs();
            SendNotificationMessage(NotifyMessageLevel.Information, $"{StringName}: {wavInfo.Name} imported into track {wavFile.Index + 1} at {bpm:0.0} BPM");

            // The tempo value is kept in tenths of a BPM: 98.76 BPM rounds to 98.8 for the
            // comparison and is stored as 988, and the measure length is recomputed from that
            // stored value.
            if (Math.Round(bpm, 1) != Tempo && GetRcValueByKey("mem|MASTER|A|Tempo") is { } tempo)
            {
                tempo.Value = (int)Math.Round(bpm * 10);
                if (GetRcValueByKey("mem|MASTER|B|Measure Length") is { } measureLength)
                    measureLength.Value = CalculateMeasureLength(tempo.Value);
                await Save();
            }
        }
        catch (Exception ex)
        {
            LastException = ex;
            SendNotificationMessage(NotifyMessageLevel.Error, "could not convert WAV to RC format: " + ex.Message, ex);
        }
        finally
        {
            // Only temporary files are removed: the converted copy when one was made, and the
            // decoded output when the picked file was not a WAV.
            if (rcWav != source) File.Delete(rcWav);
            if (source != fileName) File.Delete(source);
        }
    }

    /// <summary>
    /// Copies the track's WAV into a folder the user picks.
    /// </summary>
    public async Task ExportWav(WavFile wavFile)
    {
        if (!wavFile.Exists) return;
        var folder = await DialogService.PickFolder();
        if (string.IsNullOrWhiteSpace(folder)) return;
        try
        {
            var target = Path.Combine(folder, Path.GetFileName(wavFile.FileLocation));
            File.Copy(wavFile.FileLocation, target, true);
            SendNotificationMessage(NotifyMessageLevel.Information, $"{StringName}: track {wavFile.Index + 1} exported to {target}");
        }
        catch (Exception ex)
        {
            LastException = ex;
            SendNotificationMessage(NotifyMessageLevel.Error, $"{StringName}: export failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Deletes the track's WAV. The track list is rebuilt even when the delete fails.
    /// </summary>
    public void DeleteWav(WavFile wavFile)
    {
        if (!wavFile.Exists) return;
        try
        {
            DisconnectWavFiles();
            File.Delete(wavFile.FileLocation);
            SendNotificationMessage(NotifyMessageLevel.Information, $"{StringName}: track {wavFile.Index + 1} WAV deleted");
        }
        catch (Exception ex)
        {
            LastException = ex;
            SendNotificationMessage(NotifyMessageLevel.Error, $"{StringName}: delete failed: {ex.Message}", ex);
        }

        GetWavs();
    }
}
