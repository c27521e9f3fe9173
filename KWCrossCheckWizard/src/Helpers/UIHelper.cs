/*
 * Gathers static helpers for the WPF windows: MahApps.Metro message dialogs, visual-tree searches,
 * required-field validation and a button colour change. Each dialog method builds accented
 * settings and shows itself over the MetroWindow returned by GetActiveWindow, so an active
 * MetroWindow must exist when it is called. The error path chains the report dialog to a method
 * that builds a prefilled Google Form URL from AppManager state and opens it when the user presses
 * the report button. Validation walks the visual tree with FindVisualChildren and checks only text
 * boxes that carry the placeHolderRequired style.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace KWCrossCheckWizard.Helpers
{
    public class UIHelper
    {

        /// <summary>
        /// Hex colour strings in #RRGGBB form, which ChangeMetroCircleButtonColour can parse with
        /// BrushConverter; because they are static fields rather than constants, any code can
        /// reassign them.
        /// </summary>
        public static string COLOUR_INDIGO = "#494F81";
        public static string COLOUR_INDIGO_XLIGHT = "#9DB0CE";
        public static string COLOUR_SYRATEC_ICONS = "#0085CC";



        /// <summary>
        /// Shows a single Affirmative button over the active window and completes with the pressed
        /// button once the user closes the dialog, so callers can await it before continuing.
        /// </summary>
        public async static System.Threading.Tasks.Task<MessageDialogResult> ShowMessageDialog(string msgText, string title)
        {
            MetroDialogSettings dialogSettings = new MetroDialogSettings();
            dialogSettings.FirstAuxiliaryButtonText = "Ok";
            dialogSettings.ColorScheme = MetroDialogColorScheme.Accented;
            MessageDialogResult messageDialogResult = await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(UIHelper.GetActiveWindow(), title, msgText, MessageDialogStyle.Affirmative, dialogSettings);
            return messageDialogResult;
        }

        /// <summary>
        /// Offers Affirmative, Negative and one auxiliary button captioned for reporting; a result
        /// of FirstAuxiliary means the user chose to report, which is the case the error method
        /// below checks.
        /// </summary>
        public async static System.Threading.Tasks.Task<MessageDialogResult> ShowSyratecErrorMessageDialog(string msgText, string title)
        {
            MetroDialogSettings dialogSettings = new MetroDialogSettings();
            dialogSettings.FirstAuxiliaryButtonText = "Report error";
            dialogSettings.ColorScheme = MetroDialogColorScheme.Accented;
            MessageDialogResult messageDialogResult = await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(UIHelper.GetActiveWindow(), title, msgText, MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, dialogSettings);
            return messageDialogResult;
        }


        /// <summary>
        /// Two-button variant in which Affirmative stands for yes and Negative for no; the button
        /// captions stay at the settings' defaults.
        /// </summary>
        public async static System.Threading.Tasks.Task<MessageDialogResult> ShowMessageDialogYesNo(string msgText, string title)
        {
            MetroDialogSettings dialogSettings = new MetroDialogSettings();

            dialogSettings.ColorScheme = MetroDialogColorScheme.Accented;
            MessageDialogResult messageDialogResult = await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(UIHelper.GetActiveWindow(), title, msgText, MessageDialogStyle.AffirmativeAndNegative, dialogSettings);
            return messageDialogResult;
        }

        /// <summary>
        /// Three-button variant whose auxiliary button is captioned No, so callers must read
        /// FirstAuxiliary as no and treat Negative as the third choice.
        /// </summary>
        public async static System.Threading.Tasks.Task<MessageDialogResult> ShowMessageDialogYesNoCancel(string msgText, string title)
        {
            MetroDialogSettings dialogSettings = new MetroDialogSettings();
            dialogSettings.FirstAuxiliaryButtonText = "No";
            dialogSettings.ColorScheme = MetroDialogColorScheme.Accented;
            MessageDialogResult messageDialogResult = await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(UIHelper.GetActiveWindow(), title, msgText, MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, dialogSettings);
            return messageDialogResult;
        }

        /// <summary>
        /// Shows ex.Message in the report dialog and opens the prefilled form only when
        /// FirstAuxiliary comes back; windowName is passed through to say where the error arose. ex
        /// must not be null, because its Message is read before any check.
        /// </summary>
        internal async static System.Threading.Tasks.Task ShowSyratecError(Exception ex, string windowName = "")
        {
            MessageDialogResult messageDialogResult = await ShowSyratecErrorMessageDialog(ex.Message, "Error");
            if (messageDialogResult == MessageDialogResult.FirstAuxiliary)
            {
                OpenNewSyratecTicket(ex, windowName);
            }


        }

        /// <summary>
        /// Log error to Syratec Google Form for TELRINIA managed packages
        /// </summary>
        private static void OpenNewSyratecTicket(Exception ex,string windowName="")
        {
            // Each field is appended only when it has a value, and every value goes through
            // Uri.EscapeDataString so that spaces, ampersands and other reserved characters cannot
            // break the query.
            StringBuilder queryString = new StringBuilder();
            queryString.Append("https://docs.google.com/forms/d/e/FORM_ID_PLACEHOLDER/viewform?");

            if (!string.IsNullOrEmpty(AppManager.CurrentUserName))
            {
                queryString.Append("entry.367510936=" + Uri.EscapeDataString(AppManager.CurrentUserName));
            }
            if (!string.IsNullOrEmpty(AppManager.CurrentDivision))
            {
                queryString.Append("&entry.1705528074=" + Uri.EscapeDataString(AppManager.CurrentDivision));
            }
            if (!string.IsNullOrEmpty(AppManager.CurrentSubdivision))
            {
                queryString.Append("&entry.1120683578=" + Uri.EscapeDataString(AppManager.CurrentSubdivision));
            }

            // The installation identifier is appended in every case, and the category field is
            // always fixed to the literal Other.
            queryString.Append("&entry.789229225=" + Uri.EscapeDataString(AppManager.InstallationId.ToString()));
            if (!string.IsNullOrEmpty(AppManager.CurrentVersion))
            {
                queryString.Append("&entry.1984307904=" + Uri.EscapeDataString(AppManager.CurrentVersion));
            }
            queryString.Append("&entry.1449472454=" + Uri.EscapeDataString("Other"));

            if (!string.IsNullOrEmpty(windowName))
            {
                queryString.Append("&entry.879395720=" + Uri.EscapeDataString(windowName));
            }
            // The message and stack trace travel in the URL query, so a deep stack trace makes the
            // URL long.
            if (ex != null)
            {
                queryString.Append("&entry.1655494464=" + Uri.EscapeDataString(ex.Message));
                queryString.Append("&entry.982933262=" + Uri.EscapeDataString(ex.StackTrace));
            }

            // Process.Start hands the URL to the shell, which opens it in the default browser.
            System.Diagnostics.Process.Start(queryString.ToString());

        }

        /// <summary>
        /// Returns null when no MetroWindow is active, and SingleOrDefault throws if more than one
        /// matches; the dialog methods pass this result straight to ShowMessageAsync.
        /// </summary>
        public static MetroWindow GetActiveWindow()
        {
            return Application.Current.Windows.OfType<MetroWindow>().SingleOrDefault(x => x.IsActive);
        }
        /// <summary>
        ///     Shared validation methods.
        /// </summary>
        public static bool IsValid(Page page)
        {
            // FindResource looks in the page's resources and then upward, and throws if
            // placeHolderRequired cannot be found; the as cast yields null when the resource is
            // not a Style.
            Style requiredStyle = page.FindResource("placeHolderRequired") as Style;
            return IsValid(FindVisualChildren<TextBox>(page), requiredStyle);
        }

        /// <summary>
        /// Same check for a whole window, resolving the style from the window's resources.
        /// </summary>
        public static bool IsValid(Window window)
        {
            Style requiredStyle = window.FindResource("placeHolderRequired") as Style;
            return IsValid(FindVisualChildren<TextBox>(window), requiredStyle);
        }
        /// <summary>
        /// Returns false at the first required box whose text is empty or whitespace only, such as
        /// "   ", and true otherwise, including when no box carries the style. The match uses the
        /// Style instance itself, so a box whose style is based on placeHolderRequired is not
        /// treated as required.
        /// </summary>
        private static bool IsValid(IEnumerable<TextBox> tbList, Style requiredStyle)
        {
            foreach (TextBox tb in tbList)
            {
                if (tb.Style != null)
                {
                    if (tb.Style.Equals(requiredStyle))
                    {
                        if (string.IsNullOrWhiteSpace(tb.Text))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Lazily yields every descendant of type T in depth-first pre-order: a child comes before
        /// its own descendants, and the walk continues below each match. A null root yields
        /// nothing, and elements whose visual tree has not been built yet are not found.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T :
            DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first match, or null when none matches. With a
        /// childName, only a FrameworkElement of type T with that Name qualifies; with a null or
        /// empty childName, the first T found wins.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName)
           where T : DependencyObject
        {
            // Confirm parent and childName are valid. 
            if (parent == null) return null;

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                T childType = child as T;
                // Only children that are not T are searched below, so a T with the wrong name is
                // skipped together with its whole subtree.
                if (childType == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    var frameworkElement = child as FrameworkElement;
                    // If the child's name is set for search
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        // if the child's name is of the request name
                        foundChild = (T)child;
                        break;
                    }
                }
                else
                {
                    // child element found.
                    foundChild = (T)child;
                    break;
                }
            }

            return foundChild;
        }

        /// <summary>
        /// Works like GetActiveWindow but accepts any Window type, and returns null when no window
        /// is active.
        /// </summary>
        internal static Window GetCurrentWindow()
        {
            return Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
        }

        /// <summary>
        /// btn.Content must be a Rectangle, otherwise the cast throws; newColour can be any string
        /// BrushConverter accepts, for example COLOUR_INDIGO "#494F81", and a string it cannot
        /// parse throws.
        /// </summary>
        public static void ChangeMetroCircleButtonColour(Button btn, string newColour)
        {
            ((System.Windows.Shapes.Rectangle)btn.Content).Fill = (SolidColorBrush)(new BrushConverter().ConvertFrom(newColour));
        }
    }
}
