using System.Windows;

namespace MagicView.Views;

/// <summary>
/// Opened only by a start type that App never selects; an empty window.
/// </summary>
public class Base : Window
{
}
