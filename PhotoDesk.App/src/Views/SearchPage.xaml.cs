using Microsoft.UI.Xaml.Controls;

namespace PhotoDesk.Views;

public sealed partial class SearchPage : Page
{
    // A number's thousands separator in the photo-count badge is a space, like in Russian.
}
