namespace PhotoDesk.Core;

/// <summary>
/// Start and Count index into the ratio list in order. Height is the shared pixel height of every
/// photo in the row.
/// </summary>
public readonly record struct JustifiedRow(int Start, int Count, double Height);

/// <summary>
/// Packs media into the rows of a justified layout: every row fills the
/// width exactly and its photos all share one height, so that the natural width of
/// a photo with unknown (or wrong) dimensions can no longer distort the layout.
/// </summary>
public static class JustifiedLayout
{
    /// <summary>Panoramas stretch no wider than this, portraits no narrower.</summary>
    public const double MinRatio = 0.5;
    public const double MaxRatio = 3.0;

    public static double ClampRatio(double? ratio)
    {
        // Null, zero, negative, NaN and infinite ratios all render as a square.
        if (ratio is not > 0 || double.IsInfinity(ratio.Value))
            return 1;
        return Math.Clamp(ratio.Value, MinRatio, MaxRatio);
    }

    /// <summary>
    /// Breaks the items, in order, into rows as close to <paramref name="targetHeight"/>
    /// tall as the width allows. The final row is left at the target height and top
    /// aligned: a near-empty last row stretched to fill the width would render its
    /// photos huge, which is the opposite of what a gallery should show.
    /// </summary>
    public static List<JustifiedRow> Compute(
        IReadOnlyList<double> ratios, double width, double targetHeight, double spacing)
    {
        var rows = new List<JustifiedRow>();
        if (width <= 0 || ratios.Count == 0)
            return rows;

        var start = 0;
        var widthAtTarget = 0.0;

        for (var i = 0; i < ratios.Count; i++)
        {
            widthAtTarget += ratios[i];
            var count = i - start + 1;
            // A row closes as soon as its photos at the target height, plus gaps, reach the width.
            // A closed row is therefore never taller than the target.
            if (widthAtTarget * targetHeight + (count - 1) * spacing >= width)
            {
                // Solves for the height that makes the row exactly the width. Example: ratios 1.5
                // and 1.5, width 610, spacing 10 gives (610−10)/3 = 200.
                var height = (width - (count - 1) * spacing) / widthAtTarget;
                rows.Add(new JustifiedRow(start, count, height));
                start = i + 1;
                // widthAtTarget holds only the sum of aspect ratios for the open row, not pixels.
                widthAtTarget = 0;
            }
        }

        // Items left over after the last full row form the unstretched final row.
        if (start < ratios.Count)
            rows.Add(new JustifiedRow(start, ratios.Count - start, targetHeight));

        return rows;
    }
}
