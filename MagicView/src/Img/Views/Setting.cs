/*
 * Code-behind for a settings view: it binds a new SettingViewModel, shows the page panel matching
 * the list selection, and runs association or unassociation through the view model, reporting the
 * outcome in a message box.
 */
using System.Windows;
using System.Windows.Controls;
using Img.ViewModels;

namespace Img.Views;

public partial class Setting
{
    public Setting()
    {
        this.InitializeComponent();

        // The click handlers cast DataContext back to SettingViewModel, so another type here makes
        // them throw.
        this.DataContext = new SettingViewModel();
    }

    /// <summary>
    /// Shows the page of the entry chosen in the list.
    /// </summary>
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.OriginalSource is not ListBox list)
            return;
        // Pages map to list entries by index; SelectedIndex -1 collapses every page.
        for (int i = 0; i < PART_Pages.Children.Count; i++)
            PART_Pages.Children[i].Visibility = i == list.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AssociateButton_Click(object sender, RoutedEventArgs e)
    {
        var vm = (SettingViewModel)DataContext;
        // A false result selects the failure message.
        MessageBox.Show(vm.AssociateAll() ? "关联成功" : "部分格式关联失败");
    }

    private void UnassociateButton_Click(object sender, RoutedEventArgs e)
    {
        var vm = (SettingViewModel)DataContext;
        MessageBox.Show(vm.UnassociateAll() ? "已取消关联" : "部分格式取消关联失败");
    }
}
