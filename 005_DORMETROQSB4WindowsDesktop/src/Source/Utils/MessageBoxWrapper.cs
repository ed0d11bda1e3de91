/*
 * Wraps each MessageBox.Show overload and sets the static IsOpen flag to true while the blocking
 * dialog is shown. Other code can read that flag to tell whether one of these dialogs is on
 * screen.
 */
using System.Windows;

namespace DORMETRO.QSB4WindowsDesktop.Source.Utils
{
    public class MessageBoxWrapper
    {
        public static bool IsOpen { get; set; }

        public static void Show(string messageBoxText)
        {
            // MessageBox.Show blocks until the user closes the dialog, so IsOpen is reset only
            // after it is dismissed.
            IsOpen = true;
            MessageBox.Show(messageBoxText);
            IsOpen = false;
        }

        public static void Show(string messageBoxText, string caption)
        {
            IsOpen = true;
            MessageBox.Show(messageBoxText, caption);
            IsOpen = false;
        }

        public static void Show(string messageBoxText, string caption, MessageBoxButton messageBoxButton)
        {
            IsOpen = true;
            MessageBox.Show(messageBoxText, caption, messageBoxButton);
            IsOpen = false;
        }

        public static void Show(string messageBoxText, string caption, MessageBoxButton messageBoxButton, MessageBoxImage messageBoxImage)
        {
            IsOpen = true;
            MessageBox.Show(messageBoxText, caption, messageBoxButton, messageBoxImage);
            IsOpen = false;
        }

        /// <summary>
        /// This is the only overload that gives back the user's choice. The dialog is owned by the
        /// given window.
        /// </summary>
        public static MessageBoxResult Show(Window window, string messageBoxText, string caption, MessageBoxButton messageBoxButton, MessageBoxImage messageBoxImage)
        {
            IsOpen = true;
            var result = MessageBox.Show(window, messageBoxText, caption, messageBoxButton, messageBoxImage);
            IsOpen = false;
            return result;
        }
    }
}
