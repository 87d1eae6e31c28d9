using System.Windows.Controls;

namespace AlraRen.App.Views;

public partial class BuildCenterPanelView : UserControl
{
    public BuildCenterPanelView()
    {
        InitializeComponent();
    }
}
