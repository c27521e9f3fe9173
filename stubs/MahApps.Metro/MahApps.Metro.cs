// STAND-IN for the MahApps.Metro UI library (not served here): a plain window, a plain progress
// bar and message dialogs shown as WPF message boxes. Only what the cross-check wizard uses.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    public class MetroProgressBar : ProgressBar
    {
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative = 0,
        AffirmativeAndNegative = 1,
        AffirmativeAndNegativeAndSingleAuxiliary = 2,
        AffirmativeAndNegativeAndDoubleAuxiliary = 3
    }

    public enum MessageDialogResult
    {
        Negative = 0,
        Affirmative = 1,
        FirstAuxiliary,
        SecondAuxiliary
    }

    public enum MetroDialogColorScheme
    {
        Theme = 0,
        Accented = 1,
        Inverted = 2
    }

    public class MetroDialogSettings
    {
        public string FirstAuxiliaryButtonText { get; set; }
        public MetroDialogColorScheme ColorScheme { get; set; }
    }

    public static class DialogManager
    {
        /// <summary>
        /// A message box: OK for Affirmative, OK/Cancel with a Negative, and Yes/No/Cancel with
        /// an auxiliary button, where Cancel stands for the first auxiliary button.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            if (style == MessageDialogStyle.Affirmative)
            {
                MessageBox.Show(window, message, title, MessageBoxButton.OK);
                return Task.FromResult(MessageDialogResult.Affirmative);
            }
            if (style == MessageDialogStyle.AffirmativeAndNegative)
            {
                var answer = MessageBox.Show(window, message, title, MessageBoxButton.OKCancel);
                return Task.FromResult(answer == MessageBoxResult.OK ? MessageDialogResult.Affirmative : MessageDialogResult.Negative);
            }
            var choice = MessageBox.Show(window, message + "\n\nCancel: " + settings?.FirstAuxiliaryButtonText, title, MessageBoxButton.YesNoCancel);
            return Task.FromResult(choice == MessageBoxResult.Yes ? MessageDialogResult.Affirmative
                                 : choice == MessageBoxResult.No ? MessageDialogResult.Negative
                                 : MessageDialogResult.FirstAuxiliary);
        }
    }
}
