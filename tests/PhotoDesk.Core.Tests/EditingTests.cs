using System.Text.Json;
using PhotoDesk.Core.Editing;

namespace PhotoDesk.Core.Tests;

public class EditingTests
{
    // The edit list as SetEditsAsync sends it ({ edits }) and GetEditsAsync reads it back (action, parameters).
    static List<(string, JsonElement)> ThroughServer(IReadOnlyList<object> edits)
    {
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(new { edits }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return [.. doc.RootElement.GetProperty("edits").EnumerateArray()
            .Select(e => (e.GetProperty("action").GetString() ?? "", e.GetProperty("parameters").Clone()))];
    }

    static List<(string, JsonElement)> History(params (string Op, object Params)[] edits)
        => [.. edits.Select(e => (e.Op, JsonSerializer.SerializeToElement(e.Params)))];

    static void Near(NormRect expected, NormRect? actual)
    {
        Assert.NotNull(actual);
        var a = actual.Value;
        Assert.Equal([expected.X1, expected.Y1, expected.X2, expected.Y2], new[] { a.X1, a.Y1, a.X2, a.Y2 }, (x, y) => Math.Abs(x - y) < 1e-3);
    }

    [Fact]
    public void A_rotated_and_cropped_photo_reads_back_as_it_was_saved()
    {
        var state = EditState.None.Rotate(-90) with { Crop = new NormRect(0.1, 0.2, 0.6, 0.7) };

        var back = EditState.Parse(ThroughServer(state.ToEdits(4000, 3000)), 4000, 3000);

        Assert.Equal((270, false), (back.Angle, back.HasUnsupported));
        Near(new NormRect(0.1, 0.2, 0.6, 0.7), back.Crop);
    }

    [Fact]
    public void ToEdits_writes_the_crop_in_unrotated_pixels_before_the_rotation_and_nothing_for_no_edits()
    {
        var edits = ThroughServer(new EditState(90, new NormRect(0.25, 0.5, 0.75, 1), false).ToEdits(4000, 3000));

        Assert.Equal(["crop", "rotate"], edits.Select(e => e.Item1));
        Assert.Equal("""{"x":1000,"y":1500,"width":2000,"height":1500}""", edits[0].Item2.GetRawText());
        Assert.Equal("""{"angle":90}""", edits[1].Item2.GetRawText());
        Assert.Empty(EditState.None.ToEdits(4000, 3000));
        Assert.Empty(new EditState(0, new NormRect(0.001, 0, 1, 0.999), false).ToEdits(4000, 3000));
    }

    [Fact]
    public void Parse_reads_a_crop_made_after_a_rotation_in_the_turned_frame()
    {
        // Turned a quarter clockwise the 4000x3000 photo is 3000 wide; its top-left quarter there is the original's bottom-left.
        var state = EditState.Parse(History(("rotate", new { angle = 90 }), ("crop", new { x = 0, y = 0, width = 1500, height = 2000 })), 4000, 3000);

        Assert.Equal(90, state.Angle);
        Near(new NormRect(0, 0.5, 0.5, 1), state.Crop);
    }

    [Fact]
    public void Parse_reads_a_second_crop_in_the_frame_the_first_crop_left()
    {
        // The left half of the 4000x3000 photo, turned a quarter clockwise, is 3000x2000; its left half there is the original's bottom-left quarter.
        var state = EditState.Parse(History(("crop", new { x = 0, y = 0, width = 2000, height = 3000 }), ("rotate", new { angle = 90 }),
            ("crop", new { x = 0, y = 0, width = 1500, height = 2000 })), 4000, 3000);

        Near(new NormRect(0, 0.5, 0.5, 1), state.Crop);
    }

    [Fact]
    public void Parse_adds_rotations_flags_what_it_cannot_model_and_drops_a_crop_of_the_whole_photo()
    {
        var state = EditState.Parse(History(
            ("rotate", new { angle = 90 }), ("mirror", new { axis = "horizontal" }), ("rotate", new { angle = 270 }),
            ("crop", new { x = 0, y = 0, width = 4000, height = 3000 }), ("rotate", new { angle = 180 })), 4000, 3000);

        Assert.Equal(new EditState(180, null, true), state);
        Assert.False(state.IsEmpty);
        Assert.True(EditState.Parse([], 4000, 3000).IsEmpty);
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(450, 90)]
    [InlineData(-90, 270)]
    [InlineData(-450, 270)]
    [InlineData(135, 90)]
    [InlineData(360, 0)]
    public void NormalizeAngle_folds_into_quarter_turns(int angle, int normalized)
        => Assert.Equal(normalized, EditMath.NormalizeAngle(angle));

    [Theory]
    [InlineData(90, 0.6, 0.1, 0.8, 0.3)]
    [InlineData(180, 0.7, 0.6, 0.9, 0.8)]
    [InlineData(270, 0.2, 0.7, 0.4, 0.9)]
    [InlineData(0, 0.1, 0.2, 0.3, 0.4)]
    public void ToRotated_turns_a_crop_clockwise_and_FromRotated_turns_it_back(int angle, double x1, double y1, double x2, double y2)
    {
        var crop = new NormRect(0.1, 0.2, 0.3, 0.4);
        Near(new NormRect(x1, y1, x2, y2), EditMath.ToRotated(crop, angle));
        Near(crop, EditMath.FromRotated(EditMath.ToRotated(crop, angle), angle));
    }

    [Fact]
    public void Normalized_swaps_reversed_corners_and_clamps_into_the_photo()
    {
        Assert.Equal(new NormRect(0, 0.2, 0.5, 1), new NormRect(0.5, 1.3, -0.2, 0.2).Normalized());
        Assert.True(new NormRect(0.002, 0.001, 0.998, 1).IsFull);
        Assert.False(new NormRect(0.003, 0, 1, 1).IsFull);
    }
}
