using System.Windows;

namespace Gasman_MPS_5_Year_Tool.WPF
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
