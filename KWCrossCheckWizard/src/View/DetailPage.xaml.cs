/*
 * Shows a set of cross-check results in the embedded results table and lets the user go back or
 * export them as a PDF report. The constructor stores the audiometer, the cross-check object and
 * the results, then fills the table straight away. The same audiometer and cross-check are reused
 * if a new test page has to be created, and the results are reused for the report. Failures in
 * navigation or printing are logged and then shown to the user in an error dialog.
 */
using AudioTympCtrl;
using CrossCheckCS;
using eMoyoPluginManager;
using KWCrossCheckWizard.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace KWCrossCheckWizard.View
{
    /// <summary>
    /// Interaction logic for DetailPage.xaml
    /// </summary>
    public partial class DetailPage : Page
    {
        // Implementation
        private Audiometer audiometer;
        private KW_CrossCheck kwCrossCheck;
        private List<KW_CrossCheckResult> m_cross_check_results;

        public DetailPage(Audiometer atc, KW_CrossCheck kw, List<KW_CrossCheckResult> cross_check_results)
        {
            InitializeComponent();

            kwCrossCheck = kw;
            audiometer = atc;
            m_cross_check_results = cross_check_results;

            m_results_table.AddCrossCheckResults(cross_check_results);

            // The handler is registered with handledEventsToo set to true, but it acts only on
            // preview events that are still unhandled.
            this.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(HandlerMakeTheMouseEventBubbleUp), true);
        }
        private void HandlerMakeTheMouseEventBubbleUp(object sender, MouseWheelEventArgs e)
        {
            if (!e.Handled)
            {
                // The preview event is marked handled and a new MouseWheel event is raised from
                // this page, so the wheel reaches the page's parents instead of stopping at an
                // inner control.
                e.Handled = true;

                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                eventArg.RoutedEvent = UIElement.MouseWheelEvent;
                eventArg.Source = sender;

                this.RaiseEvent(eventArg);
            }
        }

        private void BackActions()
        {
            try
            {
                //go back a screen
                if (NavigationService.CanGoBack)
                {
                    // If the navigation journal has an earlier entry, go back to it; otherwise
                    // create a fresh test page with the same audiometer and cross-check.
                    NavigationService.GoBack();
                }
                else
                {
                    // Create new one
                    NavigationService.Navigate(new TestPage(audiometer, kwCrossCheck));
                }
            }
            catch (Exception ex)
            {
                //return error to emoyo pluginmanager for logging
                eMoyoPlugin.logError(ex, AppManager.JOB_NAME);
                // Invoke runs an async lambda, so it returns once the lambda first awaits, not
                // when the error dialog closes.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(async () => { await UIHelper.ShowSyratecError(ex, Name); }));
            }
        }

        private void m_but_print_report_Click(object sender, RoutedEventArgs e)
        {
            PrintReport();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            BackActions();
        }

        private void m_but_Next_Click(object sender, RoutedEventArgs e)
        {

        }

        private void PrintReport()
        {
            CrossCheckReport report = new CrossCheckReport(kwCrossCheck.GetSerialNumber().ToString(), kwCrossCheck.GetCalibrationDate().ToString(), 
                DateTime.Now.ToString(), m_cross_check_results);

            // The report page is measured and arranged at a fixed 1060 by 1500 size, so its layout
            // is computed without it ever being shown on screen.
            Size sizeDocument = new Size(1060, 1500);
            report.m_page.Measure(sizeDocument);
            report.m_page.Arrange(new Rect(new Point(0, 0), sizeDocument));

            string pdfPath = AppManager.PDF_FOLDER() + AppManager.X_checkReportName();
            // The XPS file is temporary and sits at the PDF path with ".xps" appended.
            string xpsPath = pdfPath + ".xps";

            try
            {
                if (!Directory.Exists(AppManager.PDF_FOLDER()))
                {
                    Directory.CreateDirectory(AppManager.PDF_FOLDER());
                }

                // Any stale XPS file left at that path is removed before a new one is written.
                if (File.Exists(xpsPath)) File.Delete(xpsPath);

                report.PrintXPS_Report(xpsPath);

                PdfSharp.Xps.XpsConverter.Convert(xpsPath, pdfPath, 0);

                // The PDF is opened with the shell, and then the XPS is deleted, so only the PDF
                // remains. Any exception skips the remaining steps, including this cleanup.
                System.Diagnostics.Process.Start("explorer.exe", pdfPath);
                report.Close();

                if (File.Exists(xpsPath)) File.Delete(xpsPath);
            }
            catch (Exception ex)
            {
                //return error to emoyo pluginmanager for logging
                eMoyoPlugin.logError(ex, AppManager.JOB_NAME);
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(async () => { await UIHelper.ShowSyratecError(ex, Name); }));
            }
        }
    }
}
