/*
 * Code-behind for the emulator side panel: it sends hardware-button presses, rotation and
 * screenshots to the XAPContextController, shows device details, and lets the user edit battery
 * level, charge state and GPS fields. Edits reach the device through controller setters only after
 * local checks. Battery text and slider are kept in step, and GPS text boxes pass through IsValid,
 * which keeps the last accepted text of each field in the values table. The compass image also
 * works as a bearing input through mouse capture. The window is owned by a MainWindow, which it
 * snaps to, passes other key presses to, and closes or minimizes along with itself.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Xamarin.AndroidPlayer {
    /// <summary>
    /// Interaction logic for XAPWindowSettings.xaml
    /// </summary>
    public partial class XAPWindowSettings : Window {
        /// <summary>
        /// Width in pixels added to or removed from the window when the Settings toggle opens or
        /// closes the tab page.
        /// </summary>
        private const int tabWidth = 360;
        /// <summary>
        /// Digits accepted by ChargeValue_TextInput; a typed chunk passes if it contains any of
        /// them.
        /// </summary>
        private string[] battAllowed = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        public double Angle {
            get { return (double)GetValue(AngleProperty); }
            set { SetValue(AngleProperty, value); }
        }
        public static readonly DependencyProperty AngleProperty = DependencyProperty.Register("Angle",
            typeof(double), typeof(MainWindow), new UIPropertyMetadata((double)0));
        private List<string> gpsAllowed = new List<string> { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "-" };
        /// <summary>
        /// For each GPS field key, "valid" holds the last accepted text and "min"/"max" the
        /// inclusive range, all as strings parsed with Convert.ToSingle in the current culture.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> values;
        XAPContextController XAPController;
        /// <summary>
        /// True while the battery slider thumb is being dragged, so ValueChanged skips sending each
        /// intermediate level.
        /// </summary>
        bool dragging;

        public XAPWindowSettings(XAPContextController XAPController) {
            this.XAPController = XAPController;

            // Named controls such as DevMod and Latitude exist only after InitializeComponent, so
            // every assignment to them must follow it.
            InitializeComponent();

            // The returned dictionary must hold the keys gpsLat, gpsLong, gpsAlt, gpsCom and
            // gpsAcc, or the lookups below throw KeyNotFoundException.
            Dictionary<string, float> currGpsValues = XAPController.GetGPSValues();

            // Starting values are formatted with the current culture, the same culture IsValid
            // parses with, so they compare equal after a round trip.
            values = new Dictionary<string,Dictionary<string,string>> {
                {"gpsLat",  new Dictionary<string, string>()
                                { { "valid", currGpsValues["gpsLat"].ToString() }, { "min", "-90" }, { "max", "90" } }},
                {"gpsLong",  new Dictionary<string, string>()
                                { { "valid", currGpsValues["gpsLong"].ToString() }, { "min", "-180" }, { "max", "180" } }},
                {"gpsAlt",  new Dictionary<string, string>()
                                { { "valid", currGpsValues["gpsAlt"].ToString() }, { "min", "-10000" }, { "max", "10000" } }},
                {"gpsCom",  new Dictionary<string, string>()
                                { { "valid", currGpsValues["gpsCom"].ToString() }, { "min", "0" }, { "max", "359.99" } }},
                {"gpsAcc",  new Dictionary<string, string>()
                                { { "valid", currGpsValues["gpsAcc"].ToString() }, { "min", "0" }, { "max", "200" } }},
            };
            gpsAllowed.Add(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

            DevMod.Content = this.XAPController.GetDeviceData("model");
            DevVer.Content = this.XAPController.GetDeviceData("android_version");
            DateTime val;
            // An eight-digit yyyyMMdd value is shown as a short date in the user's culture;
            // anything else is shown unchanged.
            DevDate.Content = DateTime.TryParseExact(this.XAPController.GetDeviceData("release_date"),
                "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out val)
                ? val.ToShortDateString() : this.XAPController.GetDeviceData("release_date");
            DevNum.Content = this.XAPController.GetDeviceData("version");
            DevScr.Content = this.XAPController.GetDeviceData("screen_size");
            DevMem.Content = this.XAPController.GetDeviceData("ram_size");
            DevCPU.Content = this.XAPController.GetDeviceData("core_count");
            DevCap.Content = this.XAPController.GetDeviceData("storage");
            // Placeholder until setIP supplies the address.
            DevIP.Content = "Acquiring..";

            InitGPSValues();
        }

        /// <summary>
        /// Copies the stored values into the text boxes, the accuracy slider and the compass
        /// rotation; Convert.ToInt16 rounds the accuracy, so "12.6" puts the slider at 13.
        /// </summary>
        private void InitGPSValues() {
            Latitude.Text = values["gpsLat"]["valid"];
            Longitude.Text = values["gpsLong"]["valid"];
            Altitude.Text = values["gpsAlt"]["valid"];
            Accuracy.Text = values["gpsAcc"]["valid"];
            AccuracySlider.Value = System.Convert.ToInt16(System.Convert.ToSingle(values["gpsAcc"]["valid"]));
            Bearing.Text = values["gpsCom"]["valid"];
            Compass.RenderTransform = new RotateTransform(System.Convert.ToSingle(values["gpsCom"]["valid"]));
        }

        /// <summary>
        /// Changes the device IP readout. Must be thread-safe as called in an event handler, so need to use invoke.
        /// </summary>
        /// <param name="ip">The local IP or "not connected" if not available</param>
        public void setIP(string ip) {
            // Invoke also blocks the calling thread until the label has been updated.
            DevIP.Dispatcher.Invoke(delegate() {
                DevIP.Content = ip;
            });
        }

        /// <summary>
        /// Runs on every move of this window; once it is near enough to the owner, the owner
        /// repositions it.
        /// </summary>
        private void XAPWindowSettings_LocationChanged(object sender, EventArgs e) {
            if (nearMainWindow()) {
                ((MainWindow)Owner).setSideWindowPos();
            }
        }

        /// <summary>
        /// Measures from this window's top-left corner to the owner's top-right corner; with the
        /// owner at Left 100 and Width 400, and this window at Left 506 and 8 pixels lower, the
        /// distance is sqrt(36 + 64) = 10, which still counts as near. A docked window counts as
        /// near at any distance.
        /// </summary>
        private bool nearMainWindow() {
            double dist = Math.Sqrt(Math.Pow((this.Left - (this.Owner.Left + this.Owner.Width)), 2) + Math.Pow(this.Top - this.Owner.Top, 2));
            if (((MainWindow)Owner).settingsWindowDocked) {
                return true;
            }
            return (dist <= 10);
        }

        private void XAPWindowSettings_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Lets the borderless window be dragged by its background; the border in the template
            // raises this on a left press.
            DragMove();
        }

        private void Charging_Checked(object sender, RoutedEventArgs e) {
            // The controller takes 1 for charging and 0 for discharging.
            XAPController.SetChargeState(1);
        }

        private void Discharging_Checked(object sender, RoutedEventArgs e) {
            XAPController.SetChargeState(0);
        }

        #region Battery Events
        /// <summary>
        /// Space is swallowed at key level. Return asks the text box's parent for focus, so that
        /// leaving the box fires its LostFocus handler, which commits the value.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Space) {
                e.Handled = true;
            }
            if (e.Key == Key.Return) {
                (((TextBox)e.Source).Parent as UIElement).Focus();
            }
        }

        public void ChargeValue_TextInput(object sender, TextCompositionEventArgs e) {
            // A chunk of input is kept if it contains any digit or is exactly "%"; anything else,
            // such as letters or "-", is blocked before it reaches the text.
            if (!battAllowed.Any(e.Text.Contains) && e.Text != "%") {
                e.Handled = true;
            }
        }

        public void ChargeValue_GotFocus(object sender, RoutedEventArgs e) {
            // Removes the percent sign so the user edits a bare number; UpdateCharge adds it back.
            ChargeValue.Text = ChargeValue.Text.Replace("%", "");
        }

        public void ChargeValue_LostFocus(object sender, RoutedEventArgs e) {
            UpdateCharge(((TextBox)sender).Text);
        }

        // Events triggered by changes in the slider value from any source (obivously)
        private void ChargeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // The text follows the slider on every change, including changes made by UpdateCharge.
            ChargeValue.Text = ChargeSlider.Value.ToString() + "%";
            // While dragging, levels are not sent, and DragCompleted sends the final one. The
            // OldValue check skips sends when the value is set to what it already was.
            if (!dragging && e.OldValue != e.NewValue) {
                XAPController.SetBatteryLevel((int)ChargeSlider.Value);
            }
        }

        private void ChargeSlider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) {
            dragging = true;
        }

        private void ChargeSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
            // Sent before dragging is cleared, so the final level goes out once here.
            XAPController.SetBatteryLevel((int)ChargeSlider.Value);
            dragging = false;
        }

        /// <summary>
        /// This updates the battery level in response to a manual change to the level in the textbox
        /// </summary>
        private void UpdateCharge(string text) {
            // Accepts "42" or "42%"; text that does not parse, such as an empty box, restores the
            // slider's value.
            text = text.TrimEnd('%');
            int val;
            try {
                val = Convert.ToInt32(text);
            } catch {
                ChargeValue.Text = ChargeSlider.Value.ToString() + "%";
                return;
            }
            val = (val >= 100) ? (int)ChargeSlider.Value : val; // do not accept 100% as it would mean battery is charged
            // Setting the slider raises ChargeSlider_ValueChanged, which sends the new level to
            // the controller because no drag is in progress.
            if (val != ChargeSlider.Value) {
                ChargeSlider.Value = val;
            }
            ChargeValue.Text = val.ToString() + "%";
        }
        #endregion

        #region Compass Events
        public void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Capturing the mouse keeps move and up events coming to the compass even when the
            // pointer leaves the image.
            Mouse.Capture(Compass);
            UpdateCompass();
        }

        public void OnMouseUp(object sender, MouseButtonEventArgs e) {
            Mouse.Capture(null);
            // Convert.ToInt16 rounds the angle to the nearest whole degree; the bearing is sent
            // only if that differs from the stored text.
            short compassAngle = Convert.ToInt16(Angle);
            if (compassAngle.ToString() != values["gpsCom"]["valid"]) {
                XAPController.SetBearing(compassAngle);
            }
            values["gpsCom"]["valid"] = compassAngle.ToString();
        }

        public void OnMouseMove(object sender, MouseEventArgs e) {
            if (Mouse.Captured == Compass) {
                UpdateCompass();
            }
        }

        /// <summary>
        /// Turns the pointer position into a bearing around the compass centre, which is computed
        /// from fixed window offsets plus half the image size.
        /// </summary>
        private void UpdateCompass() {
            Point mousePos = Mouse.GetPosition(this);
            Point imageMidPoint = new Point(84 + Compass.ActualWidth / 2, 483 + Compass.ActualHeight / 2);
            // Window Y grows downward, so Atan2 gives 0 for a pointer right of the centre and -90
            // for one straight above; adding 90 makes straight up 0, right 90, down 180 and left
            // 270.
            Angle = Math.Atan2((mousePos.Y - imageMidPoint.Y), (mousePos.X - imageMidPoint.X)) * (180 / Math.PI);

            // Angles offset by 90 degrees and must wrap mod 360
            Angle = Angle + 90;
            // Atan2 returns values in (-180, 180], so after the offset only (-90, 0) is negative,
            // and adding 360 maps it to (270, 360).
            if (Angle < 0) {
                Angle = Angle + 360;
            }
            // Rounding to the nearest degree turns an angle above 359.5 into 360.
            short compassAngle = Convert.ToInt16(Angle);

            Compass.RenderTransform = new RotateTransform(compassAngle);
            Bearing.Text = compassAngle.ToString();
        }
        #endregion

        #region GPS Events
        public void Lat_LostFocus(object sender, RoutedEventArgs e) {
            // Latitude is sent only when IsValid accepted a changed, in-range value; its stored
            // text is parsed again for the call.
            if (IsValid(sender, "gpsLat")) {
                XAPController.SetLatitude(Convert.ToSingle(values["gpsLat"]["valid"]));
            }
        }

        public void Long_LostFocus(object sender, RoutedEventArgs e) {
            // Same flow as latitude, with the range -180 to 180.
            if (IsValid(sender, "gpsLong")) {
                XAPController.SetLongitude(Convert.ToSingle(values["gpsLong"]["valid"]));
            }
        }

        public void Alt_LostFocus(object sender, RoutedEventArgs e) {
            // Same flow, with the range -10000 to 10000.
            if (IsValid(sender, "gpsAlt")) {
                XAPController.SetAltitude(Convert.ToSingle(values["gpsAlt"]["valid"]));
            }
        }

        public void Acc_LostFocus(object sender, RoutedEventArgs e) {
            if (IsValid(sender, "gpsAcc")) {
                XAPController.SetAccuracy(Convert.ToSingle(values["gpsAcc"]["valid"]));
            }
            // Runs after IsValid, which may have reset the text to the last accepted value; the
            // rounded number moves the slider only inside its 0 to 200 range.
            short roundedAccuracy = Convert.ToInt16(Convert.ToSingle(Accuracy.Text));
            if (roundedAccuracy >= 0 && roundedAccuracy <= 200) {
                AccuracySlider.Value = roundedAccuracy;
            }
        }

        public void Com_LostFocus(object sender, RoutedEventArgs e) {
            // A changed, in-range bearing rotates the compass image and is sent to the controller.
            if (IsValid(sender, "gpsCom")) {
                float val = Convert.ToSingle(values["gpsCom"]["valid"]);
                Compass.RenderTransform = new RotateTransform(val);
                XAPController.SetBearing(val);
            }
        }

        private void AccuracySlider_MouseDown(object sender, MouseButtonEventArgs e) {
            // Focusing the slider on press is what lets MouseMove copy its value into the text box
            // while the thumb is dragged.
            AccuracySlider.Focus();
            Accuracy.Text = Convert.ToInt16(AccuracySlider.Value).ToString();
        }

        private void AccuracySlider_MouseMove(object sender, MouseEventArgs e) {
            if (AccuracySlider.IsFocused) {
                Accuracy.Text = Convert.ToInt16(AccuracySlider.Value).ToString();
            }
        }

        private void AccuracySlider_MouseUp(object sender, MouseButtonEventArgs e) {
            Accuracy.Text = Convert.ToInt16(AccuracySlider.Value).ToString();
            // Only release sends the accuracy, which becomes the accepted value; press and move
            // just show it in the text box.
            values["gpsAcc"]["valid"] = Accuracy.Text;
            XAPController.SetAccuracy(Convert.ToInt16(AccuracySlider.Value));
        }

        /// <summary>
        /// Tests if the GPS input is okay
        /// </summary>
        private bool IsValid(object sender, string key) {
            var textBoxBeingUpdated = sender as TextBox;
            // Text that does not parse reverts to the last accepted value before the range check.
            try {
                Convert.ToSingle(textBoxBeingUpdated.Text);
            } catch (Exception) {
                textBoxBeingUpdated.Text = values[key]["valid"];
            }
            // Out-of-range input also reverts; for example, latitude "95" is above 90, so the box
            // shows the stored value again.
            if (Convert.ToSingle(textBoxBeingUpdated.Text) < Convert.ToSingle(values[key]["min"]) ||
                Convert.ToSingle(textBoxBeingUpdated.Text) > Convert.ToSingle(values[key]["max"])) {
                textBoxBeingUpdated.Text = values[key]["valid"];
            }
            float currVal = Convert.ToSingle(textBoxBeingUpdated.Text);
            // Comparing formatted text means "10" and "10.0" both count as unchanged from a stored
            // "10", and then nothing is sent.
            if (values[key]["valid"] == currVal.ToString()) {
                return false;
            }
            // The stored text becomes the new fallback for later invalid input.
            values[key]["valid"] = currVal.ToString();
            return true;
        }

        #endregion

        #region Event Handlers
        private void KeyPressEvent(object sender, KeyEventArgs e) {
            // Key presses that start in a text box or slider stay in this panel; all others go to
            // the owner window's key handling.
            if (!(e.OriginalSource is TextBox || e.OriginalSource is Slider)) {
                ((MainWindow)Owner).KeyPressEvent(sender, e);
            }
        }

        private void KeyReleaseEvent(Object sender, KeyEventArgs e) {
            if (!(e.OriginalSource is TextBox || e.OriginalSource is Slider)) {
                ((MainWindow)Owner).KeyReleaseEvent(sender, e);
            }
        }

        private void ScreenshotButton_Click(object sender, RoutedEventArgs e) {
            string filePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // A null address means the device has not finished booting; the user is told and no
            // screenshot is taken.
            if (XAPController.Context.Address == null) {
                WinUtils.InformUser("Screenshot failed", "Please wait for the device to finish booting before attempting to take a screenshot.", "Fabrikam Android Player");
                return;
            }
            // The rotation is read on the UI thread before the worker starts, so the image is
            // turned to match the device at the time of the click.
            float curAngle = XAPController.Context.zRot;
            new System.Threading.Thread(() => { // wrap in a seperate thread so GUI doesn't hang during task
                try {
                    long startTime = System.DateTime.Now.Ticks;
                    // The deadline is startTime plus two seconds' worth of ticks.
                    long timeoutInMilliseconds = 2000; // 2 seconds
                    string shot = XAPController.TakeScreenshot(filePath);
                    // wait for up to 2 secs for file to exist if it doesn't already
                    while (!System.IO.File.Exists(shot) && System.DateTime.Now.Ticks < (startTime + TimeSpan.TicksPerMillisecond * timeoutInMilliseconds)) { }
                    if (System.IO.File.Exists(shot)) { // Ensure the screenshot exists
                        // and that the file is not still being written to
                        while (Utils.fileBeingWrittenTo(shot) && System.DateTime.Now.Ticks < (startTime + TimeSpan.TicksPerMillisecond * timeoutInMilliseconds)) { }
                        // The image is rotated only if the file was complete before the deadline,
                        // and the rotation is sent back to the UI thread with BeginInvoke.
                        if (System.DateTime.Now.Ticks < (startTime + TimeSpan.TicksPerMillisecond * timeoutInMilliseconds)) {
                            Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate {
                                Utils.RotateImage(shot, curAngle);
                            }));
                        }
                    }
                } catch (Exception ex) {
                    // A failure on the worker thread is logged here instead of ending the process.
                    Logger.Log("An exception was thrown whilst taking or rotating the screenshot {0}{1}", Environment.NewLine, ex.ToString());
                }
            }).Start();
        }

        private void RotateButton_Click(object sender, RoutedEventArgs e) {
            // Asks for rotation 0 when the device is already rotated and 1 otherwise, passing the
            // owner's ResizeWindow to the controller.
            XAPController.Rotate(XAPController.Context.Rotated() ? 0 : 1, ((MainWindow)Owner).ResizeWindow, false);
        }

        private void VolUpButton_MouseDown(object sender, RoutedEventArgs e) {
            // Press sends the key with true and release sends it with false.
            XAPController.UseHardwareKey("VolumeUp", true);
        }

        private void VolUpButton_MouseUp(object sender, RoutedEventArgs e) {
            XAPController.UseHardwareKey("VolumeUp", false);
        }

        private void VolDownButton_MouseDown(object sender, RoutedEventArgs e) {
            XAPController.UseHardwareKey("VolumeDown", true);
        }

        private void VolDownButton_MouseUp(object sender, RoutedEventArgs e) {
            XAPController.UseHardwareKey("VolumeDown", false);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e) {
            // Click buttons make a single call with no down or up flag.
            XAPController.UseHardwareKey("Back");
        }

        private void RecentAppsButton_Click(object sender, RoutedEventArgs e) {
            XAPController.UseHardwareKey("RecentApps");
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e) {
            XAPController.UseHardwareKey("Menu");
        }

        private void HomeButton_Click(object sender, RoutedEventArgs e) {
            XAPController.UseHardwareKey("Home");
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e) {
            XAPController.UseHardwareKey("Search");
        }

        private void PowerButton_MouseDown(object sender, RoutedEventArgs e) {
            XAPController.UseHardwareKey("Power", true);
        }

        private void PowerButton_MouseUp(object sender, RoutedEventArgs e) {
            XAPController.UseHardwareKey("Power", false);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            base.OnClosing(e);
            // Closing the panel also closes its owner window.
            this.Owner.Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void MinButton_Click(object sender, RoutedEventArgs e) {
            // Both windows minimize together.
            Owner.WindowState = WindowState.Minimized;
            this.WindowState = WindowState.Minimized;
        }

        private void Settings_Click(object sender, RoutedEventArgs e) {
            // A null IsChecked counts as checked. Opening widens the window by tabWidth and
            // closing narrows it by the same amount, so repeated toggles return to the starting
            // width.
            if (Settings.IsChecked ?? true) {
                Tri1.Visibility = Visibility.Visible;
                this.Width += tabWidth;
                TabPage.Visibility = Visibility.Visible;
            } else {
                Tri1.Visibility = Visibility.Hidden;
                this.Width -= tabWidth;
                TabPage.Visibility = Visibility.Hidden;
            }
        }
        #endregion
    }

}
