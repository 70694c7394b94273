/*
 * Preview pane that links a PreviewViewModel to two MediaElement players and handles image zoom
 * and pan. When the data context becomes a PreviewViewModel, its delegate properties are set to
 * local methods, so the view model drives playback without touching controls. Each of those
 * methods acts on the video or audio player that the view model's asset flags select. Wheel zoom
 * keeps the image point under the cursor fixed, and panning shares drag state across the
 * button-down, move and button-up handlers.
 */
using System.Windows.Controls;
using System.Windows.Input;
using MaterialManager.ViewModels;

namespace MaterialManager.Views.Panels;

public partial class PreviewPanel : UserControl
{
    /// <summary>
    /// Set on left button down only when zoomed past 100%. It gates MouseMove and is cleared on
    /// button up.
    /// </summary>
    private bool _isDragging;
    private System.Windows.Point _dragStart;
    /// <summary>
    /// Scroll offsets captured at drag start. Each move scrolls relative to these, so the new
    /// offset is the start offset minus the total cursor travel.
    /// </summary>
    private double _dragScrollX;
    private double _dragScrollY;

    public PreviewPanel()
    {
        InitializeComponent();

        // DataContext が変わった時に MediaElement へのアクセサを登録する
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Any other data context, including null, leaves the delegates untouched.
    /// </summary>
    private void OnDataContextChanged(object? sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is PreviewViewModel vm)
        {
            vm.RequestPlay     = PlayMedia;
            vm.RequestPause    = PauseMedia;
            vm.RequestStop     = StopMedia;
            vm.GetPosition     = GetPosition;
            vm.GetDuration     = GetDuration;
            vm.SeekTo          = SeekTo;
        }
    }

    private PreviewViewModel? ViewModel => DataContext as PreviewViewModel;

    /// <summary>
    /// Video wins when both flags are true. With neither flag set, every media call below does
    /// nothing, and position and duration report zero.
    /// </summary>
    private MediaElement? ActivePlayer =>
        ViewModel?.IsVideoAsset == true ? VideoPlayer :
        ViewModel?.IsAudioAsset == true ? AudioPlayer : null;

    private void PlayMedia()  => ActivePlayer?.Play();
    private void PauseMedia() => ActivePlayer?.Pause();
    private void StopMedia()  => ActivePlayer?.Stop();

    private System.TimeSpan GetPosition() =>
        ActivePlayer?.Position ?? System.TimeSpan.Zero;

    /// <summary>
    /// NaturalDuration has no TimeSpan before the media opens, or for an Automatic or Forever
    /// duration, so zero is returned then.
    /// </summary>
    private System.TimeSpan GetDuration() =>
        ActivePlayer?.NaturalDuration.HasTimeSpan == true
            ? ActivePlayer.NaturalDuration.TimeSpan
            : System.TimeSpan.Zero;

    private void SeekTo(System.TimeSpan position)
    {
        if (ActivePlayer is not null)
            ActivePlayer.Position = position;
    }

    private void MediaPlayer_MediaOpened(object sender, System.Windows.RoutedEventArgs e)
        => ViewModel?.OnMediaOpened();

    /// <summary>
    /// When looping, the view model is not told that the media ended. The active player is rewound
    /// to zero and played again instead.
    /// </summary>
    private void MediaPlayer_MediaEnded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (ViewModel?.IsLooping == true)
        {
            if (ActivePlayer is not null)
            {
                ActivePlayer.Position = System.TimeSpan.Zero;
                ActivePlayer.Play();
            }
        }
        else
        {
            ViewModel?.OnMediaEnded();
        }
    }

    private void SeekSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Slider slider || ViewModel is null) return;

        // Slider.Value is read as seconds, so 12.5 seeks to 12.5 seconds.
        ViewModel.RequestSeek(System.TimeSpan.FromSeconds(slider.Value));

        // ドラッグ終了時に再生中でなければ再生を開始
        if (!ViewModel.IsPlaying) ViewModel.PlayCommand.Execute(null);
    }

    /// <summary>
    /// 画像プレビュー: マウスホイールでカーソル位置を中心にズームイン/アウトする。
    /// </summary>
    private void ImageScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer sv || ViewModel is null) return;
        // Marking the event handled stops the ScrollViewer from also scrolling on the wheel.
        e.Handled = true;

        // ズーム前のビューア内でのカーソル位置を記録
        var cursorInViewer = e.GetPosition(sv);
        double beforeZoom  = ViewModel.ZoomLevel;

        if (e.Delta > 0) ViewModel.ZoomInCommand.Execute(null);
        else             ViewModel.ZoomOutCommand.Execute(null);

        double afterZoom = ViewModel.ZoomLevel;
        // If the command left the zoom unchanged, the offsets stay as they are.
        if (System.Math.Abs(afterZoom - beforeZoom) < 0.001) return;

        // Example: zoom goes from 1.0 to 1.5, with offset 100 and cursor X 200. The new offset is
        // (100+200)*1.5-200 = 250, so the content point that was at 300 (now 450) stays under the
        // cursor.
        double zoomFactor = afterZoom / beforeZoom;

        // スクロール位置を更新してカーソル位置をズームの中心にする
        // newScrollX = (scrollX + cursorX) * zoomFactor - cursorX
        double newScrollX = (sv.HorizontalOffset + cursorInViewer.X) * zoomFactor - cursorInViewer.X;
        double newScrollY = (sv.VerticalOffset   + cursorInViewer.Y) * zoomFactor - cursorInViewer.Y;

        // レイアウト更新後にスクロールを適用するため非同期で実行
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            sv.ScrollToHorizontalOffset(newScrollX);
            sv.ScrollToVerticalOffset(newScrollY);
        });
    }

    /// <summary>
    /// 画像プレビュー: ズーム時のパンドラッグ (左ボタン押下開始)。
    /// ズームレベルが 100% の場合はパンしない。
    /// </summary>
    private void ImageScrollViewer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer sv || ViewModel is null) return;
        // The 1.001 tolerance treats a zoom equal to 1.0 up to floating error as unzoomed.
        if (ViewModel.ZoomLevel <= 1.001) return;

        _dragStart    = e.GetPosition(sv);
        _dragScrollX  = sv.HorizontalOffset;
        _dragScrollY  = sv.VerticalOffset;
        _isDragging   = true;
        // Capturing the mouse keeps MouseMove and button-up events coming to the viewer even after
        // the cursor leaves it, so the drag state is always reset.
        sv.CaptureMouse();
        sv.Cursor     = System.Windows.Input.Cursors.SizeAll;
        e.Handled     = true;
    }

    private void ImageScrollViewer_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging || sender is not ScrollViewer sv) return;

        var current    = e.GetPosition(sv);
        // Moving the cursor right lowers the offset so the content follows the cursor. For
        // example, start offset 300 and +50 cursor travel give 250.
        sv.ScrollToHorizontalOffset(_dragScrollX - (current.X - _dragStart.X));
        sv.ScrollToVerticalOffset  (_dragScrollY - (current.Y - _dragStart.Y));
    }

    private void ImageScrollViewer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging) return;
        _isDragging = false;
        if (sender is ScrollViewer sv)
        {
            sv.ReleaseMouseCapture();
            sv.Cursor = null; // 通常カーソルに戻す
        }
    }

    private void NoteTextBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        // The note is saved every time the note box loses focus, whether or not the text changed.
        ViewModel?.SaveNoteCommand.Execute(null);
    }
}
