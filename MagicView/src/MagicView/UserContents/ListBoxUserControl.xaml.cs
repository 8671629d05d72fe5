using System.Windows.Controls;

namespace MagicView.UserContents
{
    /// <summary>
    /// A list of the DataContext's Pages; its SelectionChanged bubbles up to the host.
    /// </summary>
    public partial class ListBoxUserControl : UserControl
    {
        public ListBoxUserControl()
        {
            InitializeComponent();
        }
    }
}
