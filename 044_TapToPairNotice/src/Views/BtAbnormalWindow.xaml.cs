/*
 * Both buttons queue a pipe message on a thread-pool task and close the window at once, without
 * waiting for the send to finish.
 */
using System.Threading.Tasks;
using System.Windows;
using TapToPairNotice.Helper;

namespace TapToPairNotice.Views
{
    public partial class BtAbnormalWindow : Window
    {
        public static double DesignWidth = 516;
        public static double DesignHeight = 285;
        public BtAbnormalWindow()
        {
            InitializeComponent();
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            // Running the send off the UI thread keeps Close from blocking on the pipe.
            Task.Run(() =>
            {
                PipeSend.BtAbnormalWindowClose();
            });
            Close();
        }

        private void OpenSmart(object sender, RoutedEventArgs e)
        {
            Task.Run(() =>
            {
                PipeSend.BtAbnormalWindowopenApp1();
            });
            Close();
        }
    }
}
