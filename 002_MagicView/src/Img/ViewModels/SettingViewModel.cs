namespace Img.ViewModels;

/// <summary>
/// Data of the Setting window.
/// </summary>
public class SettingViewModel : ViewModelBase
{
}
