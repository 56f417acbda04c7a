using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace PhotoDesk.Controls;

/// <summary>
/// Плавный горизонтальный график скорости, в духе индикатора сети Windows / VPN-клиентов:
/// заливка под линией до оси, одна полилиния, пунктирная сетка и подпись максимума.
/// Точки отстоят на одинаковый шаг, поэтому граф «едет» ровно; справа — самая свежая точка.
/// </summary>
public sealed partial class SpeedGraph : UserControl
{
    IReadOnlyList<double> _samples = Array.Empty<double>();
    int _capacity = 180;

    public SpeedGraph() => InitializeComponent();

    public string Caption { get => CaptionText.Text; set => CaptionText.Text = value; }

    /// <summary>Высота графика.</summary>
    public double GraphHeight { get => Frame.Height; set => Frame.Height = value; }

    /// <summary>Перерисовать график; <paramref name="capacity"/> — сколько точек помещается целиком.</summary>
    public void Draw(IReadOnlyList<double> samples, int capacity)
    {
        _samples = samples;
        // At least two, so the step w / (capacity - 1) never divides by zero.
        _capacity = Math.Max(2, capacity);
        Render();
    }

    void Surface_SizeChanged(object sender, SizeChangedEventArgs e) => Render();

    void Render()
    {
        var w = Surface.ActualWidth;
        var h = Surface.ActualHeight;
        // Skipped before layout; SizeChanged redraws the stored samples later.
        if (w <= 0 || h <= 0)
            return;

        // Вертикальный размах — максимум по всей истории с запасом сверху.
        var peak = _samples.Count == 0 ? 0.0 : _samples.Max();
        // The 1.0 floor keeps an all-zero history from dividing by zero; 1.15 adds headroom, so a
        // peak of 10 gives top 11.5.
        var top = Math.Max(1.0, peak) * 1.15;

        MaxText.Text = _samples.Count == 0 ? "" : $"макс. {peak:0.0} МБ/с";

        // Две пунктирные линии на 1/3 и 2/3 высоты.
        foreach (var (line, k) in new[] { (GridLine1, 1.0 / 3), (GridLine2, 2.0 / 3) })
        {
            line.X1 = 0; line.X2 = w;
            line.Y1 = line.Y2 = h * k;
        }

        // Точки расставлены по полной шкале: пока истории мало, график начинается не от левого края,
        // а самая свежая точка всегда справа.
        var step = w / (_capacity - 1);
        // Capacity 180 with 30 samples gives left 150. More samples than capacity make left
        // negative, putting the oldest points at negative x.
        var left = _capacity - _samples.Count;

        var linePoints = new PointCollection();
        var fill = new PointCollection();
        for (var i = 0; i < _samples.Count; i++)
        {
            // Values scale into h - 8 pixels; with h = 100 and top 11.5, a value of 10 lands at y
            // = 20.
            var p = new Point((left + i) * step, h - _samples[i] / top * (h - 8));
            linePoints.Add(p);
            fill.Add(p);
        }

        // Заливка — тот же контур плюс две точки на оси под последней и первой.
        if (_samples.Count > 0)
        {
            fill.Add(new Point((left + _samples.Count - 1) * step, h));
            fill.Add(new Point(left * step, h));
        }

        Line.Points = linePoints;
        Fill.Points = fill;
    }
}
