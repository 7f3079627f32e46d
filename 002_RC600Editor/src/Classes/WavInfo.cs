using System.Collections.ObjectModel;
using NAudio.Wave;

namespace RC600_Editor.Classes;

/// <summary>
/// A tempo for a clip, with the reading of it shown to the user.
/// </summary>
public class BpmInfo
{
    public double Bpm { get; init; }
    public string Info { get; init; }
}

/// <summary>
/// The format and length of a WAV file, read from its header, and the tempos its length allows.
/// A file that can't be read leaves every value at 0 and the error in LastException.
/// </summary>
public class WavInfo
{
    public WavInfo(string fileName)
    {
        Name = Path.GetFileName(fileName);
        try
        {
            using var reader = new WaveFileReader(fileName);
            var format = reader.WaveFormat;
            SampleRate = format.SampleRate;
            Channels = format.Channels;
            BitsPerSample = format.BitsPerSample;
            IsIeeeFloat = format.Encoding == WaveFormatEncoding.IeeeFloat;
            Encoding = format.Encoding.ToString();
            SampleCount = reader.Length / format.BlockAlign;
            Duration = (double)SampleCount / SampleRate;
            // Loop tools state the tempo in an 'acid' chunk: a float at byte 20.
            var acid = reader.ExtraChunks.FirstOrDefault(c => c.IdentifierAsString == "acid" && c.Length >= 24);
            if (acid != null)
                _fileBpm = Math.Round(BitConverter.ToSingle(reader.GetChunkData(acid), 20), 1);
        }
        catch (Exception ex)
        {
            LastException = ex;
        }
    }

    private readonly double _fileBpm;

    public string Name { get; set; }
    public int SampleRate { get; }
    public int Channels { get; }
    public int BitsPerSample { get; }
    public bool IsIeeeFloat { get; }
    public string Encoding { get; }

    /// <summary>
    /// Length in sample frames (one sample per channel).
    /// </summary>
    public long SampleCount { get; }

    /// <summary>
    /// Length in seconds.
    /// </summary>
    public double Duration { get; }

    public Exception LastException { get; set; }

    public BpmInfo BpmInfo { get; set; }

    public ObservableCollection<BpmInfo> SuggestedBpms { get; } = [];

    /// <summary>
    /// The tempo the file itself states, which then becomes BpmInfo; 0 when it states none.
    /// </summary>
    public double GetBpm()
    {
        if (_fileBpm is >= 40 and <= 300)
            BpmInfo = new BpmInfo { Bpm = _fileBpm, Info = $"{_fileBpm:0.0} BPM, stated in the file" };
        return _fileBpm is >= 40 and <= 300 ? _fileBpm : 0;
    }

    /// <summary>
    /// Fills SuggestedBpms with the tempos (40 to 300 BPM, to 0.1) at which the clip lasts a whole
    /// number of bars of beatsInBar/beatUnit. A tempo counts quarter notes, so a bar of 6/8 holds
    /// three of them.
    /// </summary>
    public void GetBpmSuggestions(int beatsInBar, int beatUnit = 4)
    {
        SuggestedBpms.Clear();
        if (Duration <= 0 || beatsInBar <= 0 || beatUnit <= 0)
            return;
        var quartersPerBar = beatsInBar * 4.0 / beatUnit;
        for (var bars = 1; ; bars++)
        {
            var bpm = Math.Round(bars * quartersPerBar * 60 / Duration, 1);
            if (bpm > 300) break;
            if (bpm >= 40)
                SuggestedBpms.Add(new BpmInfo { Bpm = bpm, Info = Describe(bpm, bars, beatsInBar, beatUnit) });
        }
    }

    /// <summary>
    /// Takes a tempo given by the user as BpmInfo, and as a suggestion when no suggestion has it.
    /// </summary>
    public void SetManualBpm(double bpm, int beatsInBar, int beatUnit)
    {
        var bars = Math.Round(Duration * bpm / 60 / (beatsInBar * 4.0 / beatUnit), 2);
        BpmInfo = SuggestedBpms.FirstOrDefault(s => s.Bpm == bpm) ?? new BpmInfo { Bpm = bpm, Info = Describe(bpm, bars, beatsInBar, beatUnit) };
        if (!SuggestedBpms.Contains(BpmInfo))
            SuggestedBpms.Insert(0, BpmInfo);
    }

    private string Describe(double bpm, double bars, int beatsInBar, int beatUnit) =>
        $"{bpm:0.0} BPM: {bars:0.##} bar{(bars == 1 ? "" : "s")} of {beatsInBar}/{beatUnit} in {Duration:0.000} s";
}
