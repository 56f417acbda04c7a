namespace PhotoDesk.Core.Scan;

/// <summary>Кадр в физических пикселях сканера, BGRA.</summary>
public sealed record PixelImage(byte[] Bgra, int Width, int Height, int Dpi);

/// <summary>Прямоугольник кадра на листе, в физических пикселях, угол — в градусах.</summary>
public sealed record PhotoFrame(double Cx, double Cy, double Width, double Height, double Angle)
{
    /// <summary>Углы прямоугольника в порядке BL, BR, TR, TL.</summary>
    public (double, double)[] Corners()
    {
        // The angle is turned from degrees to radians before the rotation is applied about the
        // centre.
        double a = Angle * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        double w = Width / 2, h = Height / 2;
        (double, double) Corner(double x, double y) => (Cx + x * c - y * s, Cy + x * s + y * c);
        // The order BL, BR, TR, TL holds as long as y grows upward; with image rows growing
        // downward the first two corners lie at the top.
        return [Corner(-w, -h), Corner(w, -h), Corner(w, h), Corner(-w, h)];
    }
}
