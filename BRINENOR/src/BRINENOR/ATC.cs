using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
 

namespace BRINENOR
{
    /// <summary>
    /// Process-wide holder for the single COM audiometer instance.
    /// </summary>
    public static class ATC
    {
        public static volatile AudioTympCtrl.Audiometer Audiometer;
        static volatile bool InitBusy;
        static readonly object InitLock = new object();


        //-------------------Initialisation-----------------

        public static bool Init()
        {
            bool RetVal = false;

            // Callers wait while another Init is running. The check and the set are made under
            // one lock, so two callers cannot both pass.
            lock (InitLock)
            {
                while (InitBusy) //wait until previous init attempt is complete
                    Thread.Sleep(100);
                InitBusy = true;
            }

            try
            {
                // The object is created only when none exists yet. Later calls return true without
                // recreating it.
                if (Audiometer == null)
                {
                    // Leftover helper processes are ended before a new instance starts, so it does
                    // not meet old ones.
                    CleanupProcesses(); //this Init SDK method can be called twice in a row so harmless stop existing

                    //this will start AudioTympCtrl.exe
                    Audiometer = (AudioTympCtrl.Audiometer)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("BE0242CE-8497-4969-AD33-91824E6842DA")));

                    // Pause after creation before the instance is used.
                    Thread.Sleep(300);
                }

                RetVal = true;

            }
            catch (Exception e)
            {
            }
            // Exceptions are swallowed and false is returned. InitBusy is cleared in both cases.
            InitBusy = false;
            return RetVal;
        }

        /// <summary>
        /// Runs two passes with pauses: first the controller processes, then the plugin process.
        /// </summary>
        public static void CleanupProcesses()
        {
            //----- these 2 processes are started by the sdk but not closed correctly 
            //----- so they must be closed by us
            foreach (Process aProcess in Process.GetProcesses())
            {
                if ((aProcess.ProcessName == "CyvoVia controller")
                   || (aProcess.ProcessName == "AUDIOT~2")
                   || (aProcess.ProcessName == "AudioTympCtrl.exe")
                   || (aProcess.ProcessName == "AudioTympCtrl")
                   )
                {
                    aProcess.Kill();
                }
                aProcess.Dispose();
            }
            Thread.Sleep(200);

            foreach (Process aProcess in Process.GetProcesses())
            {
                if (aProcess.ProcessName == "TonedThresholdAudiometryPlugin")
                {
                    aProcess.Kill();
                }
                aProcess.Dispose();
            }
            Thread.Sleep(300);
        }

        public static bool IsReady()
        {
            bool RetVal = false;
            try
            {
                // Returns false when Audiometer is null or the property read throws.
                RetVal = Audiometer.isReady;
            }
            catch (Exception e)
            {
            }
            return RetVal;
        }


        public static List<String> SpeechLanguageList()
        {
            List<String> retval = new List<String>();
            // Errors are reported as an "*error* " entry in the returned list rather than thrown.
            char firstChar;
            String languageName;
            try
            {
                foreach (string entry in Audiometer.SpeechLanguageList.Split(','))
                {
                    languageName = entry.Replace("\"", "");
                    // Quotes are stripped first. Entries beginning with '$' or '#' are dropped,
                    // and one named list is excluded. An empty entry, e.g. after a trailing comma,
                    // is skipped.
                    if (languageName.Length == 0)
                        continue;
                    firstChar = languageName[0];
                    if ((firstChar != '$') && (firstChar != '#'))
                    {
                        if (languageName != "Zulu word list read by a man [BRINENOR zul ZA M2]")
                        {
                            retval.Add(languageName);
                        }
                    }
                }
                    
            }
            catch(Exception e)
            {
                retval.Add("*error* " + e.Message);
            }
            return retval;
        }


        /// <summary>
        /// Returns false when the language could not be set, e.g. with no audiometer.
        /// </summary>
        public static bool SpeechLanguage(String SpeechLanguage) 
        {
            try
            {
                Audiometer.SpeechLanguage = SpeechLanguage;
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }


        public static List<string> SpeechCategoryList()
        {
            List<String> retval = new List<String>();
            try
            {
                foreach (string entry in Audiometer.SpeechCategoryList.Split(','))
                {
                    retval.Add(entry.Replace("\"", ""));
                }

            }
            catch (Exception e)
            {
                retval.Add("*error* " + e.Message);
            }
            return retval;
        }

        /// <summary>
        /// Returns false when the category could not be set, e.g. with no audiometer.
        /// </summary>
        public static bool SpeechCategory(String SpeechCategory)
        {
            try
            {
                Audiometer.SpeechCategory = SpeechCategory;
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Items are kept exactly as delivered, quotes included. Errors are reported as an
        /// "*error* " entry, as in the other lists.
        /// </summary>
        public static List<string> SpeechItemList()
        {
            List<String> retval = new List<String>();
            try
            {
                foreach (string entry in Audiometer.SpeechItemList.Split(','))
                {
                    retval.Add(entry);
                }
            }
            catch (Exception e)
            {
                retval.Add("*error* " + e.Message);
            }
            return retval;
        }

        /// <summary>
        /// The level is fixed at 80. Any side other than "L" (case-insensitive) plays right, and
        /// only one side is ever active.
        /// </summary>
        public static void Play(String ItemName, String LR)
        {
            Audiometer.SpeechItem = ItemName;
            Audiometer.SpeechLevel = 80;
            if (LR.ToUpper() == "L")
            {
                Audiometer.SpeechRightActive = false;
                Audiometer.SpeechLeftActive = true;
            }
            else
            {
                Audiometer.SpeechRightActive = true;
                Audiometer.SpeechLeftActive = false;
            }
        }

        /// <summary>
        /// Turns capture back on for both sides.
        /// </summary>
        public static void TrainingNext()
        {
            Audiometer.AudioCaptureLeftActive = true;
            Audiometer.AudioCaptureRightActive = true;
        }

        /// <summary>
        /// Index 0, 1 and 2 map to levels 40, 60 and 80. Any other index leaves the level
        /// unchanged.
        /// </summary>
        public static void PlayTestSound(int ItemIndex)
        {
            switch (ItemIndex)
            {
                case 0:
                    Audiometer.SpeechLevel = 40;
                    break;
                case 1:
                    Audiometer.SpeechLevel = 60;
                    break;
                case 2:
                    Audiometer.SpeechLevel = 80;
                    break;
            }
        }

    }
}
