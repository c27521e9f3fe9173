/*
 * Drives a two-sided cross-check. Page load starts the left play side, and a BackgroundWorker
 * calls RunAllFrequencies while a 500 ms DispatcherTimer polls progress. Each finished run is
 * graded, styled and chained into the next step. Per-side pass, tested and crossover-tested flags,
 * the current play side and one shared result list are read and reset by the grading, retest and
 * completion methods. Once both sides are tested, a failed side brings up a single prompt to cross
 * the tubes and an automatic crossover run, and a PDF report is written. Unloading writes the
 * results to a timestamped history file.
 */
using CrossCheckCS;
using eMoyoPluginManager;
using KWCrossCheckWizard.ViewModel;
using MahApps.Metro.Controls;
using PdfSharp.Xps;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Printing.IndexedProperties;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace KWCrossCheckWizard.View
{

    public partial class TestPage : Page,IDisposable
    {
        /// <summary>
        /// Bound as the DataContext; receives per-side progress and status and the shared retest
        /// text.
        /// </summary>
        TestPageViewModel viewModel;
        BackgroundWorker crossCheckWorker;
        DispatcherTimer _timerProgress;
        /// <summary>
        /// Stays true until the first left run finishes; StartNextTest uses it to chain the right
        /// run only after that first left run.
        /// </summary>
        Boolean m_initialTest = true;
        /// <summary>
        /// Latest grade of each side, written only by UpdateTestStatus; retestActions sets it false
        /// before every run, so an earlier pass never counts for a new run.
        /// </summary>
        Boolean m_leftPass = false;
        Boolean m_rightPass = false;
        /// <summary>
        /// Set when a run of that side finishes (see MarkTestAsComplete); both must be true before
        /// completion actions, the report or the crossover prompt happen.
        /// </summary>
        Boolean m_left_tested = false;
        Boolean m_right_tested = false;
        /// <summary>
        /// Set once a crossover run of that side has been started or finished; together with a
        /// false pass flag it turns an "Indeterminate" grade into "Fail".
        /// </summary>
        Boolean m_left_crossover_tested = false;
        Boolean m_right_crossover_tested = false;
        /// <summary>
        /// Keeps the crossover instructions box to one showing per page instance; later failing
        /// runs start their crossover run without asking again.
        /// </summary>
        Boolean m_crossover_message_box_shown = false;
        /// <summary>
        /// Results of every run, matched by PlaySide; each new run first removes its play side's
        /// entries, so a crossover run replaces the normal results of the same play side.
        /// </summary>
        List<KW_CrossCheckResult> m_results = new List<KW_CrossCheckResult>();
        /// <summary>
        /// Static, so every TestPage instance shares it; the tick, grading and styling methods use
        /// it to pick which side's bar and text to update.
        /// </summary>
        private static char m_current_playside;
        private AudioTympCtrl.Audiometer audiometer;
        private KW_CrossCheck kwCrossCheck;
        private Button m_but_detail;
        private Button m_but_book_calibration;
        private Button m_but_finish;
        private string m_kw_calibration_date;
        private string m_kw_sn;

        public TestPage(AudioTympCtrl.Audiometer atc, KW_CrossCheck kw) 
        {
            InitializeComponent();
            viewModel = new TestPageViewModel();
            DataContext = viewModel;
            audiometer = atc;
            kwCrossCheck = kw;
            m_initialTest = true;

            AppManager.WindowName = "Test Page";
            // Read once here as strings and passed into each CrossCheckReport header.
            m_kw_calibration_date = kwCrossCheck.GetCalibrationDate().ToString();
            m_kw_sn = kwCrossCheck.GetSerialNumber().ToString();

            // The crossover retest columns start at zero width and are widened to 100 px only by
            // UpdateRetestButtons after the crossover prompt.
            GridLength defaultWidth = new GridLength(0, GridUnitType.Pixel);
            ColumnRetestLeftCrossover.Width = defaultWidth;
            ColumnRetestRightCrossover.Width = defaultWidth;
        }

        /// <summary>
        /// Lays out the report page, prints it to an XPS file, converts that to PDF and deletes the
        /// XPS. The report holds the serial number, calibration date, current time and all results.
        /// Errors are logged and shown, not thrown, so a failed report does not stop the completion
        /// flow that called it.
        /// </summary>
        private void PrintReportDefaultLocation()
        {
            try
            {
                CrossCheckReport report = new CrossCheckReport(m_kw_sn, m_kw_calibration_date, DateTime.Now.ToString(), m_results);

                // The report page is not hosted in a window, so Measure and Arrange at a fixed
                // 1060 x 1500 size give it a layout before it is rendered to XPS.
                Size sizeDocument = new Size(1060, 1500);
                report.m_page.Measure(sizeDocument);
                report.m_page.Arrange(new Rect(new System.Windows.Point(0, 0), sizeDocument));

                var pdfDocument = AppManager.PDF_FOLDER() + AppManager.X_checkReportName();
                // The intermediate XPS path is the PDF path with ".xps" appended, so both live in
                // the same folder.
                var xpsDocument = pdfDocument + ".xps";

                if (!Directory.Exists(AppManager.PDF_FOLDER()))
                {
                    Directory.CreateDirectory(AppManager.PDF_FOLDER());
                }

                // A leftover XPS from an earlier report is removed so printing writes a fresh
                // file.
                if (File.Exists(xpsDocument)) File.Delete(xpsDocument);

                report.PrintXPS_Report(xpsDocument);

                // Conversion reads the XPS just written, so it must follow PrintXPS_Report.
                XpsConverter.Convert(xpsDocument, pdfDocument, 0);
                report.Close();

                //Delete the XPS file
                if (File.Exists(xpsDocument))
                    File.Delete(xpsDocument);

            }
            catch (Exception eX)
            {
                eMoyoPlugin.logError(eX, AppManager.JOB_NAME);
                Application.Current.Dispatcher.Invoke(new Action(async () =>
                {
                // Show error message (running on UI thread)
                await Helpers.UIHelper.ShowSyratecError(eX, this.Name);
                }));
            }
        }

        public void Dispose()
        {
            MessageBox.Show("In TestPage::Dispose");
        }

        /// <summary>
        /// Starts the first left-side normal run only while m_initialTest is still true, so a later
        /// Loaded event on the same instance, after the first left run, does not restart the
        /// sequence.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (m_initialTest)
                {
                    StartTest(KW_CrossCheck.PlayL_RecordL);
                }
            }
            catch (Exception eX)
            {
                eMoyoPlugin.logError(eX, AppManager.JOB_NAME);
                Application.Current.Dispatcher.Invoke(new Action(async () =>
                {
                // Show error message (running on UI thread)
                await Helpers.UIHelper.ShowSyratecError(eX, this.Name);
                }));
            }
        }

        /// <summary>
        /// Starts one run: disables Next and Back, drops the previous results for that play side,
        /// resets its bar to 0, then creates a fresh worker and a fresh progress timer. Retest
        /// callers set m_current_playside themselves earlier, because retestActions styles that
        /// side before this method sets it again.
        /// </summary>
        private void StartTest(KW_Side side)
        {
            BtnNext.IsEnabled = false;
            BtnBack.IsEnabled = false;
            try
            {
                m_current_playside = side.play;

                m_results.RemoveAll(item => item.PlaySide == side.play);
                viewModel.UpdateProgress(side.play, 0);
                viewModel.UpdateStatus(side.play, "Starting Test...");
                crossCheckWorker = new BackgroundWorker();
                crossCheckWorker.DoWork += StartCrossCheck;
                // The side travels as the worker argument and is cast back in StartCrossCheck.
                crossCheckWorker.RunWorkerAsync(side);

                _timerProgress = new DispatcherTimer();
                // No worker completion event is wired; this timer's poll of m_progress is what
                // notices a finished run, so a new one is started with every run.
                _timerProgress.Interval = TimeSpan.FromMilliseconds(500);
                _timerProgress.Tick += ProgressTimerTick;
                _timerProgress.Start();
            }
            catch (Exception eX)
            {
                eMoyoPlugin.logError(eX, AppManager.JOB_NAME);
                Application.Current.Dispatcher.Invoke(new Action(async () =>
                {
                // Show error message (running on UI thread)
                await Helpers.UIHelper.ShowSyratecError(eX, this.Name);
                }));
            }
        }

        /// <summary>
        /// Worker body, off the UI thread. If the first attempt throws with a message containing
        /// "pga not found" in any letter case, it waits one second and tries once more. A second
        /// failure, or any other error, reaches the outer handlers. Both handlers log the error and
        /// pass its message to TestInterruptedWithError, and the general handler also shows an
        /// error dialog.
        /// </summary>
        private void StartCrossCheck(object sender, DoWorkEventArgs e)
        {
            try
            {
                KW_Side kw_side = (KW_Side)e.Argument;
                char currentTestSide = kw_side.play;

                List<KW_CrossCheckResult> results = new List<KW_CrossCheckResult>();
                try
                {
                    results = kwCrossCheck.RunAllFrequencies(audiometer, kw_side, null);
                }
                catch (Exception ex)
                {
                    // ToLower makes the text match independent of letter case.
                    if (ex.Message.ToLower().Contains("pga not found"))
                    {
                        viewModel.UpdateStatus(currentTestSide, "Please wait for Test to start...");
                        System.Threading.Thread.Sleep(1000);
                        results = kwCrossCheck.RunAllFrequencies(audiometer, kw_side, null);
                    }else
                    {
                        // Any other error goes on to the outer handlers below.
                        throw ex;
                    }
                }
                // Results are appended from the worker thread; the UI thread reads m_results only
                // once the worker is no longer busy (ProgressTimerTick).
                m_results.AddRange(results);
            }
            catch (KW_CrossCheckException ex)
            {
                eMoyoPlugin.logError(ex, AppManager.JOB_NAME);
                TestInterruptedWithError(ex.Message);
            }
            catch (Exception ex)
            {
                eMoyoPlugin.logError(ex, AppManager.JOB_NAME);
                Application.Current.Dispatcher.Invoke(new Action(async () =>
                {
                // Show error message (running on UI thread)
                await Helpers.UIHelper.ShowSyratecError(ex, this.Name);
                }));
                TestInterruptedWithError(ex.Message);
            }
        }
        
        /// <summary>
        /// Stops the progress timer and disposes the worker; called at the end of every graded or
        /// interrupted run, before any next run creates new ones.
        /// </summary>
        private void Cleanup()
        {
            UnloadDispatcherTimer(_timerProgress);
            DisposeBackgroundWorker(crossCheckWorker);
        }

        /// <summary>
        /// Runs on the UI thread every 500 ms. It copies m_progress into the current side's bar
        /// and, once m_current_frequency_hz is positive, shows text such as "Testing 1000 Hz ...".
        /// Exceptions are only logged, so one bad tick does not stop the polling.
        /// </summary>
        private void ProgressTimerTick(object sender, EventArgs e)
        {
            try
            {
                viewModel.UpdateProgress(m_current_playside, kwCrossCheck.m_progress);
                if (kwCrossCheck.m_current_frequency_hz > 0)
                {
                    viewModel.UpdateStatus(m_current_playside, "Testing " + kwCrossCheck.m_current_frequency_hz + " Hz ...");
                }

                // The tick is the only place a finished run is noticed; the worker itself never
                // reports completion, so the timer must keep running until progress reaches 100
                // and the worker has appended its results.
                if (kwCrossCheck.m_progress >= 100 && !WorkerIsBusy())
                {
                    TestCompleted();
                }
            }
            catch (Exception ex)
            {
                eMoyoPlugin.logError(ex, AppManager.JOB_NAME);
            }
        }

        /// <summary>
        /// A side passes only if none of its results has Result "fail" in any case and its result
        /// count equals GetNumFrequencies. With 8 frequencies, 8 results none failing gives true; 7
        /// or 9 results give false even with no failures; any "FAIL" returns false at once.
        /// </summary>
        private bool AllTestsOnSidePassed(char test_side)
        {
            int num_tests_on_side = 0;
            foreach (KW_CrossCheckResult result in m_results)
            {
                if (result.PlaySide == test_side && result.Result.ToLower().Equals("fail"))
                {
                    return false;
                }
                else if (result.PlaySide == test_side)
                {
                    num_tests_on_side++;
                }
            }
            // Catches a partial or duplicated set of results for the side.
            if (num_tests_on_side != kwCrossCheck.GetNumFrequencies())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only when the side has had a crossover run and its pass flag is false.
        /// retestActions clears the flag before each run and UpdateTestResult calls this before
        /// writing the new grade, so it reflects the run just finished.
        /// </summary>
        private bool FailedCrossoverTest(char test_side)
        {
            if (test_side == KW_CrossCheck.SIDE_LEFT && m_left_crossover_tested && !m_leftPass)
            {
                return true;
            } else if (test_side == KW_CrossCheck.SIDE_RIGHT && m_right_crossover_tested && !m_rightPass)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Order matters. Marking first lets grading see the crossover flag and StartNextTest see
        /// the tested flags. Grading calls Cleanup, which must run before StartNextTest creates the
        /// next worker and timer, or the new timer would be stopped.
        /// </summary>
        private void TestCompleted()
        {
            MarkTestAsComplete();
            UpdateTestResult();
            StartNextTest();
        }

        /// <summary>
        /// A finished run of a side that is already tested and not passing counts as its crossover
        /// run; otherwise the side is marked tested. retestActions clears the tested flag before
        /// each retest, so retests land in the tested branch.
        /// </summary>
        private void MarkTestAsComplete()
        {
            if (m_current_playside == KW_CrossCheck.SIDE_LEFT)
            {
                if (m_left_tested && !m_leftPass)
                {
                    m_left_crossover_tested = true;
                } else
                {
                    m_left_tested = true;
                }
            } 
            if (m_current_playside == KW_CrossCheck.SIDE_RIGHT)
            {
                if (m_right_tested && !m_rightPass)
                {
                    m_right_crossover_tested = true;
                } else
                {
                    m_right_tested = true;
                }
            }
        }

        /// <summary>
        /// Three grades. "Pass" means all frequencies passed. "Indeterminate" means it failed but
        /// the side has no crossover run yet, and keeps the neutral style. "Fail" means a crossover
        /// run also failed and gets red text. So the first failing left run is Indeterminate, and a
        /// failing left crossover run is Fail.
        /// </summary>
        private void UpdateTestResult()
        {
            String result_text = "Indeterminate";

            if (AllTestsOnSidePassed(m_current_playside))
            {
                result_text = "Pass";
                UpdateTestStatus(m_current_playside, true);
            }
            else if (!FailedCrossoverTest(m_current_playside))
            {
                result_text = "Indeterminate";
                UpdateTestStatus(m_current_playside, false);
            } else
            {
                result_text = "Fail";
                UpdateTestStatus(m_current_playside, false, false);
            }
            
            viewModel.UpdateStatus(m_current_playside, "Test Result: " + result_text);
            Cleanup();
        }

        /// <summary>
        /// After the first left run this starts the right normal run; after any other run it
        /// enables Next and Back and calls TestCompletedActions. If both sides are then tested and
        /// either failed, it starts a crossover run. That goes to the left side if it failed and
        /// has had none, else the right. For example, left pass and right fail give the prompt and
        /// then PlayR_RecordL.
        /// </summary>
        private void StartNextTest()
        {
            if (m_current_playside == KW_CrossCheck.SIDE_LEFT && m_initialTest)
            {
                m_initialTest = false;
                StartTest(KW_CrossCheck.PlayR_RecordR);
            } else
            {
                // Invoke keeps the button changes on the UI thread.
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    BtnNext.IsEnabled = true;
                    BtnBack.IsEnabled = true;
                }));
                TestCompletedActions();
            }
            if (m_left_tested && m_right_tested)
            {
                if (!m_leftPass || !m_rightPass)
                {
                    MessageBoxResult result = MessageBoxResult.None;
                    if (!m_crossover_message_box_shown)
                    {
                        string messageBoxText = "Please cross the sound tubes over and then click OK.\n\nTo cross the tubes over, do the following: \n\n• plug the left sound tube into the right X-check port\n• plug the right sound tube into the left X-check port";
                        string caption = "Crossover Check";
                        // The box is modal, so the crossover run below starts only after the user
                        // closes it.
                        result = MessageBox.Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        m_crossover_message_box_shown = true;
                        UpdateRetestButtons();
                    }
                    // Once the box has been shown this holds, so later calls go straight to any
                    // crossover run still due.
                    if(result == MessageBoxResult.OK || m_crossover_message_box_shown)
                    {
                        if (!m_leftPass && !m_left_crossover_tested)
                        {
                            // Set before the run starts. retestActions then clears m_left_tested,
                            // so when this run finishes MarkTestAsComplete sets m_left_tested back
                            // to true.
                            m_left_crossover_tested = true;
                            m_current_playside = KW_CrossCheck.SIDE_LEFT;
                            retestActions(KW_CrossCheck.PlayL_RecordR);
                        }
                        else if(!m_rightPass && !m_right_crossover_tested)
                        {
                            m_right_crossover_tested = true;
                            m_current_playside = KW_CrossCheck.SIDE_RIGHT;
                            retestActions(KW_CrossCheck.PlayR_RecordL);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Relabels the normal retest buttons, reveals the two crossover retest columns at 100 px
        /// and sets every retest button's RenderSize to 90 x 40.
        /// </summary>
        private void UpdateRetestButtons()
        {
            TextBlock leftContent = (TextBlock)(RetestLeft.Content);
            leftContent.FontSize = 12;
            leftContent.Text = "Retest\n(normal)";
            TextBlock rightContent = (TextBlock)(RetestRight.Content);
            rightContent.FontSize = 12;
            rightContent.Text = "Retest\n(normal)";

            TextBlock leftCrossoverContent = (TextBlock)(RetestLeftCrossover.Content);
            leftCrossoverContent.FontSize = 12;
            leftCrossoverContent.Text = "Retest\n(crossover)";
            TextBlock rightCrossoverContent = (TextBlock)(RetestRightCrossover.Content);
            rightCrossoverContent.FontSize = 12;
            rightCrossoverContent.Text = "Retest\n(crossover)";

            GridLength crossoverColumnWidth = new GridLength(100, GridUnitType.Pixel);
            ColumnRetestLeftCrossover.Width = crossoverColumnWidth;
            ColumnRetestRightCrossover.Width = crossoverColumnWidth;

            Size buttonSizeCrossOver = new Size(90, 40);

            RetestLeft.RenderSize = buttonSizeCrossOver;
            RetestRight.RenderSize = buttonSizeCrossOver;
            RetestLeftCrossover.RenderSize = buttonSizeCrossOver;
            RetestRightCrossover.RenderSize = buttonSizeCrossOver;
        }

        /// <summary>
        /// Turns raw error text into a user message. It checks, in order, for the audio capturer
        /// start failure, "Not enough samples" and a frozen recording, and falls back to the
        /// general advice; the first match wins. It then marks the current side failed with the red
        /// style, calls Cleanup, re-enables Next and Back, and shows the message.
        /// </summary>
        private void TestInterruptedWithError(string error_msg)
        {
            var user_friendly_error_message = "";
            var general_friendly_error_message = "Please check the connections, close this application and then try again";
            if (error_msg.Contains("<Audio Error> Unable to initialize the audio capturer"))
            {
                user_friendly_error_message = "Unable to record Audio from the CyvoVia. This could be caused by other applications using the CyvoVia's audio inputs (Microphone or Line). Please close these applications or set them to use a different microphone and then click \"Retest\". Examples of applications that might be using the audio inputs are Skype, Google Hangouts, and the Windows Sound dialog.";
            } else if (error_msg.Contains("Not enough samples"))
            {
                user_friendly_error_message = "The connection to the CyvoVia was lost while the X-check was running. This could be caused by a loose USB plug. " + general_friendly_error_message;
            }
            else if (error_msg.Contains("<Audio Error> The audio recording has frozen"))
            {
                user_friendly_error_message = "The audio recording has stopped. This could be caused by a loose USB plug. " + general_friendly_error_message;
            }
            else
            {
                user_friendly_error_message = general_friendly_error_message;
            }
            var result_text = "Oops... A problem has been detected";
            viewModel.UpdateStatus(m_current_playside, "Test Result: " + result_text);
            UpdateTestStatus(m_current_playside, false, false);

            Cleanup();
            Application.Current.Dispatcher.Invoke(new Action(() => {
                BtnNext.IsEnabled = true;
                BtnBack.IsEnabled = true;

                // Binding the text width to the left progress bar's ActualWidth makes the long
                // message wrap at that width; TestCompletedActions later sets Width to NaN.
                Binding bind = new Binding();
                bind.ElementName = progressBarLeft.Name;
                bind.Path = new System.Windows.PropertyPath("ActualWidth");
                m_text_results.SetBinding(WidthProperty, bind);
                m_text_results.FontSize = 20;
                viewModel.RetestText = user_friendly_error_message;
                m_text_results.TextAlignment = TextAlignment.Left;
            }));


        }

        /// <summary>
        /// Records the pass flag for a side and styles its bar and status text; any side other than
        /// SIDE_LEFT is treated as right. The light grey text is used when the run passed or
        /// usePassTextStyle is true, as for Indeterminate grades and retest starts. Only testPassed
        /// false with usePassTextStyle false gives a grey bar and red semibold text.
        /// </summary>
        private void UpdateTestStatus(char currentTestSide, bool testPassed, bool usePassTextStyle=true)
        {
            if (currentTestSide == KW_CrossCheck.SIDE_LEFT)
            {
                m_leftPass = testPassed;
                if (testPassed || usePassTextStyle)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        progressBarLeft.Foreground = System.Windows.Media.Brushes.Blue;
                        // FindResource looks up the named brush from the page's resources.
                        testStatusLeft.Foreground = FindResource("eMoyoColourCrossCheckGrey") as System.Windows.Media.Brush;
                        testStatusLeft.FontWeight = FontWeights.Light;
                    }));
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        progressBarLeft.Foreground = System.Windows.Media.Brushes.Gray;
                        testStatusLeft.Foreground = System.Windows.Media.Brushes.Red;
                        testStatusLeft.FontWeight = FontWeights.SemiBold;
                    }));
                }
            }
            else
            {
                m_rightPass = testPassed;
                if (testPassed || usePassTextStyle)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        progressBarRight.Foreground = System.Windows.Media.Brushes.Red;
                        testStatusRight.Foreground = FindResource("eMoyoColourCrossCheckGrey") as System.Windows.Media.Brush;
                        testStatusRight.FontWeight = FontWeights.Light;
                    }));
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        progressBarRight.Foreground = System.Windows.Media.Brushes.Gray;
                        testStatusRight.Foreground = System.Windows.Media.Brushes.Red;
                        testStatusRight.FontWeight = FontWeights.SemiBold;
                    }));
                }
            }
        }

        /// <summary>
        /// Acts only when both sides are tested. Both passed gives the congratulation text plus
        /// Detail view and Finish buttons. A failed side that has had its crossover run gives the
        /// checklist and the same buttons. Otherwise it shows "Crossover check required...",
        /// normally replaced when StartNextTest starts the crossover run. The PDF report is written
        /// in all three cases, so it is rewritten after each later run.
        /// </summary>
        private void TestCompletedActions(){

            //Remove this restriction so that a user can resize the window when printing is initiated
            m_text_results.Width = double.NaN;

            if(m_left_tested && m_right_tested)
            {
                if (m_leftPass && m_rightPass)
                {
                    viewModel.RetestText = "Congratulations, X-check has" + Environment.NewLine + "verified your calibration";
                    m_text_results.FontSize = 32;
                    m_text_results.TextAlignment = TextAlignment.Center;
                    AddDetailViewButton();
                    AddFinishButton();
                }
                else
                {
                    if ((!m_leftPass && m_left_crossover_tested) || (!m_rightPass && m_right_crossover_tested))
                    { 
                        m_text_results.FontSize = 20;
                        viewModel.RetestText = "At least one test has failed. Please go through the checklist and click 'Retest':" + Environment.NewLine +
                            "     1. Ensure that the sound tubes are fully inserted into the X-check ports." + Environment.NewLine +
                            "     2. Ensure that the metal couplers are free from blockage." + Environment.NewLine +
                            "     3. Ensure that the sound tubes are free from damage. Check for cracks, holes or blockages." + Environment.NewLine +
                            "     4. Ensure that the CyvoVia is not moved or bumped while X-check is running.";
                        m_text_results.TextAlignment = TextAlignment.Left;
                        AddDetailViewButton();
                        AddFinishButton();
                    }
                    else
                    {
                        viewModel.RetestText = "Crossover check required...";
                    }
                }

                PrintReportDefaultLocation();
            }
        }

        /// <summary>
        /// Disposes the given worker when there is one.
        /// </summary>
        private void DisposeBackgroundWorker(BackgroundWorker worker)
        {
            if (worker != null)
            {
                worker.Dispose();
                worker = null;
            }
        }

        /// <summary>
        /// Stops the timer so no further ticks call TestCompleted for a run already graded.
        /// </summary>
        private void UnloadDispatcherTimer(DispatcherTimer timer)
        {
            if(timer != null)
            {
                timer.Stop();
                timer.IsEnabled = false;
                timer = null;
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            BackActions();
        }

        /// <summary>
        /// Touch and click share BackActions.
        /// </summary>
        private void BtnBack_TouchDown(object sender, TouchEventArgs e)
        {
            BackActions();
        }

        /// <summary>
        /// Goes back in the navigation journal; with no earlier entry it navigates to a new
        /// StartPage built with the same audiometer and cross-check objects.
        /// </summary>
        private void BackActions()
        {
            try
            {
                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
                else
                {
                    NavigationService.Navigate(new StartPage(audiometer, kwCrossCheck));
                }
            }
            catch (Exception eX)
            {
                eMoyoPlugin.logError(eX, AppManager.JOB_NAME);
                Application.Current.Dispatcher.Invoke(new Action(async () =>
                {
                // Show error message (running on UI thread)
                await Helpers.UIHelper.ShowSyratecError(eX, this.Name);
                }));
            }
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            NextActions();
        }

        private void BtnNext_TouchDown(object sender, TouchEventArgs e)
        {
            NextActions();
        }

        /// <summary>
        /// Opens DetailPage with the audiometer, the cross-check object and the result list; used
        /// by Next and by the Detail view button.
        /// </summary>
        private void NextActions()
        {
            try
            {
                NavigationService.Navigate(new DetailPage(audiometer, kwCrossCheck, m_results));
            }
            catch (Exception eX)
            {
                eMoyoPlugin.logError(eX, AppManager.JOB_NAME);
                Application.Current.Dispatcher.Invoke(new Action(async () =>
                {
                // Show error message (running on UI thread)
                await Helpers.UIHelper.ShowSyratecError(eX, this.Name);
                }));
            }
        }

        /// <summary>
        /// Ignored while a run is in progress. The side is set first because retestActions styles
        /// m_current_playside before StartTest runs.
        /// </summary>
        private void RetestLeft_Click(object sender, RoutedEventArgs e)
        {
            if (WorkerIsBusy()) return;
            m_current_playside = KW_CrossCheck.SIDE_LEFT;
            retestActions(KW_CrossCheck.PlayL_RecordL);
        }

        /// <summary>
        /// False before any run has started, since the worker field is still null then.
        /// </summary>
        private bool WorkerIsBusy()
        {
            return crossCheckWorker != null && crossCheckWorker.IsBusy;
        }

        /// <summary>
        /// Same as the click handler, for touch input.
        /// </summary>
        private void RetestLeft_TouchDown(object sender, TouchEventArgs e)
        {
            if (WorkerIsBusy()) return;
            m_current_playside = KW_CrossCheck.SIDE_LEFT;
            retestActions(KW_CrossCheck.PlayL_RecordL);
        }

        /// <summary>
        /// Prepares a side for another run. It removes that play side's results and clears its
        /// tested flag. It takes the completion buttons off on the UI thread. It shows
        /// "Retesting..." when play and record sides match, or "Retesting using crossover..." when
        /// they differ. Finally it resets the side's pass flag and style and starts the run.
        /// </summary>
        private void retestActions(KW_Side side)
        {
            m_results.RemoveAll(item => item.PlaySide == side.play);
            if (side.play == KW_CrossCheck.SIDE_LEFT)
            {
                m_left_tested = false;
            }
            if (side.play == KW_CrossCheck.SIDE_RIGHT)
            {
                m_right_tested = false;
            }
            this.Dispatcher.Invoke(() => { RemoveTestCompletedButtons(); });
            if (side.play == side.record)
            {
                viewModel.RetestText = "Retesting...";
            }
            else
            {
                viewModel.RetestText = "Retesting using crossover...";
            }
            m_text_results.FontSize = 20;
            m_text_results.TextAlignment = TextAlignment.Center;
            UpdateTestStatus(m_current_playside, false);
            StartTest(side);
        }

        /// <summary>
        /// Same as RetestRight_Click, for touch input.
        /// </summary>
        private void RetestRight_TouchDown(object sender, TouchEventArgs e)
        {
            if (WorkerIsBusy()) return;
            m_current_playside = KW_CrossCheck.SIDE_RIGHT;
            retestActions(KW_CrossCheck.PlayR_RecordR);
        }

        private void RetestRight_Click(object sender, RoutedEventArgs e)
        {
            if (WorkerIsBusy()) return;
            m_current_playside = KW_CrossCheck.SIDE_RIGHT;
            retestActions(KW_CrossCheck.PlayR_RecordR);
        }

        private void BtnDetailClick(object sender, RoutedEventArgs e)
        {
            NextActions();
        }

        /// <summary>
        /// Finish ends the whole application, not just this page.
        /// </summary>
        private void BtnFinishClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Placed in row 0, column 1 of the button grid, beside Detail view in column 0; created
        /// again on each completion.
        /// </summary>
        private void AddFinishButton()
        {
            m_but_finish = new Button();

            m_but_finish.Content = "Finish";
            m_but_finish.Name = "m_but_finish";
            m_but_finish.Click += new RoutedEventHandler(BtnFinishClick);
            m_but_finish.Style = FindResource("CrossCheckButtonBlue") as Style;
            m_but_finish.HorizontalAlignment = HorizontalAlignment.Left;
            m_but_finish.VerticalAlignment = VerticalAlignment.Top;
            m_but_finish.Margin = new Thickness(10);
            Grid.SetRow(m_but_finish, 0);
            Grid.SetColumn(m_but_finish, 1);
            m_grid_buttons.Children.Add(m_but_finish);
        }

        /// <summary>
        /// Placed in row 0, column 0 of the button grid and opens DetailPage through
        /// BtnDetailClick.
        /// </summary>
        private void AddDetailViewButton()
        {
            m_but_detail = new Button();

            m_but_detail.Content = "Detail view";
            m_but_detail.Name = "m_but_detail";
            m_but_detail.Click += new RoutedEventHandler(BtnDetailClick);
            m_but_detail.Style = FindResource("CrossCheckButtonGrey") as Style;
            m_but_detail.HorizontalAlignment = HorizontalAlignment.Right;
            m_but_detail.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(m_but_detail, 0);
            Grid.SetColumn(m_but_detail, 0);
            m_grid_buttons.Children.Add(m_but_detail);
        }

        private void AddBookCalibrationButton()
        {
            m_but_book_calibration = new Button();

            m_but_book_calibration.Content = "Book a calibration";
            m_but_book_calibration.Name = "m_but_book_calibration";
            m_but_book_calibration.Click += new RoutedEventHandler(BtnDetailClick);
            m_but_book_calibration.Style = FindResource("CrossCheckButtonStyle") as Style;
            m_but_book_calibration.HorizontalAlignment = HorizontalAlignment.Left;
            m_but_book_calibration.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(m_but_book_calibration, 0);
            Grid.SetColumn(m_but_book_calibration, 0);
            m_grid_buttons.Children.Add(m_but_book_calibration);
        }

        /// <summary>
        /// Removes whichever completion buttons have been created; the null checks cover pages
        /// where none were added yet.
        /// </summary>
        private void RemoveTestCompletedButtons()
        {
            if(m_but_book_calibration!=null)
                m_grid_buttons.Children.Remove(m_but_book_calibration);
            if(m_but_detail!=null)
                m_grid_buttons.Children.Remove(m_but_detail);
            if(m_but_finish!=null)
                m_grid_buttons.Children.Remove(m_but_finish);
        }

        /// <summary>
        /// On unload, if there are any results, writes one GetResultString line per result. The
        /// file is "X-check History File &lt;date time&gt;.txt" in an X-checkHistory subfolder of
        /// the PDF folder. The path ends in a separator, so the FileInfo's Directory is that
        /// subfolder and Create makes it. Hyphens are used in the time because colons are not
        /// allowed in Windows file names.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (m_results.Count > 0)
            {
                string dir = AppManager.PDF_FOLDER() + "\\X-checkHistory\\";
                FileInfo f = new FileInfo(dir);
                f.Directory.Create();

                DateTime now = DateTime.Now;
                string dt_string = now.ToString("yyyy-MM-dd HH-mm-ss");

                FileStream fs = new FileStream(dir + "X-check History File " + dt_string + ".txt", FileMode.Create);
                StreamWriter m_streamWriter = new StreamWriter(fs);
                foreach (KW_CrossCheckResult result in m_results)
                {
                    m_streamWriter.WriteLine(result.GetResultString());
                }
                m_streamWriter.Flush();
                fs.Close();
            }
        }

        /// <summary>
        /// Left crossover retest: plays the left side and records on the right.
        /// </summary>
        private void RetestLeftCrossover_Click(object sender, RoutedEventArgs e)
        {
            if (WorkerIsBusy()) return;
            m_current_playside = KW_CrossCheck.SIDE_LEFT;
            retestActions(KW_CrossCheck.PlayL_RecordR);
        }

        /// <summary>
        /// Forwards to the click handler so touch and click share the busy check.
        /// </summary>
        private void RetestLeftCrossover_TouchDown(object sender, TouchEventArgs e)
        {
            RetestLeftCrossover_Click(sender, e);
        }

        /// <summary>
        /// Right crossover retest: plays the right side and records on the left.
        /// </summary>
        private void RetestRightCrossover_Click(object sender, RoutedEventArgs e)
        {
            if (WorkerIsBusy()) return;
            m_current_playside = KW_CrossCheck.SIDE_RIGHT;
            retestActions(KW_CrossCheck.PlayR_RecordL);
        }

        /// <summary>
        /// Forwards to the click handler so touch and click share the busy check.
        /// </summary>
        private void RetestRightCrossover_TouchDown(object sender, TouchEventArgs e)
        {
            RetestRightCrossover_Click(sender, e);
        }
    }
}
