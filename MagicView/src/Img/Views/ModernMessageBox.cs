using System.Windows;

namespace Img.Views;

/// <summary>
/// Opened only by a start type that App never selects; an empty window.
/// </summary>
public class ModernMessageBox : Window
{
}
