/*
 * Shows an image inside the padded Root and lets the user drag a crop rectangle over it, keeping
 * the selection in 0..1 coordinates relative to the image. SetImage stores the pixel size, and
 * Layout letterboxes the image, saving its on-screen rectangle in _image. Render maps the
 * selection through _image to place the inner rectangle, frame, thirds lines and four corner
 * handles. On press, the pointer handlers pick a corner drag, a move or a new rectangle and
 * snapshot the selection; each move rebuilds the selection from that snapshot. Aspect ratios are
 * in pixels and are converted with the stored pixel size, so SetImage should come before
 * SetAspect.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PhotoDesk.Core.Editing;

namespace PhotoDesk.Controls;

public sealed partial class CropControl : UserControl
{
    public CropControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Compared with distances between screen points, so it is in logical pixels, while MinSize is
    /// a fraction of the image.
    /// </summary>
    private const double HandleHitRadius = 22;
    private const double MinSize = 0.03;
    private Windows.Foundation.Rect _image;         // displayed image, logical px
    /// <summary>
    /// Kept at 1 or more so the divisions in Layout and in the aspect conversions never divide by
    /// zero.
    /// </summary>
    private int _pixelWidth = 1, _pixelHeight = 1;  // actual image pixels
    private NormRect _selection = NormRect.Full;    // normalized
    private double? _aspect;                        // width/height, null = free

    public NormRect Selection
    {
        get => _selection;
        // Every drag update goes through this setter, so each one is normalized and redrawn at
        // once.
        set { _selection = value.Normalized(); Render(); }
    }

    // Set the image and its real pixel dimensions.
    public void SetImage(ImageSource source, int pixelWidth, int pixelHeight)
    {
        Img.Source = source;
        _pixelWidth = Math.Max(1, pixelWidth);
        _pixelHeight = Math.Max(1, pixelHeight);
        Layout();
    }

    public void SetAspect(double? aspect)
    {
        _aspect = aspect;
        if (aspect is null)
            return;
        // Re-fit the current selection to the new aspect, centered.
        var s = _selection;
        // Converts the pixel ratio to normalized units, e.g. 16/9 on a 4000x3000 image gives
        // 1.778*3000/4000 = 1.333.
        var a = (double)aspect * _pixelHeight / _pixelWidth; // w/h in normalized space
        var w = s.Width;
        var h = w / a;
        // Keeps the current width unless the height would grow, then shrinks the width instead, so
        // the new rectangle fits inside the old one.
        if (h > s.Height)
        {
            h = s.Height;
            w = h * a;
        }
        var cx = (s.X1 + s.X2) / 2;
        var cy = (s.Y1 + s.Y2) / 2;
        Selection = Fit(new NormRect(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2));
    }

    private void Root_SizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e) => Layout();

    private void Layout()
    {
        var availW = Root.ActualWidth - Root.Padding.Left - Root.Padding.Right;
        var availH = Root.ActualHeight - Root.Padding.Top - Root.Padding.Bottom;
        // Before the first layout pass the size is zero; _image then stays empty and Render does
        // nothing.
        if (availW <= 0 || availH <= 0)
            return;
        // Uniform scale so the whole image fits, e.g. 800x600 available for 4000x2000 gives
        // min(0.2, 0.3) = 0.2, so 800x400 offset 100 from the top.
        var s = Math.Min(availW / _pixelWidth, availH / _pixelHeight);
        var w = _pixelWidth * s;
        var h = _pixelHeight * s;
        _image = new Windows.Foundation.Rect((availW - w) / 2, (availH - h) / 2, w, h);

        Img.Width = w;
        Img.Height = h;
        Canvas.SetLeft(Img, _image.X);
        Canvas.SetTop(Img, _image.Y);
        OuterRect.Rect = _image;
        Render();
    }

    private void Render()
    {
        if (_image.Width <= 0)
            return;
        var sel = ToScreen(_selection);
        InnerRect.Rect = sel;

        Frame.Width = sel.Width;
        Frame.Height = sel.Height;
        Canvas.SetLeft(Frame, sel.X);
        Canvas.SetTop(Frame, sel.Y);

        // Rule-of-thirds lines.
        SetLine(ThirdV1, sel.X + sel.Width / 3, sel.Y, sel.X + sel.Width / 3, sel.Y + sel.Height);
        SetLine(ThirdV2, sel.X + sel.Width * 2 / 3, sel.Y, sel.X + sel.Width * 2 / 3, sel.Y + sel.Height);
        SetLine(ThirdH1, sel.X, sel.Y + sel.Height / 3, sel.X + sel.Width, sel.Y + sel.Height / 3);
        SetLine(ThirdH2, sel.X, sel.Y + sel.Height * 2 / 3, sel.X + sel.Width, sel.Y + sel.Height * 2 / 3);

        // Order is top-left, top-right, bottom-right, bottom-left, matching Handle0..3 and the
        // _corner indices used in dragging.
        var corners = Corners(sel);
        Ellipse[] handles = [Handle0, Handle1, Handle2, Handle3];
        for (var i = 0; i < 4; i++)
        {
            Canvas.SetLeft(handles[i], corners[i].X - handles[i].Width / 2);
            Canvas.SetTop(handles[i], corners[i].Y - handles[i].Height / 2);
        }
    }

    private static void SetLine(Microsoft.UI.Xaml.Shapes.Line line, double x1, double y1, double x2, double y2)
    {
        line.X1 = x1; line.Y1 = y1; line.X2 = x2; line.Y2 = y2;
    }

    private static Windows.Foundation.Point[] Corners(Windows.Foundation.Rect r) =>
        [new(r.Left, r.Top), new(r.Right, r.Top), new(r.Right, r.Bottom), new(r.Left, r.Bottom)];

    /// <summary>
    /// Width and height are floored at zero because Rect does not accept negative sizes.
    /// </summary>
    private Windows.Foundation.Rect ToScreen(NormRect n) => new(
        _image.X + n.X1 * _image.Width,
        _image.Y + n.Y1 * _image.Height,
        Math.Max(0, n.Width * _image.Width),
        Math.Max(0, n.Height * _image.Height));

    /// <summary>
    /// Clamping pins points outside the image to its nearest edge, so drags past the border stop
    /// there.
    /// </summary>
    private Windows.Foundation.Point ToNormalized(Windows.Foundation.Point p) => new(
        Math.Clamp((p.X - _image.X) / _image.Width, 0, 1),
        Math.Clamp((p.Y - _image.Y) / _image.Height, 0, 1));

    // ---- Interaction ------------------------------------------------------

    private enum DragMode { None, Move, Corner, Draw }

    private DragMode _mode;
    private int _corner;
    private Windows.Foundation.Point _dragStart;   // normalized
    private NormRect _startSelection;

    private void Root_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        var screen = e.GetCurrentPoint(Surface).Position;
        var sel = ToScreen(_selection);
        var corners = Corners(sel);
        // FindIndex gives -1 when no handle is in range; on a tiny selection with overlapping
        // handles the first in corner order wins.
        _corner = Array.FindIndex(corners, c => Distance(c, screen) <= HandleHitRadius);
        _mode = _corner >= 0 ? DragMode.Corner : sel.Contains(screen) ? DragMode.Move : DragMode.Draw;
        _dragStart = ToNormalized(screen);
        _startSelection = _selection;

        // Drawing a fresh rectangle behaves as dragging the opposite corner.
        if (_mode == DragMode.Draw)
        {
            // A zero-size rectangle at the press point; with corner 2 dragged, the fixed corner is
            // X1,Y1, which is the press point.
            _startSelection = new NormRect(_dragStart.X, _dragStart.Y, _dragStart.X, _dragStart.Y);
            _corner = 2;
            _mode = DragMode.Corner;
        }

        // Capture keeps moves and the release coming even if the pointer leaves the control.
        Root.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void Root_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_mode == DragMode.None)
            return;
        var current = ToNormalized(e.GetCurrentPoint(Surface).Position);
        var b = _startSelection;

        if (_mode == DragMode.Move)
        {
            // Limits the shift so the snapshot stays inside 0..1, e.g. X1 = 0.2 and X2 = 0.7 allow
            // dx from -0.2 to 0.3.
            var dx = Math.Clamp(current.X - _dragStart.X, -b.X1, 1 - b.X2);
            var dy = Math.Clamp(current.Y - _dragStart.Y, -b.Y1, 1 - b.Y2);
            Selection = new NormRect(b.X1 + dx, b.Y1 + dy, b.X2 + dx, b.Y2 + dy);
            return;
        }

        // Corner drag: the opposite corner stays fixed.
        var (fx, fy) = _corner switch
        {
            0 => (b.X2, b.Y2),
            1 => (b.X1, b.Y2),
            2 => (b.X1, b.Y1),
            _ => (b.X2, b.Y1),
        };
        var w = Math.Max(MinSize, Math.Abs(current.X - fx));
        var h = Math.Max(MinSize, Math.Abs(current.Y - fy));
        if (_aspect is double a)
        {
            var aspect = a * _pixelHeight / _pixelWidth;
            // Trims whichever side is too long for the ratio, e.g. w = 0.6, h = 0.3 at ratio 1.333
            // makes w = 0.4.
            if (w / h > aspect)
                w = h * aspect;
            else
                h = w / aspect;
        }
        // Dragging past the fixed corner flips the direction; the Selection setter reorders the
        // coordinates.
        var dirX = current.X >= fx ? 1 : -1;
        var dirY = current.Y >= fy ? 1 : -1;
        var maxW = dirX > 0 ? 1 - fx : fx;
        var maxH = dirY > 0 ? 1 - fy : fy;
        // Scales both sides by one factor so the ratio holds, e.g. fx = 0.8 going right allows
        // 0.2, so w = 0.4 is halved.
        var scale = Math.Min(1, Math.Min(maxW / w, maxH / h));
        w *= scale;
        h *= scale;
        Selection = new NormRect(fx, fy, fx + dirX * w, fy + dirY * h);
    }

    private void Root_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        _mode = DragMode.None;
        Root.ReleasePointerCapture(e.Pointer);
    }

    /// <summary>
    /// Ends the drag if capture is taken away without a release.
    /// </summary>
    private void Root_PointerCaptureLost(object sender, PointerRoutedEventArgs e) => _mode = DragMode.None;

    // Pull a rect (possibly slightly out of bounds after fitting an aspect) back
    // inside the image.
    private static NormRect Fit(NormRect r)
    {
        // Only shifts the rectangle and never resizes it, so it fits only when its width and
        // height are at most 1.
        var dx = r.X1 < 0 ? -r.X1 : r.X2 > 1 ? 1 - r.X2 : 0;
        var dy = r.Y1 < 0 ? -r.Y1 : r.Y2 > 1 ? 1 - r.Y2 : 0;
        return new NormRect(r.X1 + dx, r.Y1 + dy, r.X2 + dx, r.Y2 + dy);
    }

    private static double Distance(Windows.Foundation.Point a, Windows.Foundation.Point b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
