/*
 * Draws a waveform preview for the audio file in FilePath on a canvas, with a playhead line at
 * PlaybackPosition. Setting FilePath clears the canvas and reads peak values on a background
 * thread. WAV files with 8- or 16-bit samples are scanned for the largest first-channel value in
 * each segment, and other files or failed reads get a generated curve seeded from the path's hash.
 * The peaks are kept in _peaks so a canvas resize can redraw without reading the file again, and
 * each redraw ends by drawing the playhead again.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MaterialManager.Views.Controls;

public partial class AudioWaveformControl : UserControl
{
	/// <summary>
	/// Number of peaks per waveform; 200 peaks over a 400-pixel canvas puts one point every 2
	/// pixels.
	/// </summary>
	private const int SampleCount = 200;

	/// <summary>
	/// Peaks in the range 0 to 1, or null while nothing is loaded; RenderWaveform and the size
	/// handler read it.
	/// </summary>
	private float[]? _peaks;

	public static readonly DependencyProperty FilePathProperty =
		DependencyProperty.Register(
			nameof(FilePath),
			typeof(string),
			typeof(AudioWaveformControl),
			new PropertyMetadata(null, OnFilePathChanged));

	public static readonly DependencyProperty PlaybackPositionProperty =
		DependencyProperty.Register(
			nameof(PlaybackPosition),
			typeof(double),
			typeof(AudioWaveformControl),
			new PropertyMetadata(0.0, OnPlaybackPositionChanged));

	public string? FilePath
	{
		get => (string?)GetValue(FilePathProperty);
		set => SetValue(FilePathProperty, value);
	}

	/// <summary>再生位置の割合 0.0～1.0。</summary>
	public double PlaybackPosition
	{
		get => (double)GetValue(PlaybackPositionProperty);
		set => SetValue(PlaybackPositionProperty, value);
	}

	private static void OnPlaybackPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is AudioWaveformControl ctrl)
			ctrl.RenderPlayhead();
	}

	public AudioWaveformControl()
	{
		InitializeComponent();
	}

	private static void OnFilePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is AudioWaveformControl ctrl)
			ctrl.LoadWaveformAsync(e.NewValue as string);
	}

	/// <summary>
	/// The canvas is cleared and the placeholder shown before anything else, so a null, empty or
	/// missing path leaves only the placeholder.
	/// </summary>
	private async void LoadWaveformAsync(string? path)
	{
		_peaks = null;
		WaveformCanvas.Children.Clear();
		PlaceholderText.Visibility = Visibility.Visible;

		if (string.IsNullOrEmpty(path) || !File.Exists(path))
			return;

		var peaks = await Task.Run(() => ReadPeaks(path, SampleCount));
		// If FilePath changed while reading, this result is dropped; the newer call does its own
		// load.
		if (path != FilePath)
			return; // 読み込み中に別のファイルへ切り替わった
		_peaks = peaks;

		PlaceholderText.Visibility = Visibility.Collapsed;
		RenderWaveform();
	}

	/// <summary>
	/// Point positions come from the canvas's actual size, so a resize needs a full redraw.
	/// </summary>
	private void WaveformCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		if (_peaks != null)
			RenderWaveform();
	}

	private void RenderWaveform()
	{
		WaveformCanvas.Children.Clear();
		if (_peaks == null || _peaks.Length == 0)
			return;

		double w = WaveformCanvas.ActualWidth;
		double h = WaveformCanvas.ActualHeight;
		if (w <= 0 || h <= 0)
			return;

		double mid = h / 2;
		var topPoints = new PointCollection();
		var botPoints = new PointCollection();

		for (int i = 0; i < _peaks.Length; i++)
		{
			// Peak i sits at i*w/length; with 200 peaks and w = 400, peak 50 is at x = 100.
			double x = i * w / _peaks.Length;
			// Each peak is mirrored around the middle and scaled to 90% of half the height: with h
			// = 100 and a peak of 0.5, amp = 22.5, so the points fall at y = 27.5 and 72.5.
			double amp = _peaks[i] * mid * 0.9;
			topPoints.Add(new Point(x, mid - amp));
			botPoints.Add(new Point(x, mid + amp));
		}

		var green = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));

		// 線
		WaveformCanvas.Children.Add(new Polyline
		{
			Points = topPoints,
			Stroke = green,
			StrokeThickness = 1
		});
		WaveformCanvas.Children.Add(new Polyline
		{
			Points = botPoints,
			Stroke = green,
			StrokeThickness = 1
		});

		// 塗りつぶし
		var fillPoints = new PointCollection(topPoints);
		// The top edge left to right, followed by the bottom edge right to left, closes one
		// outline; for three peaks the order is T0 T1 T2 B2 B1 B0.
		foreach (var p in botPoints.Reverse())
		{
			fillPoints.Add(p);
		}
		WaveformCanvas.Children.Add(new Polygon
		{
			Points = fillPoints,
			Fill = new SolidColorBrush(Color.FromArgb(0x40, 0x4C, 0xAF, 0x50)),
			Stroke = null
		});

		// 再生位置線
		RenderPlayhead();
	}

	/// <summary>
	/// Deletes every Line on the canvas before drawing the new one; the waveform uses Polyline and
	/// Polygon, so only the playhead goes. A position of 0 or less draws no line.
	/// </summary>
	private void RenderPlayhead()
	{
		// 既存の再生位置線を削除
		for (int i = WaveformCanvas.Children.Count - 1; i >= 0; i--)
		{
			if (WaveformCanvas.Children[i] is Line)
				WaveformCanvas.Children.RemoveAt(i);
		}

		double pos = PlaybackPosition;
		if (pos <= 0.0 || WaveformCanvas.ActualWidth <= 0)
			return;

		// The position is a fraction of the width: 0.25 on a 400-pixel canvas gives x = 100.
		double x = pos * WaveformCanvas.ActualWidth;
		WaveformCanvas.Children.Add(new Line
		{
			X1 = x,
			Y1 = 0,
			X2 = x,
			Y2 = WaveformCanvas.ActualHeight,
			Stroke = Brushes.White,
			StrokeThickness = 1.5,
			Opacity = 0.8
		});
	}

	/// <summary>
	/// ファイルを読み込んで max(|sample|) の配列を返す。
	/// WAV は 16bit / 8bit PCM を直接読む。それ以外はフォールバックのサイン波ダミー。
	/// </summary>
	private static float[] ReadPeaks(string path, int numPoints)
	{
		string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
		// Only a .wav extension, in any letter case, tries the WAV reader; a null result from it
		// falls through to the generated curve.
		if (ext == ".wav")
		{
			var peaks = TryReadWavPeaks(path, numPoints);
			if (peaks != null)
				return peaks;
		}

		// WAV 以外・読み込み失敗時
		return GenerateSinePeaks(numPoints, path.GetHashCode());
	}

	/// <summary>
	/// Returns null when the file is not RIFF/WAVE, has no data chunk, uses a sample size other
	/// than 8 or 16 bits, or any read throws.
	/// </summary>
	private static float[]? TryReadWavPeaks(string path, int numPoints)
	{
		try
		{
			using var fs = File.OpenRead(path);
			using var br = new System.IO.BinaryReader(fs);

			// RIFF ヘッダー
			if (new string(br.ReadChars(4)) != "RIFF")
				return null;
			br.ReadInt32(); // ファイルサイズ
			if (new string(br.ReadChars(4)) != "WAVE")
				return null;

			// These defaults apply if no fmt chunk comes before the data chunk.
			int bitsPerSample = 16;
			int channels = 1;
			long dataStart = 0;
			long dataSize = 0;

			// チャンクを順に読む
			while (fs.Position < fs.Length - 8)
			{
				string chunkId = new string(br.ReadChars(4));
				int chunkSize = br.ReadInt32();
				// Seeking to chunkEnd after a chunk is handled skips its unread bytes, such as fmt
				// fields past bitsPerSample.
				long chunkEnd = fs.Position + chunkSize;

				if (chunkId == "fmt ")
				{
					br.ReadInt16(); // audioFormat
					channels = br.ReadInt16();
					br.ReadInt32(); // sampleRate
					br.ReadInt32(); // byteRate
					br.ReadInt16(); // blockAlign
					bitsPerSample = br.ReadInt16();
				}
				else if (chunkId == "data")
				{
					dataStart = fs.Position;
					dataSize = chunkSize;
					// Stops with the stream at the first sample byte.
					break;
				}

				if (fs.Position < chunkEnd)
					fs.Seek(chunkEnd, SeekOrigin.Begin);
			}

			// The data chunk always follows the RIFF header, so a dataStart of 0 means none was
			// found.
			if (dataStart == 0 || (bitsPerSample != 16 && bitsPerSample != 8))
				return null;

			// サンプルを読んで区画ごとの最大値を求める
			float[] peaks = new float[numPoints];
			int bytesPerFrame = (bitsPerSample / 8) * channels;
			int totalFrames = (int)(dataSize / bytesPerFrame);
			// 16-bit stereo gives 4 bytes per frame, so a 400000-byte data chunk holds 100000
			// frames, or 500 per peak. With fewer frames than peaks, each peak gets 1 frame and
			// the peaks past the end stay 0.
			int framesPerPoint = Math.Max(1, totalFrames / numPoints);

			fs.Seek(dataStart, SeekOrigin.Begin);

			for (int p = 0; p < numPoints; p++)
			{
				float maxAbs = 0f;
				for (int f = 0; f < framesPerPoint; f++)
				{
					// Stops at the end of the data chunk, so trailing chunks are not read as
					// samples.
					if (fs.Position + bytesPerFrame > dataStart + dataSize)
						break;

					float val;
					// 16-bit samples are signed, so -32768 maps to 1.0; 8-bit samples are unsigned
					// around 128, so a byte of 0 gives 1.0 and 128 gives 0.
					if (bitsPerSample == 16)
						val = Math.Abs(br.ReadInt16() / 32768f);
					else
						val = Math.Abs((br.ReadByte()) / 128f - 1f); // 8bit unsigned → symmetric

					// 2ch 以上は最初の ch だけ使う
					if (channels > 1)
					{
						// Reads past the other channels so the next read starts on the next
						// frame's first channel.
						int skipBytes = (channels - 1) * (bitsPerSample / 8);
						br.ReadBytes(skipBytes);
					}

					if (val > maxAbs)
						maxAbs = val;
				}
				peaks[p] = maxAbs;
			}

			return peaks;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>ダミー波形：ファイルパスのハッシュでランダムなサイン波を生成</summary>
	private static float[] GenerateSinePeaks(int numPoints, int seed)
	{
		// The same seed gives the same peaks, so a path shows the same curve each time it loads
		// during a run.
		var rng = new Random(seed);
		float[] peaks = new float[numPoints];
		double phase = rng.NextDouble() * Math.PI;

		for (int i = 0; i < numPoints; i++)
		{
			// A 0.2 floor plus two rectified sines with 5 and 13 humps across the width, giving
			// values from 0.2 up to 0.9.
			double x = (double)i / numPoints;
			// 複数の周波数を重ねてリアル感を出す
			peaks[i] = (float)(
				0.2 +
				0.5 * Math.Abs(Math.Sin(x * Math.PI * 5 + phase)) +
				0.2 * Math.Abs(Math.Sin(x * Math.PI * 13 + phase * 1.7))
			);
			peaks[i] = Math.Min(peaks[i], 1.0f);
		}
		return peaks;
	}
}
