/*
 * Six kinds of found image, from Camera through Junk.
 */
namespace PhotoDesk.Core.Finder;

public enum FoundKind
{
    Camera,

    Messenger,

    Screenshot,

    Scan,

    Picture,

    Junk,
}
