/*
 * Measures and changes the loudness of media files. One method computes the gain that brings an
 * audio file's peak to 0.98, and another writes a gain-adjusted 16-bit WAV copy through NAudio. A
 * third has ffmpeg from PATH rewrite a video's audio. Outputs go next to the source.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using NAudio.Wave;

namespace MaterialManager.Services;

public class VolumeAdjustService
{
    public Task<float> ComputeNormalizeGainDbAsync(string inputPath)
    {
        return Task.Run(() =>
        {
            using var reader = new AudioFileReader(inputPath);
            float maxPeak = 0f;
            // Holds SampleRate*4 floats, which is four seconds of mono or two of stereo, because
            // channels are interleaved.
            var buffer = new float[reader.WaveFormat.SampleRate * 4];
            int samplesRead;
            while ((samplesRead = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < samplesRead; i++)
                    maxPeak = Math.Max(maxPeak, Math.Abs(buffer[i]));
            }
            // Silence has no peak to scale, so it returns 0 dB instead of dividing by zero.
            if (maxPeak <= 0f) return 0f;
            float targetPeak = 0.98f; // -0.175 dBFS headroom
            // A peak of 0.5 gives a gain of 1.96, and 20*log10(1.96) is about 5.85 dB. A peak
            // above 0.98 yields a negative value.
            float gain = targetPeak / maxPeak;
            return 20f * MathF.Log10(gain);
        });
    }

    public Task<string?> AdjustAudioVolumeAsync(string inputPath, float gainDb)
    {
        return Task.Run(() =>
        {
            float gain = MathF.Pow(10, gainDb / 20f);
            string outputPath = BuildOutputPath(inputPath, gainDb, ".wav");
            using var reader = new AudioFileReader(inputPath);
            reader.Volume = gain;
            // Always writes 16-bit PCM WAV whatever the input format, which is why the output
            // extension is fixed to .wav.
            WaveFileWriter.CreateWaveFile16(outputPath, reader);
            return (string?)outputPath;
        });
    }

    public async Task<string?> AdjustVideoVolumeAsync(string inputPath, float gainDb)
    {
        string? ffmpegPath = FindFfmpeg();
        if (ffmpegPath == null) return null;

        string ext = Path.GetExtension(inputPath);
        string outputPath = BuildOutputPath(inputPath, gainDb, ext);
        string sign = gainDb >= 0 ? "+" : string.Empty;
        // Invariant culture keeps the decimal point a period for ffmpeg. The plus sign is added by
        // hand because only negative values carry a sign.
        string gainText = gainDb.ToString("F1", CultureInfo.InvariantCulture);

        var psi = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        psi.ArgumentList.Add("-i");
        psi.ArgumentList.Add(inputPath);
        psi.ArgumentList.Add("-filter:a");
        psi.ArgumentList.Add($"volume={sign}{gainText}dB");
        psi.ArgumentList.Add("-c:v");
        psi.ArgumentList.Add("copy");
        psi.ArgumentList.Add("-y");
        psi.ArgumentList.Add(outputPath);

        using var process = Process.Start(psi);
        if (process == null) return null;
        // Stderr is read while waiting, so ffmpeg cannot block on a full pipe.
        var stderrTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        await stderrTask;
        return process.ExitCode == 0 ? outputPath : null;
    }

    public bool IsFfmpegAvailable() => FindFfmpeg() != null;

    private static string? FindFfmpeg()
    {
        var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Splits on the Windows separator and returns the first directory, in PATH order, that
        // holds ffmpeg.exe.
        foreach (var dir in pathEnv.Split(';'))
        {
            var candidate = Path.Combine(dir.Trim(), "ffmpeg.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static string BuildOutputPath(string inputPath, float gainDb, string ext)
    {
        var dir = Path.GetDirectoryName(inputPath) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(inputPath);
        var sign = gainDb >= 0 ? "+" : string.Empty;
        // The name rounds the gain to whole dB: song.mp3 with 5.85 becomes song_vol+6dB.wav in the
        // same folder, while the ffmpeg filter keeps one decimal.
        return Path.Combine(dir, $"{stem}_vol{sign}{gainDb:F0}dB{ext}");
    }
}
