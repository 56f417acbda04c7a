using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PhotoDesk.Services.Files;

/// <summary>Системные окна выбора файлов и папок, привязанные к главному окну.</summary>
public static class Dialogs
{
    /// <summary>Путь выбранной папки или null, если окно закрыли.</summary>
    public static async Task<string?> PickFolderAsync(PickerLocationId start)
    {
        var picker = new FolderPicker { SuggestedStartLocation = start, FileTypeFilter = { "*" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Window));
        return (await picker.PickSingleFolderAsync())?.Path;
    }
}
