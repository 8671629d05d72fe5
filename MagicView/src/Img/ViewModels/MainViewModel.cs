using Img.Models;
using MagicView.Helpers;
using MagicView.Services;

namespace Img.ViewModels;

/// <summary>
/// View model of the main window: the images of the current folder (FilePathListsHelper's order),
/// the current one, and the moves between them. It touches no WPF type, so it runs without WPF.
/// </summary>
public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The context the view model was made on (the UI thread's). The start and the folder's events
    /// are handed to it, so the list and the current image change on one thread only; without one
    /// (no UI) they run at once.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;

    private List<string> _files = new();
    private int _index = -1;
    private string _folder = string.Empty;
    private FolderMonitor? _monitor;

    private bool _isUpdate;
    public bool IsUpdate
    {
        get => _isUpdate;
        set => SetProperty(ref _isUpdate, value);
    }

    private string _updateUrl = string.Empty;
    public string UpdateUrl
    {
        get => _updateUrl;
        set => SetProperty(ref _updateUrl, value);
    }

    public string CurrentImagePath { get; private set; } = string.Empty;

    public ImageItem? SelectedImageItem { get; private set; }

    /// <summary>
    /// Flipped, and so raised, each time the current image is to be loaded; the value means nothing.
    /// </summary>
    public bool ToggleLoading { get; private set; }

    /// <summary>
    /// For example "a.jpg (3/12) - MagicView".
    /// </summary>
    public string Title => SelectedImageItem == null
        ? "MagicView"
        : $"{Path.GetFileName(SelectedImageItem.FilePath)} ({_index + 1}/{_files.Count}) - MagicView";

    /// <summary>
    /// Opens the file given at start (a relative path is taken from the working folder) with its
    /// folder's list.
    /// </summary>
    public Task OnApplicationStartup(string path)
    {
        path = Path.GetFullPath(path);
        OnContext(() => LoadImagesFromDirectory(path, path, "启动"));
        return Task.CompletedTask;
    }

    public void PingTitle() => OnPropertyChanged(nameof(Title));

    /// <summary>
    /// Lists newPath's folder again (the current folder when newPath is empty) and shows newPath
    /// when it is listed; otherwise the image now at the current place, which after oldPath was
    /// deleted is the one that followed it. The image is loaded again only when the path changes.
    /// </summary>
    public void LoadImagesFromDirectory(string oldPath, string newPath, string reason)
    {
        string? folder = string.IsNullOrEmpty(newPath) ? _folder : Path.GetDirectoryName(newPath);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return;

        _files = FilePathListsHelper.GetFiles(folder, ImageFormatHelper.GetAllFormats());
        Watch(folder);
        int index = _files.FindIndex(f => SamePath(f, newPath));
        if (index < 0)
            index = Math.Min(Math.Max(_index, 0), _files.Count - 1);
        ShowAt(index, false);
    }

    /// <summary>
    /// Moves by step (-1 previous, 1 next) in the list; at either end nothing changes.
    /// </summary>
    public void Move(int step)
    {
        int index = _index + step;
        if (index >= 0 && index < _files.Count)
            ShowAt(index, false);
    }

    /// <summary>
    /// Moves the current image to the recycle bin and shows the one that followed it.
    /// </summary>
    public void DeleteCurrent()
    {
        string path = CurrentImagePath;
        if (path.Length > 0 && FileDeleteHelper.MoveToRecycleBin(path))
            LoadImagesFromDirectory(path, path, "删除");
    }

    private void ShowAt(int index, bool reload)
    {
        _index = index;
        string path = index >= 0 ? _files[index] : string.Empty;
        if (reload || !SamePath(path, CurrentImagePath))
        {
            CurrentImagePath = path;
            SelectedImageItem = path.Length == 0 ? null : new ImageItem(path);
            OnPropertyChanged(nameof(CurrentImagePath));
            OnPropertyChanged(nameof(SelectedImageItem));
            ToggleLoading = !ToggleLoading;
            OnPropertyChanged(nameof(ToggleLoading));
        }
        PingTitle();
    }

    /// <summary>
    /// Watches the folder's images (not its subfolders): a new, deleted or renamed file relists the
    /// folder, following the current image through a rename; a change to the current file loads it
    /// again.
    /// </summary>
    private void Watch(string folder)
    {
        if (_monitor != null && SamePath(folder, _folder))
            return;
        _monitor?.Dispose();
        _folder = folder;
        _monitor = new FolderMonitor(folder, ImageFormatHelper.GetAllFormats(), includeSubdirectories: false);
        _monitor.Created += _ => OnContext(() => LoadImagesFromDirectory(CurrentImagePath, CurrentImagePath, "新建"));
        _monitor.Deleted += path => OnContext(() => LoadImagesFromDirectory(path, CurrentImagePath, "删除"));
        _monitor.Resynced += _ => OnContext(() => LoadImagesFromDirectory(CurrentImagePath, CurrentImagePath, "同步"));
        _monitor.Renamed += (oldPath, newPath) => OnContext(() =>
            LoadImagesFromDirectory(oldPath, SamePath(oldPath, CurrentImagePath) ? newPath : CurrentImagePath, "重命名"));
        _monitor.Changed += path => OnContext(() =>
        {
            if (SamePath(path, CurrentImagePath))
                ShowAt(_index, true);
        });
        _monitor.Start();
    }

    private void OnContext(Action action)
    {
        if (_context == null || SynchronizationContext.Current == _context)
            action();
        else
            _context.Post(_ => action(), null);
    }

    private static bool SamePath(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
