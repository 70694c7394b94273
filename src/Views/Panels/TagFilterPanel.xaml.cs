/*
 * User control with no code-behind logic beyond loading its XAML layout.
 */
using System.Windows.Controls;

namespace MaterialManager.Views.Panels;

public partial class TagFilterPanel : UserControl
{
    public TagFilterPanel()
    {
        InitializeComponent();
    }
}
