using System;
using BRINENOR;
using CrossCheckCS;

namespace BrinenorExample
{
    /// <summary>
    /// Uses the library as a caller does. COM activation does not exist under Mono, so the
    /// stand-in device is handed to ATC.Audiometer and ATC.Init then keeps it.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            // StandInAudiometer always reports ready and keeps each value it is given, so the
            // calls below run without hardware.
            ATC.Audiometer = new AudioTympCtrl.StandInAudiometer();
            Console.WriteLine("ATC.Init: " + ATC.Init());
            Console.WriteLine("IsReady: " + ATC.IsReady());
            Console.WriteLine("Languages: " + string.Join(" | ", ATC.SpeechLanguageList()));
            // This takes the first entry, so it assumes the list is not empty.
            ATC.SpeechLanguage(ATC.SpeechLanguageList()[0]);
            Console.WriteLine("Categories: " + string.Join(" | ", ATC.SpeechCategoryList()));
            ATC.SpeechCategory(ATC.SpeechCategoryList()[0]);
            var items = ATC.SpeechItemList();
            Console.WriteLine("Items: " + string.Join(" | ", items));
            // This plays the first item of the chosen category with the side argument "L".
            ATC.Play(items[0], "L");
            ATC.TrainingNext();
            ATC.PlayTestSound(1);

            // The using block disposes the cross-check even though Main returns from inside it.
            using (var crossCheck = new KW_CrossCheck())
            {
                Console.WriteLine("IsCrossCheckAvailable: " + crossCheck.IsCrossCheckAvailable());
                Console.WriteLine("Serial number: " + crossCheck.GetSerialNumber());
                Console.WriteLine("Calibration date: " + crossCheck.GetCalibrationDate().ToString("yyyy-MM-dd HH:mm:ss"));
                // The progress callback swaps newlines for two spaces and tabs for one space, so
                // each progress message prints on a single console line.
                var results = crossCheck.RunAllFrequencies(ATC.Audiometer, KW_CrossCheck.PlayL_RecordL,
                    progress => Console.WriteLine(progress.Replace("\n", "  ").Replace("\t", " ")));
                foreach (var result in results)
                    Console.WriteLine(result.GetResultString());
                bool passed = crossCheck.CheckIfPassed(results);
                Console.WriteLine(results.Count + " results; CheckIfPassed: " + passed);
                // The exit code is 0 when the cross-check passed and 1 otherwise, so a calling
                // script can test the outcome.
                return passed ? 0 : 1;
            }
        }
    }
}
