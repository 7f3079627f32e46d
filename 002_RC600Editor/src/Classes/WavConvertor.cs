using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.IO;
using System.Linq;


namespace RC600_Editor.Classes
{
    internal class WavConvertor
    {
        // Conversion class for audio files to be moved to the RC-600.
        // Converts to 32 bits, IeeeFloat encoding, 2 channels and a sample rate of 44100.

        public Exception LastException { get; set; } = null;


        public bool ConvertWav(WavInfo wavInfo, string sourceFilePath, string destinationFilePath)
        {
            try
            {
                // The previous error is cleared so that LastException only ever describes the
                // current call.
                this.LastException = null;

                // Ensure destination file delete.

                if(File.Exists(destinationFilePath))
                {
                    // An earlier output is removed first, so the final File.Exists check only
                    // reports success for a file written during this call.
                    File.Delete(destinationFilePath);
                }

                // Path of the latest work file, if one was created.

                string workFile = string.Empty;

                // Default values from the wav info.
                // Overridden with the values read from the source file.

                long BitsPerSample = wavInfo.BitsPerSample;
                int channels = wavInfo.Channels;
                long sampleRate = wavInfo.SampleRate;
                bool isIeeeFloat = wavInfo.IsIeeeFloat;
                string encoding = wavInfo.Encoding;

                // First start. Get values from input file, to be able to conversion.

                using (WaveFileReader wfr = new WaveFileReader(sourceFilePath))
                {
                    BitsPerSample = wfr.WaveFormat.BitsPerSample;
                    channels = wfr.WaveFormat.Channels;
                    sampleRate = wfr.WaveFormat.SampleRate;

                    // The encoding is compared as text later, so the enum name is kept here, for
                    // example "Pcm" or "IeeeFloat".
                    encoding = wfr.WaveFormat.Encoding.ToString();
                }

                // Convert bitrate, if needed.
                // The result is written to a work file, which becomes the new source.

                if (BitsPerSample != 32)
                {
                    workFile = destinationFilePath + "_br.WAV";

                    using (var wfr = new NAudio.Wave.WaveFileReader(sourceFilePath))
                    {
                        ISampleProvider mutated = null;
                        if (BitsPerSample == 8)
                        {
                            var sampleConverter = new NAudio.Wave.SampleProviders.Pcm8BitToSampleProvider(wfr);
                            mutated = sampleConverter;
                        }
                        if (BitsPerSample == 16)
                        {
                            var sampleConverter = new NAudio.Wave.SampleProviders.Pcm16BitToSampleProvider(wfr);
                            mutated = sampleConverter;
                        }
                        if (BitsPerSample == 24)
                        {
                            var sampleConverter = new NAudio.Wave.SampleProviders.Pcm24BitToSampleProvider(wfr);
                            mutated = sampleConverter;
                        }
                        // Only 8, 16 and 24 bit sources get a converter; any other width other
                        // than 32 leaves mutated null, so this call throws and the catch records
                        // it in LastException.
                        NAudio.Wave.WaveFileWriter.CreateWaveFile(workFile, mutated.ToWaveProvider());


                    }

                    // Every later step reads from the latest work file, so each stage builds on
                    // the output of the one before.
                    sourceFilePath = workFile;

                    using (WaveFileReader wfr = new WaveFileReader(sourceFilePath))
                    {
                        BitsPerSample = wfr.WaveFormat.BitsPerSample;
                        channels = wfr.WaveFormat.Channels;
                        sampleRate = wfr.WaveFormat.SampleRate;

                        encoding = wfr.WaveFormat.Encoding.ToString();
                    }

                }

                // Convert encoding to IeeeFloat, if needed.
                // The result is written to a work file, which becomes the new source.

                if (encoding != "IeeeFloat")
                {
                    workFile = destinationFilePath + "_fl.WAV";
                    using (var reader = new NAudio.Wave.WaveFileReader(sourceFilePath))
                    {
                        // This target is always 44100 Hz stereo float, whatever the source has.
                        // The reads that follow can therefore leave channels at 2 and sampleRate
                        // at 44100, and the later channel and rate steps are then skipped.
                        var format = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
                        using (var stream = new NAudio.Wave.WaveFormatConversionStream(format, reader))
                        {
                            NAudio.Wave.WaveFileWriter.CreateWaveFile(workFile, stream);
                        }
                    }

                    sourceFilePath = workFile;

                    using (WaveFileReader wfr = new WaveFileReader(sourceFilePath))
                    {
                        channels = wfr.WaveFormat.Channels;
                        sampleRate = wfr.WaveFormat.SampleRate;

                        encoding = wfr.WaveFormat.Encoding.ToString();
                    }

                }

                // Convert channels, if needed.
                // The result is written to a work file, which becomes the new source.

                if (channels == 1)
                {
                    workFile = destinationFilePath + "_ch.WAV";

                    using (var wfr = new NAudio.Wave.WaveFileReader(sourceFilePath))
                    {
                        var sampleConverter = new NAudio.Wave.SampleProviders.MonoToStereoSampleProvider(wfr.ToSampleProvider());
                        NAudio.Wave.WaveFileWriter.CreateWaveFile(workFile, sampleConverter.ToWaveProvider());
                    }

                    sourceFilePath = workFile;

                    using (WaveFileReader wfr = new WaveFileReader(sourceFilePath))
                    {
                        BitsPerSample = wfr.WaveFormat.BitsPerSample;
                        channels = wfr.WaveFormat.Channels;
                        sampleRate = wfr.WaveFormat.SampleRate;

                        encoding = wfr.WaveFormat.Encoding.ToString();
                    }

                }
                
                // Convert sample rate, if needed.
                // The result is written to a work file.

                if (sampleRate != 44100)
                {
                    workFile = destinationFilePath + "_sr.WAV";

                    using (var wfr = new NAudio.Wave.WaveFileReader(sourceFilePath))
                    {
                        var format = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

                        // Resampling keeps the channel count of the source and outputs 32 bit
                        // float samples. The format built above is used only for its rate of
                        // 44100.
                        var op = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(wfr.ToSampleProvider(), format.SampleRate);
                        NAudio.Wave.WaveFileWriter.CreateWaveFile(workFile, op.ToWaveProvider());
                    }

                }

                // When every format value already matched, no work file exists and workFile is
                // still empty, so the source file itself is copied to the destination.
                if (workFile == string.Empty)
                {
                    workFile = sourceFilePath;
                }
                if (File.Exists(destinationFilePath) == false)
                {
                    // The destination file is a copy of the last work file.

                    if (File.Exists(workFile) == true)
                    {
                        if (destinationFilePath is not null)
                        {
                            File.Copy(workFile, destinationFilePath, true);
                        }
                    }
                }

                // Cleaning up

                if (File.Exists(destinationFilePath + "_br.WAV")) { File.Delete(destinationFilePath + "_br.WAV"); }
                if (File.Exists(destinationFilePath + "_fl.WAV")) { File.Delete(destinationFilePath + "_fl.WAV"); }
                if (File.Exists(destinationFilePath + "_sr.WAV")) { File.Delete(destinationFilePath + "_sr.WAV"); }
                if (File.Exists(destinationFilePath + "_ch.WAV")) { File.Delete(destinationFilePath + "_ch.WAV"); }



                // Success means only that the destination exists. It does not confirm that the
                // format is correct.
                return File.Exists(destinationFilePath);
            }
            catch (Exception ex)
            {
                // The exception is kept rather than rethrown, so callers have to read
                // LastException after a false return.
                this.LastException = ex;
            }

            return false;
        }

        internal bool ConvertToWav(string sourceFilePath, string destinationFilePath)
        {
            try
            {
                // Only files ending in .mp3 are converted; the check ignores case. For any other
                // extension nothing is written, and the result depends only on whether the
                // destination file already exists.
                if (sourceFilePath.ToLower().EndsWith(".mp3") == true)
                {
                    using (var reader = new Mp3FileReader(sourceFilePath))
                    {
                        // CreatePcmStream decodes the MP3 to PCM and keeps the source rate and
                        // channel count; it does not produce float output.
                        using (WaveStream pcmStream = WaveFormatConversionStream.CreatePcmStream(reader))
                        {
                            WaveFileWriter.CreateWaveFile(destinationFilePath, pcmStream);
                        }
                    }

                }

                if (File.Exists(destinationFilePath))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // LastException is not cleared at the start of this method, so after a false
                // return it may still hold an error from an earlier call.
                this.LastException = ex;
            }

            return false;
        }
    }
}
