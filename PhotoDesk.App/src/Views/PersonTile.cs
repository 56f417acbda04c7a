/*
 * Provides bindable tiles whose picture arrives later. LazyPicture stores the image and raises
 * PropertyChanged under the property name its subclass supplies. PersonTile exposes that image as
 * Face, next to a title and a details line built from the person.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml.Media;
using PhotoDesk.Core;
using PhotoDesk.Core.Library;

namespace PhotoDesk.Views;

/// <summary>Картинка, которая подгружается по мере появления и сообщает об этом привязке.</summary>
public abstract class LazyPicture : INotifyPropertyChanged
{
    ImageSource? _image;

    protected abstract string PictureProperty { get; }

    public bool Requested { get; set; }

    protected ImageSource? Picture
    {
        get => _image;
        set
        {
            _image = value;
            // The change is raised under the subclass's property name, so a binding to Face
            // updates even though the field lives in the base class.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PictureProperty));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Плитка человека во вкладке «Люди» — лицо подгружается по мере появления.</summary>
public sealed class PersonTile(PersonInfo person) : LazyPicture
{
    public PersonInfo Person
    {
        get => person;
        // Replacing the person raises change notices for Title and Details, because they are
        // computed from it and have no setters of their own.
        set
        {
            person = value;
            Raise(nameof(Title));
            Raise(nameof(Details));
        }
    }

    public string Title => PeoplePage.NameOf(Person);

    /// <summary>
    /// The photo count comes first. If there is a birth date, it follows after a middle dot in "d
    /// MMM yyyy" form with the page's Russian culture; otherwise only the count is shown.
    /// </summary>
    public string Details => Ru.Photos(Person.Photos)
        + (Person.BirthDate is { } d ? $" · {d.ToString("d MMM yyyy", PeoplePage.RuCulture)}" : "");

    public ImageSource? Face
    {
        get => Picture;
        set => Picture = value;
    }

    protected override string PictureProperty => nameof(Face);
}
