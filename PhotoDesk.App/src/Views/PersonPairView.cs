/*
 * Holds view models for one duplicate pair on the people page: a PairView builds one PersonSide
 * per person, and each side holds a face and a list of SampleView thumbnails. SampleView and
 * PersonSide expose LazyPicture's Picture under their own property names and give that name
 * through PictureProperty.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml.Media;
using PhotoDesk.Core;
using PhotoDesk.Core.Library;

namespace PhotoDesk.Views;

/// <summary>Снимок-образец по идентификатору фото; картинка подгружается по мере появления.</summary>
public sealed class SampleView(string assetId) : LazyPicture
{
    public string AssetId { get; } = assetId;

    public ImageSource? Image
    {
        get => Picture;
        set => Picture = value;
    }

    protected override string PictureProperty => nameof(Image);
}

/// <summary>Одна сторона пары: человек в Immich и снимки для сравнения.</summary>
public sealed class PersonSide(PersonInfo person) : LazyPicture
{
    public PersonInfo Person { get; } = person;
    public string Title => PeoplePage.NameOf(Person);
    public ObservableCollection<SampleView> Samples { get; } = [];

    public ImageSource? Face
    {
        get => Picture;
        set => Picture = value;
    }

    protected override string PictureProperty => nameof(Face);

    /// <summary>
    /// Joins only the non-null lines with newlines: FirstYear 2015 and LastYear 2020 append ",
    /// 2015–2020" to the photo count, equal years append one year, and a missing FirstYear appends
    /// nothing.
    /// </summary>
    public string Details => string.Join("\n", new[]
    {
        Ru.Photos(Person.Photos)
            + (Person.FirstYear is { } first
                ? first == Person.LastYear
                    ? $", {first}"
                    : $", {first}–{Person.LastYear}"
                : ""),
        Person.BirthDate is { } b ? "родился(ась) " + b.ToString("d MMMM yyyy", PeoplePage.RuCulture) : null,
        Person.IsHidden ? "скрыт(а) в Immich" : null
    }.Where(x => x != null));
}

/// <summary>Пара людей: обе стороны и причина, по которой они оказались в паре.</summary>
public sealed class PairView(PersonPair pair)
{
    public PersonPair Pair { get; } = pair;
    /// <summary>
    /// Sides are created once per pair view, so the faces and samples loaded into them stay with
    /// it.
    /// </summary>
    public PersonSide A { get; } = new(pair.A);
    public PersonSide B { get; } = new(pair.B);
    public string Reason => Pair.Reason;
}
