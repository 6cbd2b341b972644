using System.Windows;

namespace ij_monitoring_server_network_manager
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
    }

}
