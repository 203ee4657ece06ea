using System.Windows;

namespace PelleRex
{
    public partial class MainWindow: Window
    {
        /// <summary>
        /// App.xaml sets no StartupUri, so startup never opens this window.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
        }
    }
}
