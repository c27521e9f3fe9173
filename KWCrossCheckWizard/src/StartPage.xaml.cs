/*
 * First page of the wizard. It holds the audiometer and cross-check objects handed in by the main
 * window and passes them unchanged to the test page. The Start and Next buttons both run the same
 * navigation: they go forward to a page already in the journal, or else create a new TestPage. Any
 * failure is logged under the job name and shown in an error dialog.
 */
using BRINENOR;
using System;
using System.Windows;
using System.Windows.Controls;
using KWCrossCheckWizard.View;

namespace KWCrossCheckWizard
{
    /// <summary>
    /// Interaction logic for StartPage.xaml
    /// </summary>
    public partial class StartPage : Page
    {
        private AudioTympCtrl.Audiometer audiometer;
        private CrossCheckCS.KW_CrossCheck kwCrossCheck;

        public StartPage(AudioTympCtrl.Audiometer atc, CrossCheckCS.KW_CrossCheck kw)
        {
            InitializeComponent();
            kwCrossCheck = kw;
            audiometer = atc;
        }

        void NextActions()
        {
            try
            {
                // Going forward reuses the earlier TestPage and its state, instead of building a
                // second page.
                if (NavigationService.CanGoForward)
                {
                    NavigationService.GoForward();
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        NavigationService.Navigate(new TestPage(audiometer, kwCrossCheck));
                    });
                }
            }
            catch (Exception ex)
            {
                eMoyoPluginManager.eMoyoPlugin.logError(ex, AppManager.JOB_NAME);

                Application.Current.Dispatcher.Invoke((Action)(async () => {
                    await Helpers.UIHelper.ShowSyratecError(ex, AppManager.WindowName);
                }));
            }
        }

        private void m_but_Start_Click(object sender, RoutedEventArgs e)
        {
            NextActions();
        }

        private void m_but_Next_Click(object sender, RoutedEventArgs e)
        {
            NextActions();
        }
    }
}
