using System.Windows.Controls;
using Img.ViewModels;

namespace Img.Views;

public partial class Setting
{
    public Setting()
    {
        this.InitializeComponent();

        // Each window gets its own view model; XAML bindings resolve against it.
        this.DataContext = new SettingViewModel();
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }
}
