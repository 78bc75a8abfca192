/*
 * Lets the user change culture, automatic-update settings and the license, bound to itself as its
 * DataContext. The constructor copies values from gl.settings into properties and controls; they
 * are written back only when OK is pressed. An information block lists the version and libraries,
 * and each library link shows its license text from the string resources. The license area is
 * redrawn whenever a LicenseUpdated message arrives, from whichever thread sends it.
 */
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using kid;
using kid.text;
using kid.wpf;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace harmony
{
    public partial class SettingsWindow : Window
    {
        public string CurrentCulture { get; set; }

        public uint CurrentUpdateInterval { get; set; }

        /// <summary>
        /// The two cultures match the resource sets loaded at startup.
        /// </summary>
        public List<string> CultureList { get; private set; } = new List<string>() { "en", "ja" };

        /// <summary>
        /// Choices in days, the unit the updater passes to AddDays.
        /// </summary>
        public List<uint> UpdateList { get; private set; } = new List<uint>() { 1, 7, 30 };

        public RelayCommand<string> LicenseCommand { get; private set; }

        public SettingsWindow(Window Owner)
        {
            InitializeComponent();
            // Messages can arrive from non-UI threads, so the handler marshals the redraw onto the
            // dispatcher.
            Messenger.Default.Register<HarmonyEngineId>(this, id => ProcessHarmonyEngineId(id));
            LicenseCommand = new RelayCommand<string>(name => LicenseExecute(name));
            FontSize = Owner.FontSize;
            this.Owner = Owner;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            this.DataContext = this;
            loadSettings();
            setInformation();
            setLicense();
        }

        private void setLicense()
        {
            textBoxLic.Text = gl.he.GetLicenseText();
            // The button text shows whether a license already exists.
            if (gl.he.License.CurentLicense == null)
            {
                buttonLic.Content = gl.c4["settings.lic.button.input"];
            }
            else {
                buttonLic.Content = gl.c4["settings.lic.button.input2"];
            }
        }

        private void setInformation()
        {
            string harmonyinfo = "harmony version " + gl.version.FileMajorPart.ToString() + "." + gl.version.FileMinorPart.ToString();
            information_text.Inlines.Add(harmonyinfo);
            information_text.Inlines.Add("\r\nCopyright (c) 2016 Beldatia Garbetra\r\n\r\npowered by\r\n    ");
            // Each link passes a string resource key as its command parameter, which
            // LicenseExecute resolves to license text.
            Hyperlink[] links = { new Hyperlink { Command = LicenseCommand, CommandParameter = "license.mvvm"},
            new Hyperlink { Command = LicenseCommand, CommandParameter = "license.nlog"},
            new Hyperlink { Command = LicenseCommand, CommandParameter = "license.protobuf"} };
            links[0].Inlines.Add("MVVM Light Toolkit");
            links[1].Inlines.Add("NLog");
            links[2].Inlines.Add("protobuf-net");
            foreach (var link in links)
            {
                information_text.Inlines.Add(link);
                information_text.Inlines.Add("\r\n    ");
            }
            information_text.Inlines.Add("STAR program");
        }

        void LicenseExecute(string name)
        {
            // An unknown key returns null and leaves the shown text unchanged.
            string text = gl.c4.Get(name);
            if (text != null)
            {
                information_license.Text = text;
            }
        }

        private void ProcessHarmonyEngineId(HarmonyEngineId id)
        {
            if (id == HarmonyEngineId.LicenseUpdated)
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() => setLicense());
            }
        }

        private void loadSettings()
        {
            CurrentCulture = gl.settings.culture;
            CurrentUpdateInterval = gl.settings.updateinterval;
            checkBox.IsChecked = gl.settings.updateauto;
        }

        private void saveSettings()
        {
            // A culture change is applied at once and tool.C4Update refreshes the displayed
            // strings.
            if (gl.settings.culture != CurrentCulture)
            {
                gl.settings.culture = CurrentCulture;
                gl.c4.SetCulture(gl.settings.culture);
                tool.C4Update();
            }
            bool? flag = checkBox.IsChecked;
            // IsChecked is a nullable bool; null is treated like unchecked.
            if (flag == true)
            {
                gl.settings.updateauto = true;
            }
            else
            {
                gl.settings.updateauto = false;
            }
            // Stored even when automatic checks are off, so the choice is kept for later.
            gl.settings.updateinterval = CurrentUpdateInterval;
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            kid.native.Methods.RemoveIcon(this);
        }

        private void button_settings_cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void button_settings_ok_Click(object sender, RoutedEventArgs e)
        {
            saveSettings();
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window without saving, as in the main window.
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void buttonLic_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SettingsWindowLic(this);
            dialog.ShowDialog();
        }

        private void buttonLic_Click2(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("https://oblera.example/?page_id=2");
            }
            catch
            { }
        }

        private void buttonUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Wakes the updater to check now; nothing happens if it has not been started.
            gl.he.Updater.ManualUpdate();
        }

        private void checkBox_Checked(object sender, RoutedEventArgs e)
        {
            // The interval choice can be changed only while automatic checks are on.
            comboBox2.IsEnabled = true;
        }

        private void checkBox_Unchecked(object sender, RoutedEventArgs e)
        {
            comboBox2.IsEnabled = false;
        }
    }
}
