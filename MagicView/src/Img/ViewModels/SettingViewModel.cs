using Img.Helpers;
using MagicView.Helpers;
using MagicView.Services;

namespace Img.ViewModels;

/// <summary>
/// Data of the Setting window: the BasisConfig values that decoding reads, through SettingsService
/// and saved with UpdateBasisConfig as each one changes (Ctrl and CacheSize, which nothing reads,
/// are kept as read), and the file associations of all formats.
/// </summary>
public class SettingViewModel : ViewModelBase
{
    private readonly SettingsService _settings = new();

    public string[] Pages { get; } = { "基础设置", "缩略图", "文件关联" };

    public bool AutoRotate
    {
        get => _settings.Current.Basis.AutoRotate;
        set => Save(b => b.AutoRotate = value);
    }

    public bool LoadOriginal
    {
        get => _settings.Current.Basis.LoadOriginal;
        set => Save(b => b.LoadOriginal = value);
    }

    public bool LoadRawOriginal
    {
        get => _settings.Current.Basis.LoadRawOriginal;
        set => Save(b => b.LoadRawOriginal = value);
    }

    public bool AssociateAll() => FileAssociationHelper.AssociateAllFormats(ImageFormatHelper.GetAllFormats());

    public bool UnassociateAll() => FileAssociationHelper.UnassociateAllFormats(ImageFormatHelper.GetAllFormats());

    private void Save(Action<BasisConfig> change)
    {
        var basis = _settings.Current.Basis;
        change(basis);
        _settings.UpdateBasisConfig(basis);
    }
}
