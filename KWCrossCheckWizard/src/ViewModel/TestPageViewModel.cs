/*
 * View model for the test page. It exposes bindable progress values, status texts and
 * retest-button flags for the left and right sides. UpdateStatus and UpdateProgress route a side
 * character to the matching property, and each setter stores its value through SetProperty
 * inherited from BindableBase. The audiometer property creates its own COM object lazily on first
 * read, without the 3 s pause that MainWindow adds, unless a caller supplies one through the
 * setter.
 */
using System;

using System.Windows;
using eMoyoPluginManager;

using CrossCheckCS;
using System.Windows.Threading;
using AudioTympCtrl;
using System.Runtime.InteropServices;

namespace KWCrossCheckWizard.ViewModel
{
    public class TestPageViewModel : BindableBase
    {
        private Audiometer _audiometer;
        public Audiometer audiometer
        {
            get
            {
                if (_audiometer == null)
                {
                    // Created on the first read, with no wait afterward. Assigning a value first
                    // skips creation entirely.
                    _audiometer = (Audiometer)Activator.CreateInstance(
                        Marshal.GetTypeFromCLSID(new Guid("BE0242CE-8497-4969-AD33-91824E6842DA")));
                }
                return _audiometer;
            }
            set { _audiometer = value; }
        }

        public TestPageViewModel()
        {
            RetestButtonVisLeft = false;
            RetestButtonVisRight = false;
            // Only the left side gets a starting message. ProgressRightText and RetestText start
            // out null.
            ProgressLeftText = "Starting test...";
            ProgressRightValue = 0;
            ProgressLeftValue = 0;
        }

        public void UpdateStatus(char side, string status)
        {
            // The side is compared with KW_CrossCheck.SIDE_LEFT and SIDE_RIGHT, and any other
            // character is ignored without error.
            if (side == KW_CrossCheck.SIDE_LEFT)
            {
                ProgressLeftText = status;
            }
            else if (side == KW_CrossCheck.SIDE_RIGHT)
            {
                ProgressRightText = status;
            }
        }

        public void UpdateProgress(char side, int progress)
        {
            // The progress value is stored as given, with no range check or clamping at this
            // point.
            if (side == KW_CrossCheck.SIDE_LEFT)
            {
                ProgressLeftValue = progress;
            }
            else if (side == KW_CrossCheck.SIDE_RIGHT)
            {
                ProgressRightValue = progress;
            }
        }

        /// <summary>
        /// Both retest flags start false and change only when the page sets them.
        /// </summary>
        private bool _retestButtonVisLeft;
        public bool RetestButtonVisLeft
        { 
            get { return _retestButtonVisLeft; }
            set
            {
                SetProperty(ref _retestButtonVisLeft, value);
            }
        }

        private bool _retestButtonVisRight;
        public bool RetestButtonVisRight
        {
            get { return _retestButtonVisRight; }
            set
            {
                SetProperty(ref _retestButtonVisRight, value);
            }
        }

        private int _progressLeftValue;
        public int ProgressLeftValue
        {
            get { return _progressLeftValue; }
            set
            {
                SetProperty(ref _progressLeftValue, value);
            }
        }

        private int _progressRightValue;
        public int ProgressRightValue
        {
            get { return _progressRightValue; }
            set
            {
                SetProperty(ref _progressRightValue, value);
            }
        }

        private string _progressLeftText;
        public string ProgressLeftText
        {
            get { return _progressLeftText; }
            set
            {
                SetProperty(ref _progressLeftText, value);
            }
        }

        private string _progressRightText;
        public string ProgressRightText
        {
            get { return _progressRightText; }
            set
            {
                SetProperty(ref _progressRightText, value);
            }
        }

        private string _retestText;
        public string RetestText
        {
            get { return _retestText; }
            set
            {
                SetProperty(ref _retestText, value);
            }
        }
    }
}
