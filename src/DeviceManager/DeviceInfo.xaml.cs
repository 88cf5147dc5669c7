/*
 * Window that shows the details an InstalledDevice holds.
 */
namespace Xamarin.AndroidPlayer
{
    public partial class DeviceInfo : System.Windows.Window
    {
        public DeviceInfo()
        {
            InitializeComponent();
        }

        public void Show(InstalledDevice device)
        {
            DataContext = device;
            Show();
            Activate();
        }
    }
}
