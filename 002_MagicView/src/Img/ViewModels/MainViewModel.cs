using Img.Models;

namespace Img.ViewModels;

/// <summary>
/// View model of the main window.
/// </summary>
public class MainViewModel : ViewModelBase
{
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

    public string Title => SelectedImageItem?.FileName ?? "MagicView";

    public Task OnApplicationStartup(string path)
    {
        return Task.CompletedTask;
    }

    public void PingTitle() => OnPropertyChanged(nameof(Title));

    public void LoadImagesFromDirectory(string oldPath, string newPath, string reason)
    {
    }
}
