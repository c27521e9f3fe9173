// STAND-IN for the Microsoft Edge WebView2 Runtime's browser (msedgewebview2.exe), which cannot
// be had here: it hands its command line on to Debian's chromium, headless, and ends with it.
// Point WebView2's own setting WEBVIEW2_BROWSER_EXECUTABLE_FOLDER at the folder holding it.
using System;
using System.Diagnostics;
using System.Linq;

static class MsEdgeWebView2
{
    static int Main(string[] args)
    {
        var arguments = args.ToList();
        if (Environment.UserName == "root")
            arguments.Insert(0, "--no-sandbox"); // chromium refuses to run as root inside its sandbox
        var start = new ProcessStartInfo("chromium",
            string.Join(" ", arguments.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
        { UseShellExecute = false, RedirectStandardError = true };
        using (var browser = Process.Start(start))
        {
            browser.StandardError.ReadToEnd(); // chromium's chatter about the desktop bus it lacks here
            browser.WaitForExit();
            return browser.ExitCode;
        }
    }
}
