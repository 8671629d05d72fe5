/*
 * Code-behind for a view that owns a MainViewModel as its DataContext and forwards image loading
 * and zoom to a WebViewImage part. When the view model raises PropertyChanged for ToggleLoading,
 * the view copies CurrentImagePath into the wrapper's ImagePath. Mouse wheel events over the web
 * view zoom in or out depending on the wheel direction.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Img.Helpers;
using Img.ViewModels;
using MagicView.UserContents;

namespace Img.Views;

/// <summary>
/// Ces.xaml 的交互逻辑
/// </summary>
public partial class Ces
{
    public readonly MainViewModel vm;

    /// <summary>
    /// 全局图片视野组件
    /// </summary>
    public readonly ImageViewport iv;

    /// <summary>
    /// 导航视野框组件
    /// </summary>
    public readonly BirdseyeView bv;

    /// <summary>
    /// WebView2包装类
    /// </summary>
    public readonly WebViewImage wvi;

    public Ces()
    {
        InitializeComponent();

        // These fields alias the named XAML parts, so they are valid only after
        // InitializeComponent has run.
        iv = PART_ImageViewport;
        bv = PART_BirdseyeView;
        wvi = PART_WebViewImage;

        vm = new MainViewModel();
        DataContext = vm;
        if (vm is INotifyPropertyChanged vmNp) vmNp.PropertyChanged += VmOnPropertyChanged;
    }

    private void VmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the notification name is checked and the value is never read, so any raise for
        // ToggleLoading reloads the image.
        if (e.PropertyName == nameof(vm.ToggleLoading))
        {
            LoadImage();
        }
    }

    private void LoadImage()
    {
        LogHelper.AddLog("1111111111");
        // CurrentImagePath is read at notification time, so it must be set before ToggleLoading is
        // raised.
        wvi.ImagePath = vm.CurrentImagePath;
    }

    private void CesButton_Click(object sender, RoutedEventArgs e)
    {
    }

    private void WebView_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A delta of zero falls into the zoom-out branch.
        if (e.Delta > 0)
        {
            LogHelper.AddLog("=======");
            wvi.ZoomInAsync();
        }
        else
        {
            LogHelper.AddLog("=======");
            wvi.ZoomOutAsync();
        }
    }
}
