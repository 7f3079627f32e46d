using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RC600_Editor.Classes;

/// <summary>
/// The WAV studio's file work. Each call returns false (or null) when it fails and keeps the error
/// in LastException.
/// </summary>
public static class WavHelper
{
    private static readonly WaveFormat _rcFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    public static Exception LastException { get; set; }

    /// <summary>
    /// Writes a 32-bit float copy of the file raised (or lowered) so that its loudest sample is at
    /// full scale.
    /// </summary>
    public static bool NormalizeWavFile(string sourceFileName, string targetFileName)
    {
        try
        {
            LastException = null;
            float peak = 0;
            using (var reader = new WaveFileReader(sourceFileName))
            {
                var samples = reader.ToSampleProvider();
                var buffer = new float[samples.WaveFormat.SampleRate * samples.WaveFormat.Channels];
                int read;
                while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
                    for (var i = 0; i < read; i++)
                        peak = Math.Max(peak, Math.Abs(buffer[i]));
            }
            using (var reader = new WaveFileReader(sourceFileName))
            {
                var gain = new VolumeSampleProvider(reader.ToSampleProvider()) { Volume = peak > 0 ? 1 / peak : 1 };
                WaveFileWriter.CreateWaveFile(targetFileName, gain.ToWaveProvider());
            }
            return true;
        }
        catch (Exception ex)
        {
            LastException = ex;
            return false;
        }
    }

    /// <summary>
    /// Writes the clip played at its TargetTempo instead of its Tempo, at the same pitch, as 32-bit
    /// float: windows of the source are overlapped at the new pace, each one moved to where it
    /// best continues the one before (WSOLA).
    /// </summary>
    public static bool TimeStretchWavFile(PaletteItem item, string targetFileName)
    {
        try
        {
            LastException = null;
            if (item.Tempo <= 0 || item.TargetTempo <= 0)
                throw new ArgumentException("The clip's tempo and the target tempo must be set.");
            float[] input;
            WaveFormat format;
            using (var reader = new WaveFileReader(item.FileName))
            {
                var samples = reader.ToSampleProvider();
                format = samples.WaveFormat;
                input = ReadAll(samples).ToArray();
            }
            const int window = 2048, hop = window / 2, seek = 512;
            var channels = format.Channels;
            var frames = input.Length / channels;
            var speed = item.TargetTempo / item.Tempo;
            var outFrames = (int)Math.Round(frames / speed);
            var output = new float[(outFrames + window) * channels];
            var hann = Enumerable.Range(0, window).Select(i => (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / window))).ToArray();
            var previous = 0;
            for (var o = 0; o < outFrames; o += hop)
            {
                var nominal = Math.Min((int)(o * speed), frames - 1);
                var start = o == 0 ? 0 : BestStart(input, channels, frames, previous + hop, nominal, seek, hop);
                for (var i = 0; i < window && start + i < frames; i++)
                {
                    // The first window comes in at full level: nothing overlaps its first half.
                    var weight = o == 0 && i < hop ? 1f : hann[i];
                    for (var c = 0; c < channels; c++)
                        output[(o + i) * channels + c] += input[(start + i) * channels + c] * weight;
                }
                previous = start;
            }
            using var writer = new WaveFileWriter(targetFileName, WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, channels));
            writer.WriteSamples(output, 0, outFrames * channels);
            return true;
        }
        catch (Exception ex)
        {
            LastException = ex;
            return false;
        }
    }

    /// <summary>
    /// The start within seek frames of nominal whose first frames match best (cross-correlation of
    /// the first channel) the frames that follow the previous window's overlap.
    /// </summary>
    private static int BestStart(float[] x, int channels, int frames, int natural, int nominal, int seek, int length)
    {
        if (natural + length >= frames)
            return nominal;
        var best = nominal;
        var bestScore = double.MinValue;
        for (var s = Math.Max(0, nominal - seek); s <= nominal + seek && s + length < frames; s++)
        {
            double score = 0;
            for (var i = 0; i < length; i += 4)
                score += x[(s + i) * channels] * x[(natural + i) * channels];
            if (score > bestScore)
            {
                bestScore = score;
                best = s;
            }
        }
        return best;
    }

    /// <summary>
    /// Writes the parts one after the other as a 44.1 kHz stereo 32-bit float WAV: each part is its
    /// clip, cut or filled with silence to the part's length, under the part's volume curve.
    /// </summary>
    public static Task<bool> ConcatenateWavFiles(IEnumerable<WavPart> parts, string targetFileName) => Task.Run(() =>
    {
        try
        {
            LastException = null;
            using var writer = new WaveFileWriter(targetFileName, _rcFormat);
            var buffer = new float[2 * 4410];
            foreach (var part in parts)
            {
                using var reader = part.PaletteItem == null ? null : new WaveFileReader(part.PaletteItem.FileName);
                var clip = reader == null ? null : ToRcFormat(reader.ToSampleProvider());
                var points = part.VolumePoints;
                var p = 0;
                for (long done = 0; done < part.Samples;)
                {
                    var frames = (int)Math.Min(buffer.Length / 2, part.Samples - done);
                    var read = clip == null ? 0 : ReadFully(clip, buffer, frames * 2);
                    Array.Clear(buffer, read, frames * 2 - read);
                    for (var i = 0; i < frames; i++)
                    {
                        var volume = 1f;
                        if (points.Count > 1)
                        {
                            var t = (done + i) / 44100f;
                            while (p + 2 < points.Count && points[p + 1].TimeInSeconds <= t) p++;
                            var (a, b) = (points[p], points[p + 1]);
                            volume = b.TimeInSeconds > a.TimeInSeconds
                                ? a.Volume + (b.Volume - a.Volume) * Math.Clamp((t - a.TimeInSeconds) / (b.TimeInSeconds - a.TimeInSeconds), 0, 1)
                                : b.Volume;
                        }
                        buffer[2 * i] *= volume;
                        buffer[2 * i + 1] *= volume;
                    }
                    writer.WriteSamples(buffer, 0, frames * 2);
                    done += frames;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            LastException = ex;
            return false;
        }
    });

    /// <summary>
    /// Fills the file's audio up with silence, in place, to a whole number of 512-byte blocks.
    /// </summary>
    public static bool PackWavFile512(string fileName)
    {
        try
        {
            LastException = null;
            var temp = fileName + ".pack";
            using (var reader = new WaveFileReader(fileName))
            {
                var pad = (int)((512 - reader.Length % 512) % 512);
                if (pad == 0)
                    return true;
                using var writer = new WaveFileWriter(temp, reader.WaveFormat);
                reader.CopyTo(writer);
                writer.Write(new byte[pad], 0, pad);
            }
            File.Move(temp, fileName, true);
            return true;
        }
        catch (Exception ex)
        {
            LastException = ex;
            return false;
        }
    }

    /// <summary>
    /// Decodes an MP3 file (NLayer, a managed decoder) to a 32-bit float WAV in a temp file of its
    /// own and returns its path; null for any other format or a failure.
    /// </summary>
    public static string? ConvertToWav(string sourceFileName)
    {
        try
        {
            LastException = null;
            if (!sourceFileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only MP3 files can be converted to WAV: " + Path.GetFileName(sourceFileName));
            using var mpeg = new NLayer.MpegFile(sourceFileName);
            var target = Path.GetTempFileName();
            using var writer = new WaveFileWriter(target, WaveFormat.CreateIeeeFloatWaveFormat(mpeg.SampleRate, mpeg.Channels));
            var buffer = new float[mpeg.SampleRate * mpeg.Channels];
            int read;
            while ((read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
                writer.WriteSamples(buffer, 0, read);
            return target;
        }
        catch (Exception ex)
        {
            LastException = ex;
            return null;
        }
    }

    private static ISampleProvider ToRcFormat(ISampleProvider source)
    {
        if (source.WaveFormat.Channels > 2)
            throw new NotSupportedException("Only mono and stereo clips can be used.");
        if (source.WaveFormat.Channels == 1)
            source = new MonoToStereoSampleProvider(source);
        return source.WaveFormat.SampleRate == 44100 ? source : new WdlResamplingSampleProvider(source, 44100);
    }

    private static int ReadFully(ISampleProvider source, float[] buffer, int count)
    {
        var total = 0;
        int read;
        while (total < count && (read = source.Read(buffer, total, count - total)) > 0)
            total += read;
        return total;
    }

    private static List<float> ReadAll(ISampleProvider source)
    {
        var all = new List<float>();
        var buffer = new float[source.WaveFormat.SampleRate * source.WaveFormat.Channels];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            all.AddRange(buffer.AsSpan(0, read));
        return all;
    }
}
