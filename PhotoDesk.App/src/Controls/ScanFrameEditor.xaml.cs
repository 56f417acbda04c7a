/*
 * Lets the user draw, select, move, resize and rotate photo frames laid over a scanned page, with
 * every frame kept in sheet inches. Layout picks one pixels-per-inch scale so the sheet fits the
 * control, and ToScreen/ToInches convert between overlay pixels and inches. A pointer press
 * chooses a Mode and snapshots the selected frame. Each move then rebuilds that frame from the
 * snapshot. Release or capture loss runs Finish, which tidies up and raises FramesChanged. Redraw
 * clears and rebuilds the whole overlay after every change, and new-frame mode (N, Escape or the
 * public methods) makes the next drag draw regardless of what lies under the pointer.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PhotoDesk.Core.Scan;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;

namespace PhotoDesk.Controls;

public sealed partial class ScanFrameEditor : UserControl
{
    /// <summary>
    /// Radius in screen pixels, so handles keep their size at any zoom; the hit tests use their own
    /// 11-pixel reach rather than this value.
    /// </summary>
    private const double HandleRadius = 7;
    private const double RotateHandleOffset = 26;     // pixels above the frame
    /// <summary>
    /// Floor for a resized side, and the size below which a freshly drawn frame is thrown away in
    /// Finish.
    /// </summary>
    private const double MinSideInches = 0.3;         // ~7.6 mm
    /// <summary>
    /// Size of the frame that Finish places when new-frame mode ends with only a click or tiny
    /// drag, shrunk to the bed if the bed is smaller.
    /// </summary>
    private const double DefaultWidthInches = 3.94;   // ~10 cm
    private const double DefaultHeightInches = 5.91;  // ~15 cm

    /// <summary>
    /// Chosen in Overlay_PointerPressed, read on every pointer move, and reset to None by Finish;
    /// None means the pointer is only hovering.
    /// </summary>
    private enum Mode { None, Move, Resize, Rotate, Draw }

    /// <summary>
    /// Frames in sheet inches; list order is draw order, so later frames paint on top, are
    /// hit-tested first, and badge numbers are index plus one.
    /// </summary>
    private readonly List<PhotoFrame> _frames = new();
    /// <summary>
    /// Bed size in inches, kept until SetSheet supplies the real page size.
    /// </summary>
    private double _bedWidth = 8.5;
    private double _bedHeight = 11.7;
    /// <summary>
    /// Pixels per inch; stays 1 until Layout runs with a non-zero control size.
    /// </summary>
    private double _scale = 1;

    private Mode _mode = Mode.None;
    /// <summary>
    /// Index into frame.Corners(), matched with the sx/sy sign tables in the resize case.
    /// </summary>
    private int _corner;                 // resize: the corner being dragged
    /// <summary>
    /// Press position in overlay pixels, the reference for every delta of the current drag.
    /// </summary>
    private Point _start;
    /// <summary>
    /// Frame as it was at press; move, rotate and resize derive from it, so deltas never compound.
    /// In draw mode it is null, so the first move appends a frame and later moves replace it.
    /// </summary>
    private PhotoFrame? _original;
    /// <summary>
    /// Last cursor applied while hovering, so the cursor is only recreated when the shape changes;
    /// null forces the next hover to set it.
    /// </summary>
    private InputSystemCursorShape? _cursorShape;
    private bool _newFrame;

    public ScanFrameEditor()
    {
        InitializeComponent();
    }

    /// <summary>
    /// -1 means nothing is selected.
    /// </summary>
    public int SelectedIndex { get; private set; } = -1;
    public IReadOnlyList<PhotoFrame> Frames => _frames;

    /// <summary>Raised whenever a frame is drawn, moved, resized, rotated or removed.</summary>
    public event System.Action? FramesChanged;

    /// <summary>Raised when new-frame mode turns on or off.</summary>
    public event System.Action? NewFrameModeChanged;

    /// <summary>True while the next drag draws a frame.</summary>
    public bool IsNewFrameMode => _newFrame;

    /// <summary>Arms new-frame mode: the next drag draws a frame, which is then selected.</summary>
    public void StartNewFrame() => SetNewFrame(true);

    /// <summary>
    /// Has no effect when the mode is already off; otherwise restores the arrow cursor.
    /// </summary>
    public void CancelNewFrame() => SetNewFrame(false);

    private void SetNewFrame(bool on)
    {
        // Returning early keeps NewFrameModeChanged limited to real transitions.
        if (_newFrame == on) return;
        _newFrame = on;

        _cursorShape = null;  // so the next hover repaints through
        ProtectedCursor = InputSystemCursor.Create(
            on ? InputSystemCursorShape.Cross : InputSystemCursorShape.Arrow);

        // Takes focus when arming so the control can receive key presses such as Escape.
        if (on) Focus(FocusState.Programmatic);
        NewFrameModeChanged?.Invoke();
    }

    /// <summary>Loads the scanned page to edit frames on and its physical size in inches.</summary>
    public void SetSheet(ImageSource image, double widthInches, double heightInches)
    {
        SheetImage.Source = image;
        _bedWidth = widthInches;
        _bedHeight = heightInches;
        // Frames are stored in inches, so only the scale changes here and they keep their place on
        // the new sheet.
        Layout();
    }

    public void SetFrames(IEnumerable<PhotoFrame> frames)
    {
        _frames.Clear();
        _frames.AddRange(frames);
        // Old indices mean nothing for the new list, so the selection is cleared.
        SelectedIndex = -1;
        Redraw();
        FramesChanged?.Invoke();
    }

    /// <summary>Deletes the selected frame, if any.</summary>
    public void RemoveSelected()
    {
        if (SelectedIndex < 0) return;
        // Frames after the removed one shift down by one, so their badge numbers change at the
        // next Redraw.
        _frames.RemoveAt(SelectedIndex);
        SelectedIndex = -1;
        Redraw();
        FramesChanged?.Invoke();
    }

    private void Root_SizeChanged(object sender, SizeChangedEventArgs e) => Layout();

    private void Layout()
    {
        var width = Root.ActualWidth;
        var height = Root.ActualHeight;
        // Returns before the control has a size, keeping the previous scale.
        if (width <= 0 || height <= 0) return;

        // The smaller ratio makes the whole sheet fit. For example, a 600x800 control and an
        // 8.5x11.7 bed give 70.6 and 68.4, so the scale is 68.4 and the sheet is about 581x800.
        _scale = System.Math.Min(width / _bedWidth, height / _bedHeight);
        Sheet.Width = _bedWidth * _scale;
        Sheet.Height = _bedHeight * _scale;
        Redraw();
    }

    /// <summary>
    /// No offset is added, so overlay pixels are taken with their origin at the sheet's top-left
    /// corner.
    /// </summary>
    private Point ToScreen((double X, double Y) inches) => new(inches.X * _scale, inches.Y * _scale);
    private (double X, double Y) ToInches(Point p) => (p.X / _scale, p.Y / _scale);

    private void Redraw()
    {
        Overlay.Children.Clear();
        var stroke = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];

        for (var i = 0; i < _frames.Count; i++)
        {
            var frame = _frames[i];
            var selected = i == SelectedIndex;

            // The outline and fill ignore hit testing so that presses reach the Overlay handlers;
            // the selected frame gets a thicker stroke and a denser fill.
            var rect = new Polygon
            {
                Stroke = stroke,
                StrokeThickness = selected ? 2.5 : 1.5,
                Fill = new SolidColorBrush(selected
                    ? Windows.UI.Color.FromArgb(40, 0x5b, 0x5f, 0xd6)
                    : Windows.UI.Color.FromArgb(18, 0x5b, 0x5f, 0xd6)),
                IsHitTestVisible = false,
            };
            foreach (var corner in frame.Corners())
                rect.Points.Add(ToScreen(corner));
            Overlay.Children.Add(rect);

            // number badge at the centre
            var center = ToScreen((frame.Cx, frame.Cy));
            var badge = new Border
            {
                Background = stroke,
                CornerRadius = new CornerRadius(12),
                MinWidth = 24,
                Height = 24,
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    Foreground = new SolidColorBrush(Colors.White),
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Offsets of half the 24-pixel badge centre it on the frame centre.
            Canvas.SetLeft(badge, center.X - 12);
            Canvas.SetTop(badge, center.Y - 12);
            Overlay.Children.Add(badge);

            // Only the selected frame shows handles: four corners, plus a rotate dot on a stem
            // from the top edge's midpoint.
            if (selected)
            {
                var (rotateStem, rotateDot) = RotateHandle(frame);
                Overlay.Children.Add(new Line
                {
                    X1 = rotateStem.X, Y1 = rotateStem.Y,
                    X2 = rotateDot.X, Y2 = rotateDot.Y,
                    Stroke = stroke,
                    StrokeThickness = 1.5,
                    IsHitTestVisible = false,
                });

                foreach (var corner in frame.Corners().Select(ToScreen).Append(rotateDot))
                    Overlay.Children.Add(Handle(corner, stroke));
            }
        }
    }

    private static Ellipse Handle(Point p, Brush stroke)
    {
        var handle = new Ellipse
        {
            Width = HandleRadius * 2,
            Height = HandleRadius * 2,
            Fill = new SolidColorBrush(Colors.White),
            Stroke = stroke,
            StrokeThickness = 2,
            IsHitTestVisible = false,
        };
        // Positions the ellipse so that its centre sits on p.
        Canvas.SetLeft(handle, p.X - HandleRadius);
        Canvas.SetTop(handle, p.Y - HandleRadius);
        return handle;
    }

    private (Point stem, Point dot) RotateHandle(PhotoFrame f)
    {
        // The angle is in degrees and turns clockwise on screen, because y grows downward.
        var angle = f.Angle * System.Math.PI / 180;
        // the frame's top edge, midpoint, pushed outward along the frame's own axis
        var top = ToScreen((f.Cx + f.Height / 2 * System.Math.Sin(angle),
                            f.Cy - f.Height / 2 * System.Math.Cos(angle)));
        // The offset is in pixels, so the dot sits a fixed screen distance out. At 90° it lies to
        // the right of the frame, past what was the top edge.
        var dot = new Point(top.X + RotateHandleOffset * System.Math.Sin(angle),
                            top.Y - RotateHandleOffset * System.Math.Cos(angle));
        return (top, dot);
    }

    /// <summary>Takes a point into the frame's own unrotated axes.</summary>
    private static (double U, double V) Local(PhotoFrame f, (double X, double Y) p)
    {
        // Rotates the offset from the centre by minus the angle; Global undoes this, so
        // containment becomes |U| <= Width/2 and |V| <= Height/2.
        var angle = f.Angle * System.Math.PI / 180;
        var dx = p.X - f.Cx;
        var dy = p.Y - f.Cy;
        return (dx * System.Math.Cos(angle) + dy * System.Math.Sin(angle),
                -dx * System.Math.Sin(angle) + dy * System.Math.Cos(angle));
    }

    /// <summary>Takes a point back out of the frame's axes into the sheet's.</summary>
    private static (double X, double Y) Global(PhotoFrame f, double u, double v)
    {
        var angle = f.Angle * System.Math.PI / 180;
        return (f.Cx + u * System.Math.Cos(angle) - v * System.Math.Sin(angle),
                f.Cy + u * System.Math.Sin(angle) + v * System.Math.Cos(angle));
    }

    /// <summary>
    /// Distance in overlay pixels, compared against the 11-pixel handle reach.
    /// </summary>
    private static double Distance(Point a, Point b)
        => System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private void Overlay_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Focusing on every press keeps Delete, Escape and N working after a click.
        Focus(FocusState.Programmatic);

        var p = e.GetCurrentPoint(Overlay).Position;
        _start = p;
        _mode = Mode.None;

        // Armed mode ignores existing frames and handles and drops the selection, so the drag
        // always draws.
        if (_newFrame)
        {
            SelectedIndex = -1;
            _mode = Mode.Draw;
        }
        else
        {
            if (SelectedIndex >= 0)
            {
                var frame = _frames[SelectedIndex];

                // The rotate dot is tested before the corners, so it wins where the two overlap.
                if (Distance(p, RotateHandle(frame).dot) <= 11)
                {
                    _mode = Mode.Rotate;
                }
                else
                {
                    var corners = frame.Corners().Select(ToScreen).ToArray();
                    // Stops at the first corner within reach.
                    for (var i = 0; i < 4 && _mode == Mode.None; i++)
                    {
                        if (Distance(p, corners[i]) <= 11)
                        {
                            _mode = Mode.Resize;
                            _corner = i;
                        }
                    }
                }
            }

            if (_mode == Mode.None)
            {
                // pick the topmost frame under the pointer, or start drawing a new one
                var hit = -1;
                // Scans from the end so the frame drawn on top wins where frames overlap.
                for (var i = _frames.Count - 1; i >= 0 && hit < 0; i--)
                {
                    var (u, v) = Local(_frames[i], ToInches(p));
                    if (System.Math.Abs(u) <= _frames[i].Width / 2 && System.Math.Abs(v) <= _frames[i].Height / 2)
                        hit = i;
                }
                SelectedIndex = hit;
                // A press on empty sheet starts drawing even when new-frame mode is off.
                _mode = hit >= 0 ? Mode.Move : Mode.Draw;
            }
        }

        _original = SelectedIndex >= 0 ? _frames[SelectedIndex] : null;
        // Capture keeps move and release events coming when the pointer leaves the overlay.
        Overlay.CapturePointer(e.Pointer);
        Redraw();
        e.Handled = true;
    }

    private void Overlay_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(Overlay).Position;

        if (_mode == Mode.None)
        {
            // nothing dragging — show what a drag would do, so the frame is
            // discoverable without a button to press
            var shape = _newFrame ? InputSystemCursorShape.Cross : HoverCursor(point);
            if (_cursorShape != shape)
            {
                _cursorShape = shape;
                ProtectedCursor = InputSystemCursor.Create(shape);
            }
            return;
        }

        // Both points go to inches, and each move applies the full press-to-pointer delta to
        // _original.
        var current = ToInches(point);
        var start = ToInches(_start);

        switch (_mode)
        {
            case Mode.Move:
            {
                if (_original is not { } f) break;
                _frames[SelectedIndex] = f with
                {
                    Cx = f.Cx + current.X - start.X,
                    Cy = f.Cy + current.Y - start.Y,
                };
                break;
            }

            case Mode.Rotate:
            {
                if (_original is not { } f) break;
                // Atan2(dx, -dy) measures clockwise from straight up, matching RotateHandle. A
                // pointer directly right of centre gives 90° and one directly above gives 0°; the
                // range is -180 to 180.
                var angle = System.Math.Atan2(current.X - f.Cx, -(current.Y - f.Cy)) * 180 / System.Math.PI;
                if (System.Math.Abs(angle) < 0.5) angle = 0;   // snap to level
                _frames[SelectedIndex] = f with { Angle = angle };
                break;
            }

            case Mode.Resize:
            {
                if (_original is not { } f) break;
                // work in the frame's own axes: the dragged corner follows the
                // pointer while the opposite corner stays put
                int[] sx = { -1, 1, 1, -1 }, sy = { -1, -1, 1, 1 };
                var anchorU = -sx[_corner] * f.Width / 2;
                var anchorV = -sy[_corner] * f.Height / 2;

                var (pointerU, pointerV) = Local(f, current);
                // Dragging past the anchor clamps the side to the minimum rather than flipping it.
                // For corner 2 with W=4 and H=6 the anchor is (-2,-3); a pointer at local (3,1)
                // gives width 5 and height 4, with the new centre at local (0.5,-1).
                var width = System.Math.Max(MinSideInches, sx[_corner] * (pointerU - anchorU));
                var height = System.Math.Max(MinSideInches, sy[_corner] * (pointerV - anchorV));

                // The new centre is mapped back with the original angle, so the rotation is kept.
                var (cx, cy) = Global(f, anchorU + sx[_corner] * width / 2, anchorV + sy[_corner] * height / 2);
                _frames[SelectedIndex] = f with { Cx = cx, Cy = cy, Width = width, Height = height };
                break;
            }

            case Mode.Draw:
            {
                // Creates an axis-aligned box spanning press and pointer; Abs lets the drag go in
                // any direction.
                var frame = new PhotoFrame(
                    (start.X + current.X) / 2,
                    (start.Y + current.Y) / 2,
                    System.Math.Abs(current.X - start.X),
                    System.Math.Abs(current.Y - start.Y),
                    0);

                // the first move creates the frame this drag draws into
                if (SelectedIndex < 0 || _original is not null)
                {
                    _frames.Add(frame);
                    SelectedIndex = _frames.Count - 1;
                    _original = null;
                }
                else
                {
                    _frames[SelectedIndex] = frame;
                }

                break;
            }
        }

        Redraw();
    }

    private InputSystemCursorShape HoverCursor(Point p)
    {
        if (SelectedIndex >= 0)
        {
            var frame = _frames[SelectedIndex];
            if (Distance(p, RotateHandle(frame).dot) <= 11) return InputSystemCursorShape.Hand;

            if (frame.Corners().Select(ToScreen).Any(c => Distance(p, c) <= 11))
                return InputSystemCursorShape.SizeAll;
        }

        // Any frame under the pointer counts, not only the topmost, since the cursor is the same
        // either way.
        return _frames.Any(f =>
        {
            var (u, v) = Local(f, ToInches(p));
            return System.Math.Abs(u) <= f.Width / 2 && System.Math.Abs(v) <= f.Height / 2;
        })
            ? InputSystemCursorShape.SizeAll
            : InputSystemCursorShape.Cross;
    }

    private void Overlay_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        Overlay.ReleasePointerCapture(e.Pointer);
        // Finish sets _mode to None, so a second call from the capture-lost handler returns at
        // once.
        Finish();
    }

    /// <summary>
    /// Ends the gesture even when capture is taken away without a release.
    /// </summary>
    private void Overlay_PointerCaptureLost(object sender, PointerRoutedEventArgs e) => Finish();

    private void Finish()
    {
        if (_mode == Mode.None) return;

        // a bare click isn't a frame
        if (_mode == Mode.Draw && SelectedIndex >= 0 && SelectedIndex == _frames.Count - 1)
        {
            var last = _frames[^1];
            if (last.Width < MinSideInches || last.Height < MinSideInches)
            {
                _frames.RemoveAt(_frames.Count - 1);
                SelectedIndex = -1;
            }
        }

        // new-frame mode: a click or tiny drag still gives a usable frame at
        // roughly photo size, centred on where the user pressed
        if (_mode == Mode.Draw && _newFrame && SelectedIndex < 0)
        {
            var (px, py) = ToInches(_start);
            var width = System.Math.Min(DefaultWidthInches, _bedWidth);
            var height = System.Math.Min(DefaultHeightInches, _bedHeight);
            // Keeps the default frame inside the bed. A press at (0.5, 1) on 8.5x11.7 moves the
            // centre to (1.97, 2.955), so the frame's edges touch the sheet's top-left border.
            px = System.Math.Clamp(px, width / 2, _bedWidth - width / 2);
            py = System.Math.Clamp(py, height / 2, _bedHeight - height / 2);

            _frames.Add(new PhotoFrame(px, py, width, height, 0));
            SelectedIndex = _frames.Count - 1;
        }

        // one frame per drawing gesture — back to plain selection mode
        if (_mode == Mode.Draw && _newFrame) SetNewFrame(false);

        // A draw that leaves no frame reports nothing. Move, rotate and resize always report, even
        // without motion.
        var changed = _mode != Mode.Draw || SelectedIndex >= 0;
        _mode = Mode.None;
        _original = null;
        Redraw();
        if (changed) FramesChanged?.Invoke();
    }

    private void Editor_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Delete and Backspace both remove the selected frame; Escape is only consumed while
        // new-frame mode is armed.
        if (e.Key is Windows.System.VirtualKey.Delete or Windows.System.VirtualKey.Back)
        {
            RemoveSelected();
            e.Handled = true;
        }
        else if (e.Key == Windows.System.VirtualKey.Escape && _newFrame)
        {
            CancelNewFrame();
            e.Handled = true;
        }
        else if (e.Key == Windows.System.VirtualKey.N)
        {
            StartNewFrame();
            e.Handled = true;
        }
    }
}
