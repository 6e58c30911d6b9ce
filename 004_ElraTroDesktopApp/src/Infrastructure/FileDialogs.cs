using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// The open / save / folder pickers of the main window, for code without a view of its own;
/// each returns the chosen local path, or null when cancelled (or when no window is open).
/// </summary>
public static class FileDialogs
{
    private static IStorageProvider? Storage =>
        ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows
            .LastOrDefault(w => w.IsActive)
         ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow)
        ?.StorageProvider;

    /// <summary>Picks one file of the given extensions (without the dot).</summary>
    public static async Task<string?> OpenAsync(string title, string filterName, params string[] extensions)
    {
        if (Storage is not { } storage) return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(filterName) { Patterns = extensions.Select(e => "*." + e).ToArray() } },
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>Asks where to save a file of one type (extension without the dot).</summary>
    public static async Task<string?> SaveAsync(string title, string suggestedName, string extension, string typeName)
    {
        if (Storage is not { } storage) return null;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = extension,
            FileTypeChoices = new[] { new FilePickerFileType(typeName) { Patterns = new[] { "*." + extension } } },
        });
        return file?.TryGetLocalPath();
    }

    /// <summary>Picks a folder.</summary>
    public static async Task<string?> PickFolderAsync(string title)
    {
        if (Storage is not { } storage) return null;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }
}
