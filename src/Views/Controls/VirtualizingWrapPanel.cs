/*
 * Lays out the items of the owning ItemsControl in a grid of fixed-size cells, filling rows left
 * to right, and creates containers only for the rows near the current vertical offset. The panel
 * is its own IScrollInfo. Scroll methods clamp and store _offsetY, then invalidate measure.
 * MeasureItems derives extent and viewport from the item count and column count, removes
 * containers outside the visible index range and generates the missing ones. ArrangeOverride and
 * MakeVisible both assume child i holds item _firstIndex + i. Horizontal scrolling is inert, and
 * HorizontalOffset is always 0.
 */
namespace MaterialManager.Views.Controls;

using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

/// <summary>
/// WrapPanel + virtualisation.
/// Only materials in the viewport are rendered.
/// Row height (<see cref="ItemHeight"/>) is fixed — hover effects must not grow the element.
/// </summary>
public class VirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
{
    /// <summary>Fixed column width in device-independent pixels.</summary>
    public static readonly DependencyProperty ItemWidthProperty =
        DependencyProperty.Register(nameof(ItemWidth), typeof(double), typeof(VirtualizingWrapPanel),
            new FrameworkPropertyMetadata(120.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Fixed row height in device-independent pixels.</summary>
    public static readonly DependencyProperty ItemHeightProperty =
        DependencyProperty.Register(nameof(ItemHeight), typeof(double), typeof(VirtualizingWrapPanel),
            new FrameworkPropertyMetadata(150.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double ItemWidth { get => (double)GetValue(ItemWidthProperty); set => SetValue(ItemWidthProperty, value); }
    public double ItemHeight { get => (double)GetValue(ItemHeightProperty); set => SetValue(ItemHeightProperty, value); }

    private ScrollViewer? _scrollOwner;
    private double _offsetY;
    private Size _extent, _viewport;

    // Range of items currently materialized — MakeVisible resolves Y from these indices.
    private int _firstIndex, _lastIndex;

    // Re-entrancy guard for the measure pass.
    private bool _isMeasuring;

    public ScrollViewer? ScrollOwner { get => _scrollOwner; set => _scrollOwner = value; }
    public bool CanHorizontallyScroll { get; set; }
    public bool CanVerticallyScroll { get; set; }

    public double ExtentWidth => _extent.Width;
    public double ExtentHeight => _extent.Height;
    public double ViewportWidth => _viewport.Width;
    public double ViewportHeight => _viewport.Height;
    public double HorizontalOffset => 0;
    public double VerticalOffset => _offsetY;

    /// <summary>
    /// Scrolls only as far as needed to bring the element's whole row into view, and only for
    /// materialized children; the rectangle is returned unchanged. Example: 4 columns, _firstIndex
    /// 8, child 5 is item 13, so row 3 and rowTop 450 with 150-pixel rows.
    /// </summary>
    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        if (visual is UIElement el)
        {
            int childIndex = InternalChildren.IndexOf(el);
            if (childIndex >= 0)
            {
                // Uses ViewportWidth, which MeasureItems sets to the same width it derived its
                // column count from.
                int cols = Math.Max(1, (int)(ViewportWidth / ItemWidth));
                double rowTop = ((_firstIndex + childIndex) / cols) * ItemHeight;
                if (rowTop < _offsetY) SetVerticalOffset(rowTop);
                else if (rowTop + ItemHeight > _offsetY + ViewportHeight)
                    SetVerticalOffset(rowTop + ItemHeight - ViewportHeight);
            }
        }
        return rectangle;
    }

    public void LineUp() => SetVerticalOffset(_offsetY - ItemHeight);
    public void LineDown() => SetVerticalOffset(_offsetY + ItemHeight);
    public void LineLeft() { }
    public void LineRight() { }
    public void PageUp() => SetVerticalOffset(_offsetY - _viewport.Height);
    public void PageDown() => SetVerticalOffset(_offsetY + _viewport.Height);
    public void PageLeft() { }
    public void PageRight() { }
    /// <summary>
    /// One wheel notch moves three rows.
    /// </summary>
    public void MouseWheelUp() => SetVerticalOffset(_offsetY - ItemHeight * 3);
    public void MouseWheelDown() => SetVerticalOffset(_offsetY + ItemHeight * 3);
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }
    public void SetHorizontalOffset(double offset) { }

    /// <summary>
    /// Clamps to the range 0 to extent minus viewport. Example: extent 1500 and viewport 600 give a
    /// maximum of 900, so a request of 1000 becomes 900. Changes under half a pixel are ignored and
    /// trigger no new measure.
    /// </summary>
    public void SetVerticalOffset(double offset)
    {
        double maxOffset = Math.Max(0, _extent.Height - _viewport.Height);
        offset = Math.Max(0, Math.Min(offset, maxOffset));
        if (Math.Abs(offset - _offsetY) < 0.5) return;
        _offsetY = offset;
        InvalidateMeasure();
        _scrollOwner?.InvalidateScrollInfo();
    }

    protected override Size MeasureOverride(Size available)
    {
        // Re-entrant measure pass: return the available size unchanged.
        if (_isMeasuring) return new Size(available.Width, available.Height);

        _isMeasuring = true;
        try { return MeasureItems(available); }
        finally { _isMeasuring = false; }
    }

    private Size MeasureItems(Size available)
    {
        int itemCount = ItemsControl.GetItemsOwner(this)?.Items.Count ?? 0;
        double itemW = Math.Max(1, ItemWidth);
        double itemH = Math.Max(1, ItemHeight);

        // An unbounded width yields a single column, and an unbounded height is treated as ten
        // rows.
        double availW = double.IsInfinity(available.Width) ? itemW : available.Width;
        double availH = double.IsInfinity(available.Height) ? itemH * 10 : available.Height;

        int columns = Math.Max(1, (int)(availW / itemW));
        // Example: 10 items, width 500, ItemWidth 120 give 4 columns, 3 rows and a height of 450.
        int totalRows = itemCount == 0 ? 0 : (int)Math.Ceiling(itemCount / (double)columns);
        double totalHeight = totalRows * itemH;

        var newExtent = new Size(availW, totalHeight);
        var newViewport = new Size(availW, availH);
        // The owner is notified only when the extent, the viewport or the clamped offset actually
        // changed.
        bool changed = newExtent != _extent || newViewport != _viewport;
        _extent = newExtent;
        _viewport = newViewport;

        // Clamp scroll offset if the viewport grew (e.g. on window resize).
        double maxOffset = Math.Max(0, totalHeight - availH);
        if (_offsetY > maxOffset) { _offsetY = maxOffset; changed = true; }

        // Notify the ScrollViewer asynchronously, after the measurement pass completes.
        if (changed)
        {
            // The owner is captured now, so the deferred call targets the ScrollViewer that was
            // attached during this pass.
            var owner = _scrollOwner;
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, () => owner?.InvalidateScrollInfo());
        }

        if (itemCount == 0)
        {
            // With int.MaxValue and int.MinValue as bounds, every index falls outside the range,
            // so every child is removed.
            CleanUpItems(int.MaxValue, int.MinValue);
            return new Size(availW, availH);
        }

        // One extra row below the viewport is realized. Example: offset 300, row height 150,
        // height 600 give firstRow 2 and lastRow 7, capped at totalRows - 1.
        int firstRow = Math.Max(0, (int)(_offsetY / itemH));
        int lastRow = Math.Min(totalRows - 1, (int)((_offsetY + availH) / itemH) + 1);

        _firstIndex = firstRow * columns;
        // The last index is clipped to the final item, because the last row may be partly filled.
        _lastIndex = Math.Min(itemCount - 1, ((lastRow + 1) * columns) - 1);

        CleanUpItems(_firstIndex, _lastIndex);

        var generator = ItemContainerGenerator;
        var startPos = generator.GeneratorPositionFromIndex(_firstIndex);
        // Offset 0 means the first item already has a container at child Index. Otherwise its new
        // container belongs after child Index.
        int childIndex = startPos.Offset == 0 ? startPos.Index : startPos.Index + 1;

        using (generator.StartAt(startPos, GeneratorDirection.Forward, true))
        {
            for (int i = _firstIndex; i <= _lastIndex; i++, childIndex++)
            {
                // Containers that already exist come back with isNew false, so only fresh ones are
                // inserted and prepared.
                var child = (UIElement)generator.GenerateNext(out bool isNew)!;
                if (isNew)
                {
                    if (childIndex >= InternalChildren.Count)
                        AddInternalChild(child);
                    else
                        InsertInternalChild(childIndex, child);
                    generator.PrepareItemContainer(child);
                }
                // Each child is measured at exactly the cell size, whatever size it would prefer.
                child.Measure(new Size(itemW, itemH));
            }
        }
        return new Size(availW, availH);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double itemW = Math.Max(1, ItemWidth);
        double itemH = Math.Max(1, ItemHeight);
        // This matches the measure pass's column count whenever the measured width was finite.
        int columns = Math.Max(1, (int)(final.Width / itemW));

        for (int i = 0; i < InternalChildren.Count; i++)
        {
            int idx = _firstIndex + i;
            double x = (idx % columns) * itemW;
            // Scrolling is applied here by shifting every child up by _offsetY.
            double y = (idx / columns) * itemH - _offsetY;
            InternalChildren[i].Arrange(new Rect(x, y, itemW, itemH));
        }
        return final;
    }

    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        switch (args.Action)
        {
            case NotifyCollectionChangedAction.Remove:
            case NotifyCollectionChangedAction.Replace:
                // Offset 0 means the affected items had containers starting at child Index. The
                // count is capped to the children that actually exist.
                if (args.ItemUICount > 0 && args.Position.Offset == 0)
                {
                    int idx = args.Position.Index;
                    int count = Math.Min(args.ItemUICount, InternalChildren.Count - idx);
                    if (idx >= 0 && count > 0) RemoveInternalChildRange(idx, count);
                }
                break;
            case NotifyCollectionChangedAction.Reset:
                // After a Reset, every container is dropped, and the next measure regenerates the
                // visible range.
                if (InternalChildren.Count > 0) RemoveInternalChildRange(0, InternalChildren.Count);
                break;
        }
        // Measure is invalidated for every action, including Add and Move, which get no child
        // handling above.
        InvalidateMeasure();
        base.OnItemsChanged(sender, args);
    }

    private void CleanUpItems(int firstKeep, int lastKeep)
    {
        var generator = ItemContainerGenerator;
        // Walks backwards so that removing a child does not shift the indices still to be visited.
        for (int i = InternalChildren.Count - 1; i >= 0; i--)
        {
            var pos = new GeneratorPosition(i, 0);
            int itemIndex = generator.IndexFromGeneratorPosition(pos);
            if (itemIndex < firstKeep || itemIndex > lastKeep)
            {
                // A negative index means the container no longer maps to an item, so only the
                // visual child is removed.
                if (itemIndex >= 0) generator.Remove(pos, 1);
                RemoveInternalChildRange(i, 1);
            }
        }
    }
}
