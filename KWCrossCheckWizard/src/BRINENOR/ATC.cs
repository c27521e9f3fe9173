/*
 * Wraps one shared audiometer COM object behind static methods. Init creates the object once,
 * after ending leftover controller processes, and the other methods read or set its speech
 * properties. Every caller shares the static Audiometer field, so Init must succeed before Play,
 * TrainingNext or PlayTestSound are called, because those three let exceptions through. The list
 * methods and setter methods catch failures instead, and report them as "*error*" entries or as a
 * false result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace BRINENOR
{
    public static class ATC
    {
        /// <summary>
        /// Stays null until Init succeeds. Before then, the methods that do not catch exceptions
        /// throw, and the rest report an error.
        /// </summary>
        public static volatile AudioTympCtrl.Audiometer Audiometer;
        private static volatile bool InitBusy;
        private static readonly object InitLock = new object();

        public static bool Init()
        {
            bool initialised = false;
            // Polls every 100 ms until no other caller is inside Init. Checking and setting
            // InitBusy are done under one lock, so two callers cannot both pass.
            lock (InitLock)
            {
                while (InitBusy)
                {
                    Thread.Sleep(100);
                }
                InitBusy = true;
            }
            try
            {
                // Only the first successful call creates the object. Later calls return true at
                // once without touching any processes.
                if (Audiometer == null)
                {
                    // Ends leftover controller and plugin processes before the new object is
                    // created.
                    CleanupProcesses();
                    Audiometer = (AudioTympCtrl.Audiometer)Activator.CreateInstance(
                        Marshal.GetTypeFromCLSID(new Guid("BE0242CE-8497-4969-AD33-91824E6842DA")));
                    Thread.Sleep(300);
                }
                initialised = true;
            }
            catch (Exception)
            {
            }
            // This is reached on success and on failure, so a caller waiting in the polling loop
            // can always enter afterward.
            InitBusy = false;
            return initialised;
        }

        /// <summary>
        /// Works in two passes. The first kills processes whose names exactly match one of the
        /// controller names. After 200 ms, the second pass kills the plugin process. A Kill that
        /// throws (for example, on a process that has already exited) skips that handle's Dispose
        /// and propagates to the caller.
        /// </summary>
        public static void CleanupProcesses()
        {
            foreach (Process process in Process.GetProcesses())
            {
                if (process.ProcessName == "CyvoVia controller" || process.ProcessName == "AUDIOT~2" || process.ProcessName == "AudioTympCtrl.exe" || process.ProcessName == "AudioTympCtrl")
                {
                    process.Kill();
                }
                process.Dispose();
            }
            Thread.Sleep(200);
            foreach (Process process in Process.GetProcesses())
            {
                if (process.ProcessName == "TonedThresholdAudiometryPlugin")
                {
                    process.Kill();
                }
                process.Dispose();
            }
            Thread.Sleep(300);
        }

        public static bool IsReady()
        {
            bool ready = false;
            try
            {
                // A null Audiometer and a COM failure both land in the catch and read as not
                // ready.
                ready = Audiometer.isReady;
            }
            catch (Exception)
            {
            }
            return ready;
        }

        public static List<string> SpeechLanguageList()
        {
            List<string> languages = new List<string>();
            try
            {
                // The device returns one comma-separated string with quoted entries. For example,
                // "\"English\",\"$x\",\"#y\"" becomes [English], because entries starting with '$'
                // or '#' and one fixed entry are dropped.
                string list = Audiometer.SpeechLanguageList;
                foreach (string entry in list.Split(','))
                {
                    string language = entry.Replace("\"", "");
                    // An empty entry, e.g. after a trailing separator, is skipped.
                    if (language.Length == 0)
                    {
                        continue;
                    }
                    char first = language[0];
                    if (first != '$' && first != '#' && language != "Zulu word list read by a man [SD zul ZA M2]")
                    {
                        languages.Add(language);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, an "*error* " entry carrying the message is appended. Callers must
                // therefore look for that prefix, because no exception reaches them.
                languages.Add("*error* " + ex.Message);
            }
            return languages;
        }

        /// <summary>
        /// Returns false when the language could not be set, e.g. with no audiometer.
        /// </summary>
        public static bool SpeechLanguage(string SpeechLanguage)
        {
            try
            {
                Audiometer.SpeechLanguage = SpeechLanguage;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static List<string> SpeechCategoryList()
        {
            List<string> categories = new List<string>();
            try
            {
                string list = Audiometer.SpeechCategoryList;
                foreach (string entry in list.Split(','))
                {
                    // Uses the same quote stripping as the language list, but with no filtering,
                    // so empty entries are kept.
                    categories.Add(entry.Replace("\"", ""));
                }
            }
            catch (Exception ex)
            {
                categories.Add("*error* " + ex.Message);
            }
            return categories;
        }

        /// <summary>
        /// Returns false when the category could not be set, e.g. with no audiometer.
        /// </summary>
        public static bool SpeechCategory(string SpeechCategory)
        {
            try
            {
                Audiometer.SpeechCategory = SpeechCategory;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static List<string> SpeechItemList()
        {
            List<string> items = new List<string>();
            try
            {
                string list = Audiometer.SpeechItemList;
                foreach (string entry in list.Split(','))
                {
                    // Entries are kept exactly as split, with any quotes intact, unlike the
                    // language and category lists.
                    items.Add(entry);
                }
            }
            catch (Exception ex)
            {
                items.Add("*error* " + ex.Message);
            }
            return items;
        }

        /// <summary>
        /// Sets the item and a fixed level of 80 before choosing the side. Only "L" or "l" selects
        /// the left side; any other value plays on the right, and a null LR throws. The side being
        /// switched off is set before the side being switched on.
        /// </summary>
        public static void Play(string ItemName, string LR)
        {
            Audiometer.SpeechItem = ItemName;
            Audiometer.SpeechLevel = 80;
            if (LR.ToUpper() == "L")
            {
                Audiometer.SpeechRightActive = false;
                Audiometer.SpeechLeftActive = true;
                return;
            }
            Audiometer.SpeechRightActive = true;
            Audiometer.SpeechLeftActive = false;
        }

        public static void TrainingNext()
        {
            // Turns on audio capture for both sides together.
            Audiometer.AudioCaptureLeftActive = true;
            Audiometer.AudioCaptureRightActive = true;
        }

        public static void PlayTestSound(int ItemIndex)
        {
            // Index 0, 1 and 2 set levels 40, 60 and 80. Any other index leaves the current level
            // unchanged.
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
