/*
 * Main window that starts the audiometer controller process, builds the cross-check object, and on
 * load shows either the start page or a page saying cross-check is unavailable. The constructor
 * first ends processes whose names begin with "audiot", then launches the controller hidden, then
 * creates KW_CrossCheck; if any of these steps throws, it shows a message and requests shutdown.
 * The audiometer COM object is created lazily, on the first read of the audiometer property, which
 * Window_Loaded does only when cross-check is available. Closing the window disposes the
 * cross-check object and ends the controller processes again.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Reflection;
using KWCrossCheckWizard.View;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;
using CrossCheckCS;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MahApps.Metro.Controls;
using KWCrossCheckWizard.Helpers;
using AudioTympCtrl;

namespace KWCrossCheckWizard
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Null until the first read of the audiometer property, or until a value is assigned
        /// through its setter.
        /// </summary>
        private Audiometer _audiometer;
        private KW_CrossCheck kwCrossCheck;
        public Audiometer audiometer
        {
            get
            {
                if (_audiometer == null)
                {
                    _audiometer = (Audiometer)Activator.CreateInstance(
                        Marshal.GetTypeFromCLSID(new Guid("BE0242CE-8497-4969-AD33-91824E6842DA")));
                    // Blocks the calling thread for 3 s after creation. During Window_Loaded, that
                    // thread is the UI thread.
                    System.Threading.Thread.Sleep(3000);
                }
                return _audiometer;
            }
            set { _audiometer = value; }
        }

        public MainWindow()
        {
            InitializeComponent();
            WindowTitleLabel.Content = $"X-check Wizard (Version {Assembly.GetExecutingAssembly().GetName().Version})";

            try
            {
                // Ends any controller processes that are already running before a new one is
                // started. The false result that KillProcess returns on failure is not examined
                // here.
                KillProcess("audiot");
                // The installed location under Program Files is tried first.
                string controllerPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\eMoyoDotNet\\eMOYO\\Apps\\AudiometerController\\AudioTympCtrl.exe";

                if (!File.Exists(controllerPath))
                {
                    // For debug projects, use the audiometer controller copied by project references.
                    controllerPath = AppDomain.CurrentDomain.BaseDirectory + "AudioTympCtrl.exe";
                }
                // The controller is started with "HIDDEN" as its command-line argument.
                Process.Start(controllerPath, "HIDDEN");
                
                kwCrossCheck = new KW_CrossCheck();
            }
            catch (Exception ex)
            {
                // The exception's message text decides which user message is shown. The first two
                // branches match substrings of device and audio-stream errors.
                if (ex.Message.Contains("Unable to open device handle"))
                {
                    Application.Current.Dispatcher.Invoke(() => {
                        MessageBox.Show("Unable to connect to the CyvoVia, please check the connection and try again", "Oops, a problem has been detected");
                    });
                }
                else if (ex.Message.Contains("Pa_OpenStream"))
                {
                    Application.Current.Dispatcher.Invoke(() => {
                        MessageBox.Show("Unable to record Audio from the CyvoVia. This could be caused by other applications using the CyvoVia's audio inputs. Please close these applications and try again", "Oops, a problem has been detected");
                    });
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() => {
                        MessageBox.Show(ex.Message, "Error");
                    });
                }
                // Shutdown is only requested, so the constructor still runs on and sets the
                // AppManager values below.
                Application.Current.Shutdown();
            }

            // for logging on analytics
            AppManager.WindowName = "KW Cross Check";
            AppManager.InstallationId = eMoyoPluginManager.eMoyoPlugin.InstallationId;
            AppManager.CurrentProfile = "CrossCheck";
            AppManager.CurrentUserName = "";
            AppManager.CurrentDivision = "";
            AppManager.CurrentSubdivision = "";
            AppManager.CurrentVersion = "";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only this branch reads the audiometer property, so the COM object and its 3 s
                // wait exist only when cross-check is available.
                if (kwCrossCheck.IsCrossCheckAvailable())
                {
                    MainFrameObj.Content = new StartPage(audiometer, kwCrossCheck);
                }
                else
                {
                    MainFrameObj.Content = new OopsNoCrossCheck();
                }
                // Hides the frame's back/forward navigation UI.
                MainFrameObj.NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden;
            }
            catch (Exception ex)
            {
                eMoyoPluginManager.eMoyoPlugin.logError(ex, AppManager.JOB_NAME);

                Application.Current.Dispatcher.Invoke(() => {
                    MessageBox.Show(ex.Message, "Error");
                });
                Application.Current.Shutdown();
            }
        }

        void main_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// The prefix match ignores case, so "audiot" matches "AudioTympCtrl" and "AUDIOT~2". Each
        /// match is killed and then waited for until it exits. If reading or killing any process
        /// throws, the scan stops at once and returns false, and processes later in the list are
        /// not checked.
        /// </summary>
        public static bool KillProcess(string name)
        {
            try
            {
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        if (p.ProcessName.ToLower().StartsWith(name.ToLower()))
                        {
                            p.Kill();
                            p.WaitForExit();
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Reached when listing the processes itself fails. The error is logged, and the
                // error dialog is shown asynchronously on the dispatcher.
                eMoyoPluginManager.eMoyoPlugin.logError(ex, AppManager.JOB_NAME);
                Application.Current.Dispatcher.Invoke((Action)(async () => {
                    await UIHelper.ShowSyratecError(ex, AppManager.WindowName);
                }));
                return false;
            }
        }

        private void main_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Disposes the cross-check object first, then ends the controller processes, then
            // shuts the application down.
            if (kwCrossCheck != null)
            {
                kwCrossCheck.Dispose();
            }
            KillProcess("audiot");
            Application.Current.Shutdown();
        }
    }
}
