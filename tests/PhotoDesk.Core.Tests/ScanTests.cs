/*
 * Tests finding prints on a flatbed scan, cutting them out level, reading seven-segment date
 * stamps and parsing dates from text. The helpers paint synthetic BGRA images. Sheet lays down
 * noisy cover, Print adds rotated rectangles placed in inches, and Stamp draws digits in stamp
 * ink. Each test then checks what PhotoDetector, PhotoExtractor, DateStamp, SevenSegment,
 * PhotoDateParser or ApproxDate make of the result. ReadStamp chains area finding, preparation,
 * quarter turns, reading and parsing in the order a stamp read needs.
 */
using PhotoDesk.Core.Scan;

namespace PhotoDesk.Core.Tests;

public class ScanTests
{
    // A sheet of off-white cover with light noise, BGRA, at the app's preview dpi.
    static PixelImage Sheet(double wIn, double hIn, int dpi = 100)
    {
        // Sizes are truncated to whole pixels, so 8.5 in at 100 dpi gives 850 px.
        int w = (int)(wIn * dpi), h = (int)(hIn * dpi);
        // Four bytes per pixel, in blue, green, red, alpha order; later code indexes channel 2 as
        // red.
        var px = new byte[w * h * 4];
        // A fixed seed gives the same noise on every run, so detection results are repeatable.
        var rnd = new Random(1);
        for (int i = 0; i < w * h; i++)
        {
            // Next(6) yields 0 to 5, so each cover pixel is a grey from 236 to 241.
            byte v = (byte)(236 + rnd.Next(6));
            px[i * 4] = px[i * 4 + 1] = px[i * 4 + 2] = v;
            px[i * 4 + 3] = 255;
        }
        return new PixelImage(px, w, h, dpi);
    }

    // Paints a print centred at (cx, cy) inches, turned by deg like PhotoFrame; colour(u, v) gets 0..1 across it.
    static void Print(PixelImage img, double cx, double cy, double wIn, double hIn, double deg,
        Func<double, double, (byte B, byte G, byte R)> colour)
    {
        // Degrees become radians once, before the pixel loop.
        double a = deg * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
            {
                // Offset of the pixel centre from the print centre, in inches; x = 450 at 100 dpi
                // is 4.505 in.
                double dx = (x + 0.5) / img.Dpi - cx, dy = (y + 0.5) / img.Dpi - cy;
                // Rotates the offset back by the turn, so u runs along the print's width and v
                // along its height.
                double u = dx * c + dy * s, v = -dx * s + dy * c;
                // Pixels outside the rectangle keep the cover, giving hard edges with no blending.
                if (Math.Abs(u) > wIn / 2 || Math.Abs(v) > hIn / 2) continue;
                // Maps u from -w/2..w/2 onto 0..1 (and v likewise) before asking for a colour.
                var (b, g, r) = colour(u / wIn + 0.5, v / hIn + 0.5);
                int i = (y * img.Width + x) * 4;
                (img.Bgra[i], img.Bgra[i + 1], img.Bgra[i + 2]) = (b, g, r);
            }
    }

    /// <summary>
    /// Returns (B, G, R): blue rises 60 to 140 across, green 90 to 150 down and red stays 120, so
    /// the print has texture rather than one flat colour.
    /// </summary>
    static (byte, byte, byte) Scene(double u, double v) => ((byte)(60 + 80 * u), (byte)(90 + 60 * v), (byte)120);

    [Fact]
    public void Detect_finds_each_print_on_the_sheet_in_row_order_and_Extract_cuts_it_upright()
    {
        var sheet = Sheet(8.5, 11.7);
        // A tilted 6x4 in the top half, a straight 5x3.5 lower down; left half red, right half blue.
        Print(sheet, 4.5, 3.2, 6, 4, 4, (u, v) => u < 0.5 ? ((byte)40, (byte)40, (byte)200) : ((byte)200, (byte)60, (byte)40));
        Print(sheet, 3.5, 8.5, 5, 3.5, 0, Scene);

        // Frames come back in inches, top print first.
        var frames = PhotoDetector.Detect(sheet);

        Assert.Equal(2, frames.Count);
        var (top, low) = (frames[0], frames[1]);
        // At 100 dpi a tolerance of 0.1 in is 10 px; the angle may be off by up to 0.7 degrees.
        Assert.Equal(4.5, top.Cx, 0.1); Assert.Equal(3.2, top.Cy, 0.1);
        Assert.Equal(6, top.Width, 0.15); Assert.Equal(4, top.Height, 0.15); Assert.Equal(4, top.Angle, 0.7);
        Assert.Equal(3.5, low.Cx, 0.1); Assert.Equal(8.5, low.Cy, 0.1);
        Assert.Equal(5, low.Width, 0.15); Assert.Equal(3.5, low.Height, 0.15); Assert.Equal(0, low.Angle, 0.7);

        // The exact frame is passed in, so this check does not depend on detection error.
        var photo = PhotoExtractor.Extract(sheet, top with { Cx = 4.5, Cy = 3.2, Width = 6, Height = 4, Angle = 4 });
        // The cut keeps the sheet's 100 dpi and comes out at 594 by 394, six pixels under the
        // nominal 600 by 400.
        Assert.Equal((594, 394, 100), (photo.Width, photo.Height, photo.Dpi));
        // Reads byte 2 of a pixel, the red channel.
        int Red(int x, int y) => photo.Bgra[(y * photo.Width + x) * 4 + 2];
        // x = 60 lies in the left half of 594 px and must be red; x = 534 lies in the right half
        // and must not be.
        Assert.Equal(200.0, Red(60, 200), 3.0);   // left half stays left: not mirrored, turned back level
        Assert.Equal(40.0, Red(534, 200), 3.0);
        // Pixels near the corners must still be print colour; cover would read 236 to 241 here.
        Assert.Equal(200.0, Red(5, 5), 3.0);      // corners of a level cut hold no cover
        Assert.Equal(40.0, Red(588, 388), 3.0);
    }

    [Fact]
    public void Detect_splits_touching_prints_at_their_seam_and_snaps_a_print_lying_against_the_glass_edge()
    {
        var sheet = Sheet(8.5, 11.7);
        // Two 4x6 portraits side by side, one dark, one light: one clean 8x6 outline.
        Print(sheet, 2.25, 4.5, 4, 6, 0, (_, _) => (50, 60, 70));
        Print(sheet, 6.25, 4.5, 4, 6, 0, (_, _) => (170, 150, 120));
        // A 4x3 pushed into the bottom-left corner of the glass.
        Print(sheet, 2.0, 10.2, 4, 3, 0, Scene);

        var frames = PhotoDetector.Detect(sheet);

        Assert.Equal(3, frames.Count);
        Assert.Equal(2.25, frames[0].Cx, 0.15); Assert.Equal(4, frames[0].Width, 0.2); Assert.Equal(6, frames[0].Height, 0.2);
        Assert.Equal(6.25, frames[1].Cx, 0.15); Assert.Equal(4, frames[1].Width, 0.2);
        var corner = frames[2];
        // The precision argument rounds to three decimals, so the left edge must land exactly at
        // 0; the bottom edge must match the sheet's 11.7 in to two decimals.
        Assert.Equal(0, corner.Cx - corner.Width / 2, 3);
        Assert.Equal(11.7, corner.Cy + corner.Height / 2, 2);
        Assert.Equal(4, corner.Width, 0.15);
    }

    [Fact]
    public void Detect_cuts_apart_two_prints_that_touch_in_an_L_and_ignores_specks()
    {
        var sheet = Sheet(8.5, 11.7);
        // This print spans y 0.5 to 4.5 in and the next spans 4.5 to 10.5 in, touching along x 2.5
        // to 6.5 and forming one L-shaped blob.
        Print(sheet, 3.5, 2.5, 6, 4, 0, (_, _) => (60, 50, 140));
        Print(sheet, 4.5, 7.5, 4, 6, 0, (_, _) => (180, 160, 60));
        // A 0.3 in square is 30 px, small enough that it must not count as a print.
        Print(sheet, 1.2, 9.0, 0.3, 0.3, 0, (_, _) => (20, 20, 20));

        var frames = PhotoDetector.Detect(sheet);

        Assert.Equal(2, frames.Count);
        // Centres are compared to a tenth of an inch and sizes to whole inches.
        Assert.Equal((3.5, 2.5, 6.0, 4.0), (Math.Round(frames[0].Cx, 1), Math.Round(frames[0].Cy, 1), Math.Round(frames[0].Width), Math.Round(frames[0].Height)));
        Assert.Equal((4.5, 7.5, 4.0, 6.0), (Math.Round(frames[1].Cx, 1), Math.Round(frames[1].Cy, 1), Math.Round(frames[1].Width), Math.Round(frames[1].Height)));
    }

    [Fact]
    public void Detect_on_an_empty_sheet_finds_nothing() => Assert.Empty(PhotoDetector.Detect(Sheet(8.5, 11.7)));

    // Seven-segment digits as a camera prints them, in the orange stamp ink.
    static readonly Dictionary<char, int> Segments = new()
    {
        ['0'] = 0b1111110, ['1'] = 0b0110000, ['2'] = 0b1101101, ['3'] = 0b1111001, ['4'] = 0b0110011,
        ['5'] = 0b1011011, ['6'] = 0b1011111, ['7'] = 0b1110000, ['8'] = 0b1111111, ['9'] = 0b1111011,
    };

    /// <summary>
    /// Draws text whose top-left is at (x, y): digits are h by w pixels with strokes t wide, in ink
    /// (B 40, G green, R 250). The red value 250 is what Paste and the binarising test look for.
    /// The caller must place the text inside the image, as Bar writes without clipping.
    /// </summary>
    static void Stamp(PixelImage img, int x, int y, string text, int h = 36, int w = 20, int t = 5, byte green = 140)
    {
        void Bar(int x0, int y0, int bw, int bh)
        {
            for (int yy = y0; yy < y0 + bh; yy++)
                for (int xx = x0; xx < x0 + bw; xx++)
                {
                    int i = (yy * img.Width + xx) * 4;
                    (img.Bgra[i], img.Bgra[i + 1], img.Bgra[i + 2]) = (40, green, 250);
                }
        }
        foreach (var ch in text)
        {
            // A space advances one digit width with no extra gap.
            if (ch == ' ') { x += w; continue; }
            // An apostrophe is a bar a third of the digit height at the top; at the defaults it
            // advances 13 px.
            if (ch == '\'') { Bar(x, y, t, h / 3); x += t + 8; continue; }
            // A dot is a t-by-t square on the baseline.
            if (ch == '.') { Bar(x, y + h - t, t, t); x += t + 8; continue; }
            // Characters other than digits, space, apostrophe and dot throw KeyNotFoundException
            // from the dictionary lookup.
            int p = Segments[ch], half = h / 2;
            // The bits map to bars: 0x40 top, 0x20 upper right, 0x10 lower right, 0x08 bottom,
            // 0x04 lower left, 0x02 upper left, 0x01 middle.
            if ((p & 0x40) != 0) Bar(x, y, w, t);
            if ((p & 0x20) != 0) Bar(x + w - t, y, t, half);
            if ((p & 0x10) != 0) Bar(x + w - t, y + half, t, h - half);
            if ((p & 0x08) != 0) Bar(x, y + h - t, w, t);
            if ((p & 0x04) != 0) Bar(x, y + half, t, h - half);
            if ((p & 0x02) != 0) Bar(x, y, t, half);
            // The middle bar is centred on the half line: at the defaults it spans y + 16 to y +
            // 21.
            if ((p & 0x01) != 0) Bar(x, y + half - t / 2, w, t);
            x += w + 8;
        }
    }

    // Copies the stamp ink of a drawing onto a photo at (x, y).
    static void Paste(PixelImage photo, PixelImage ink, int x, int y)
    {
        // Copies all four bytes of only those pixels whose red byte is exactly 250, leaving the
        // photo under the cover pixels unchanged.
        for (int yy = 0; yy < ink.Height; yy++)
            for (int xx = 0; xx < ink.Width; xx++)
                if (ink.Bgra[(yy * ink.Width + xx) * 4 + 2] == 250)
                    Buffer.BlockCopy(ink.Bgra, (yy * ink.Width + xx) * 4, photo.Bgra, ((y + yy) * photo.Width + x + xx) * 4, 4);
    }

    static PixelImage Photo()
    {
        // A 1200 by 801 px image at 300 dpi, fully covered by the Scene gradient.
        var photo = Sheet(4, 2.67, 300);
        Print(photo, 2, 1.335, 4, 2.67, 0, Scene);
        return photo;
    }

    // What ScanService.ReadStampAsync does for an orange stamp, without the OCR engine.
    static (ApproxDate Date, string Text)? ReadStamp(PixelImage photo)
    {
        // Tries every area, every prepared version and every quarter-turn count in order. It
        // returns the first read that is orange, looks like a date and parses to a date with a
        // day; yellow areas never produce a result here.
        foreach (var area in DateStamp.Find(photo))
            foreach (var version in DateStamp.Prepare(photo, area))
                foreach (var turn in area.Turns)
                {
                    var seven = SevenSegment.Read(PhotoExtractor.Rotate(version, turn));
                    if (area.Color == StampColor.Orange && SevenSegment.LooksLikeDate(seven)
                        && PhotoDateParser.FindInStamp(seven).FirstOrDefault() is { Day: not null } date)
                        return (date, seven);
                }
        return null;
    }

    [Fact]
    public void A_seven_segment_stamp_in_the_corner_reads_as_its_date()
    {
        var photo = Photo();
        // The 36 px tall text at y = 700 ends at 736, inside the 801 px height.
        Stamp(photo, 880, 700, "'06 7 24");

        var read = ReadStamp(photo);

        // The raw text must keep the apostrophe and spaces exactly as drawn.
        Assert.Equal(("'06 7 24", new ApproxDate(2006, 7, 24)), (read?.Text, read?.Date));
    }

    [Fact]
    public void A_stamp_printed_up_the_side_is_read_after_a_quarter_turn()
    {
        var photo = Photo();
        // A 240 by 60 px strip holding the level stamp.
        var level = Sheet(0.8, 0.2, 300);
        Stamp(level, 10, 10, "24.07.06");
        // Three quarter-turns stand the strip on end before its ink is copied near the right edge.
        Paste(photo, PhotoExtractor.Rotate(level, 3), 1100, 450);   // the stamp runs up the side

        var area = Assert.Single(DateStamp.Find(photo));
        // The area offers one and three quarter-turns, in that order; ReadStamp stops at the first
        // that parses.
        Assert.Equal([1, 3], area.Turns);
        Assert.Equal(new ApproxDate(2006, 7, 24), ReadStamp(photo)?.Date);
    }

    [Fact]
    public void A_yellow_stamp_is_found_as_yellow_and_rendered_as_dark_ink_on_white()
    {
        var photo = Photo();
        // Raising green to 235 turns the orange ink yellow.
        Stamp(photo, 60, 40, "'06 7 24", green: 235);

        var area = Assert.Single(DateStamp.Find(photo));

        Assert.Equal(StampColor.Yellow, area.Color);
        // The first prepared version must read directly, with no turn applied.
        Assert.Equal("'06 7 24", SevenSegment.Read(DateStamp.Prepare(photo, area)[0]));
    }

    [Fact]
    public void Orange_things_that_are_not_a_stamp_give_no_area()
    {
        var photo = Photo();
        // A one-inch solid square in the same orange as the stamp ink.
        Print(photo, 2, 1.3, 1, 1, 0, (_, _) => (40, 140, 250));   // a solid orange object
        Assert.Empty(DateStamp.Find(photo));
    }

    [Theory]
    [InlineData("", "")]
    [InlineData("8", "8")]
    [InlineData("1 2", "1 2")]
    [InlineData("'90", "'90")]
    public void SevenSegment_reads_digits_spaces_and_apostrophes(string drawn, string read)
    {
        // A 201 by 81 px strip at 300 dpi.
        var img = Sheet(0.67, 0.27, 300);
        Stamp(img, 10, 20, drawn);
        // Turns ink black and everything else white. The red byte is read before any channel is
        // written, because the whole right side is evaluated first.
        for (int i = 0; i < img.Width * img.Height; i++)
            img.Bgra[i * 4] = img.Bgra[i * 4 + 1] = img.Bgra[i * 4 + 2] = img.Bgra[i * 4 + 2] == 250 ? (byte)0 : (byte)255;
        Assert.Equal(read, SevenSegment.Read(img));
    }

    /// <summary>
    /// "?? 12 5 '86" holds five digits and an apostrophe yet is rejected, so unknown characters
    /// count against a date.
    /// </summary>
    [Theory]
    [InlineData("12 05 '86", true)]
    [InlineData("'06 7 2", true)]
    [InlineData("0612", false)]
    [InlineData("?? 12 5 '86", false)]
    public void LooksLikeDate_wants_five_digits_or_four_with_an_apostrophe(string text, bool date)
        => Assert.Equal(date, SevenSegment.LooksLikeDate(text));

    /// <summary>
    /// Cases cover numeric, ISO, month-name and Roman-numeral forms, two-digit years, and letters
    /// misread for digits. A day-exact date wins over a vaguer mention earlier in the same text.
    /// </summary>
    [Theory]
    [InlineData("12.05.1986", 1986, 5, 12)]
    [InlineData("фото 1986-05-12 дача", 1986, 5, 12)]
    [InlineData("OB.IO.83", 1983, 10, 8)]
    [InlineData("'86 8 9", 1986, 8, 9)]
    [InlineData("8 19 '86", 1986, 8, 19)]
    [InlineData("29 Октябрь 1989", 1989, 10, 29)]
    [InlineData("9 мая 1945", 1945, 5, 9)]
    [InlineData("в мае 1945 года", 1945, 5, null)]
    [InlineData("Март 1945", 1945, 3, null)]
    [InlineData("IV/89", 1989, 4, null)]
    [InlineData("II/1989", 1989, 2, null)]
    [InlineData("2/1989", 1989, 2, null)]
    [InlineData("лето 1986, потом 12.05.1986", 1986, 5, 12)]
    [InlineData("12.05.'19", 2019, 5, 12)]
    [InlineData("Ялта, 1957", 1957, null, null)]
    public void PhotoDateParser_finds_the_most_exact_date_first(string text, int year, int? month, int? day)
        => Assert.Equal(new ApproxDate(year, month, day), PhotoDateParser.Find(text).FirstOrDefault());

    [Theory]
    [InlineData("29.02.2001")]     // no such day
    [InlineData("2/89")]           // numeric month wants a four-digit year
    [InlineData("заказ 1024, формат 2048")]
    [InlineData("1879")]
    [InlineData("   ")]
    public void PhotoDateParser_finds_no_date_where_there_is_none(string text) => Assert.Empty(PhotoDateParser.Find(text));

    [Fact]
    public void PhotoDateParser_drops_dates_after_today()
    {
        // A full date a year ahead gives nothing. A month and year equal to today's still count,
        // so the cutoff is today.
        var next = DateTime.Today.AddYears(1);
        Assert.Empty(PhotoDateParser.Find($"{next:dd.MM.yyyy}"));
        Assert.Equal(new ApproxDate(DateTime.Today.Year, DateTime.Today.Month),
            PhotoDateParser.Find($"{DateTime.Today.Month}/{DateTime.Today.Year}").Single());
    }

    /// <summary>
    /// "12 24 86" can only be month day year, because 24 cannot be a month.
    /// </summary>
    [Theory]
    [InlineData("12 24 86", 1986, 12, 24)]  // month day year
    [InlineData("186 1 24", 1986, 1, 24)]  // year month day, the apostrophe read as 1: above 31 it can't be a day
    public void FindInStamp_reads_bare_number_groups(string text, int year, int month, int day)
        => Assert.Equal(new ApproxDate(year, month, day), PhotoDateParser.FindInStamp(text).Single());

    [Fact]
    public void ApproxDate_fills_unknown_parts_and_parses_typed_text()
    {
        // Missing parts are filled with the middle of the range at noon: a year alone gives July
        // 1, and a month alone gives the 15th.
        Assert.Equal(new DateTime(1945, 7, 1, 12, 0, 0), new ApproxDate(1945).ToDateTime());
        Assert.Equal(new DateTime(1945, 3, 15, 12, 0, 0), new ApproxDate(1945, 3).ToDateTime());
        Assert.Equal(new DateTime(1945, 3, 9, 12, 0, 0), new ApproxDate(1945, 3, 9).ToDateTime());
        // Typed day.month.year input parses; text without a date gives null.
        Assert.Equal(new ApproxDate(1945, 5, 9), ApproxDate.TryParseInput("9.5.1945"));
        Assert.Null(ApproxDate.TryParseInput("без даты"));
    }
}
