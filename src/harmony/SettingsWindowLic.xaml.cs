/*
 * Takes the user's first name, last name and license code and applies them to the engine. OK
 * normalizes the names' kana and trims whitespace, then lets SetLicense decide. A null result or
 * an exception shows the invalid-license message, and zero remaining days shows the expired
 * message. Otherwise the engine may be reloaded, LicenseUpdated is broadcast so the settings
 * window redraws, and this window closes. Text boxes select their contents when focused.
 */
using GalaSoft.MvvmLight.Messaging;
using kid;
using kid.text;
using kid.wpf;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace harmony
{
    public partial class SettingsWindowLic : Window
    {
        public SettingsWindowLic(Window Owner)
        {
            InitializeComponent();
            FontSize = Owner.FontSize;
            this.Owner = Owner;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            this.DataContext = this;
            textBox_last.Focus();
        }

        private void button_cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void button_ok_Click(object sender, RoutedEventArgs e)
        {
            string first = tool.TrimWhiteSpace(Kana.FormatKana(textBox_first.Text));
            string last = tool.TrimWhiteSpace(Kana.FormatKana(textBox_last.Text));
            string license = tool.TrimWhiteSpace(textBox.Text);
            try
            {
                // Run mode is read before the license is applied; a nonzero value makes a valid
                // license reload the engine.
                int runmode = gl.he.RunMode;
                var lic = gl.he.SetLicense(first, last, license);
                if (lic == null)
                {
                    dialog_invalid_license();
                }
                else if (lic.remainingDays == 0)
                {
                    // The window stays open after this message so the code can be corrected.
                    var d = new Dialogos(this)
                    {
                        Message = gl.c4["settings.lic.expiredlicense"],
                        Button = MessageBoxButton.OK,
                        Result = MessageBoxResult.OK,
                        Image = MessageBoxImage.Warning
                    };
                    d.ShowDialog();
                }
                else
                {
                    if (runmode != 0)
                    {
                        gl.he.Reload();
                    }
                    var d = new Dialogos(this)
                    {
                        Message = gl.c4["settings.lic.validlicense"],
                        Button = MessageBoxButton.OK,
                        Result = MessageBoxResult.OK,
                        Image = MessageBoxImage.Warning
                    };
                    d.ShowDialog();

                    // Sent after the dialog closes, so listeners such as the settings window
                    // refresh before this window closes.
                    Messenger.Default.Send(HarmonyEngineId.LicenseUpdated);
                    Close();
                }
            }
            catch
            {
                dialog_invalid_license();
            }
        }

        private void dialog_invalid_license()
        {
            var d = new Dialogos(this)
            {
                Message = gl.c4["settings.lic.invalidlicense"],
                Button = MessageBoxButton.OK,
                Result = MessageBoxResult.OK,
                Image = MessageBoxImage.Warning
            };
            d.ShowDialog();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            kid.native.Methods.RemoveIcon(this);
        }

        private void textBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }

        private void textBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var tb = (sender as TextBox);
            // On the first click into an unfocused box, marking the event handled stops the click
            // from moving the caret and undoing SelectAll from GotFocus.
            if (!tb.IsKeyboardFocusWithin)
            {
                tb.Focus();
                e.Handled = true;
            }
        }
    }
}
