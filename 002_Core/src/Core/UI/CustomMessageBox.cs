/*
 * A modal WPF replacement for MessageBox.Show. The static Show builds the window, and the
 * constructor sets the title and text, picks an icon with its matching system sound, and makes the
 * requested buttons visible. ShowDialog then blocks until a click handler stores the chosen button
 * in Result and sets DialogResult, which closes the window. If the window is closed any other way,
 * Result is never assigned.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Drawing;

namespace CommonIcpsKillerBa.Core.UI
{
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Starts as MessageBoxResult.None (0), so it stays None when the window is closed without
        /// a button, e.g. from the title bar.
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        private CustomMessageBox(string message, string title, MessageBoxButton button, MessageBoxImage icon)
        {
            InitializeComponent();
            this.Title = title;
            MessageText.Text = message;
            SetIcon(icon);
            ConfigureButtons(button);
        }

        private void SetIcon(MessageBoxImage icon)
        {
            // This is System.Drawing.Icon. It stays null for None and for any unlisted image
            // value, which skips the conversion below.
            Icon? sysIcon = null;

            switch (icon)
            {
                // Hand, Error and Stop share one enum value, as do Exclamation and Warning, and
                // Asterisk and Information, so these four cases also cover the other names.
                case MessageBoxImage.Hand:
                    sysIcon = SystemIcons.Error;
                    System.Media.SystemSounds.Hand.Play();
                    break;
                case MessageBoxImage.Question:
                    sysIcon = SystemIcons.Question;
                    System.Media.SystemSounds.Question.Play();
                    break;
                case MessageBoxImage.Exclamation:
                    sysIcon = SystemIcons.Warning;
                    System.Media.SystemSounds.Exclamation.Play();
                    break;
                case MessageBoxImage.Asterisk:
                    sysIcon = SystemIcons.Information;
                    System.Media.SystemSounds.Asterisk.Play();
                    break;
                // Reached for MessageBoxImage.None (0). No sound plays, and the image area is
                // removed from the layout.
                default:
                    IconImage.Visibility = Visibility.Collapsed;
                    break;
            }

            if (sysIcon != null)
            {
                //needed due to ambiguity between 2 icon classes on differnet assemblies : System.Drawing / System.Window.Icon)
                try
                {
                    // Converts the Win32 icon handle into a WPF BitmapSource. Int32Rect.Empty
                    // takes the whole icon. If conversion throws, the dialog still shows without
                    // an icon.
                    IconImage.Source = Imaging.CreateBitmapSourceFromHIcon(
                    sysIcon.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                }
                catch
                {
                    IconImage.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void ConfigureButtons(MessageBoxButton button)
        {
            switch (button)
            {
                case MessageBoxButton.OK:
                    OkButton.Visibility = Visibility.Visible;
                    // Focus is set in a Loaded handler, once the window's elements exist, so Enter
                    // triggers the first button.
                    Loaded += (s, e) => OkButton.Focus();
                    break;
                case MessageBoxButton.OKCancel:
                    OkButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    Loaded += (s, e) => OkButton.Focus();
                    break;
                case MessageBoxButton.YesNo:
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    Loaded += (s, e) => YesButton.Focus();
                    break;
                case MessageBoxButton.YesNoCancel:
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    Loaded += (s, e) => YesButton.Focus();
                    break;
            }
        }

        /// <summary>
        /// Setting DialogResult closes a window opened with ShowDialog. Result keeps the exact
        /// button, because DialogResult is false for both Cancel and No.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            DialogResult = true;
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            DialogResult = false;
        }
        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            DialogResult = true;
        }
        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            DialogResult = false;
        }

        public static MessageBoxResult Show(string message, string title, MessageBoxButton button, MessageBoxImage icon)
        {
            var messageBox = new CustomMessageBox(message, title, button, icon);
            messageBox.ShowDialog();
            // Returns Result rather than ShowDialog's bool?, so callers can tell Yes, No and
            // Cancel apart.
            return messageBox.Result;
        }
    }
}
