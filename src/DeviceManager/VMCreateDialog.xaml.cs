/*
 * Dialog that asks for a device name; ShowDialog gives true when OK is pressed.
 */
namespace Xamarin.AndroidPlayer
{
    public partial class VMCreateDialog : System.Windows.Window
    {
        public VMCreateDialog()
        {
            InitializeComponent();
        }

        public string DesiredMachineName
        {
            get { return MachineNameBox.Text; }
            set { MachineNameBox.Text = value; }
        }

        void OKClick(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
