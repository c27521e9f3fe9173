using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace RenriNix
{
    /// <summary>
    /// Prints the combined report HTML to an A4 PDF through the WebView2 Runtime's browser, run
    /// headless with the print's own profile folder as its user-data folder. None of the members
    /// throws: every failure comes back as a problem for the operator.
    /// </summary>
    internal static class WebView2PdfPrinter
    {
        private const string BrowserExecutable = "msedgewebview2.exe";
        // WebView2's own setting for a runtime kept in a folder of the caller's choice.
        private const string BrowserFolderVariable = "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER";
        private const string PrintFileName = "report-print.pdf";
        private const string PidFileName = "printer.pid";

        /// <summary>The installed runtime's version, or null with a problem when there is none.</summary>
        public static string FindRuntimeVersion(out string problem)
        {
            problem = null;
            try
            {
                string browser = FindBrowser();
                if (browser != null)
                {
                    string version = FileVersionInfo.GetVersionInfo(browser).FileVersion;
                    return string.IsNullOrWhiteSpace(version) ? Path.GetFileName(Path.GetDirectoryName(browser)) : version;
                }
            }
            catch (Exception ex)
            {
                TestRequestLog.Error("WebView2PdfPrinter: looking for the runtime failed", ex);
            }
            problem = "The Microsoft Edge WebView2 Runtime is not installed on this PC, so the PDF report could not be made. "
                + "Install the WebView2 Runtime, then return the results again.";
            return null;
        }

        /// <summary>
        /// Prints htmlPath to PDF within timeoutSeconds; the browser's processes have ended when
        /// this returns.
        /// </summary>
        public static bool TryPrint(string htmlPath, string profileFolder, int timeoutSeconds, out byte[] pdf, out string problem)
        {
            pdf = null;
            problem = null;
            try
            {
                string browser = FindBrowser();
                if (browser == null)
                {
                    FindRuntimeVersion(out problem);
                    return false;
                }
                string pdfPath = Path.Combine(profileFolder, PrintFileName);
                string arguments = string.Join(" ", new[]
                {
                    "--headless", "--disable-gpu", "--no-pdf-header-footer", "--no-first-run",
                    "--disable-background-networking", "--disable-component-update", "--disable-sync",
                    Quote("--user-data-dir=" + profileFolder), Quote("--print-to-pdf=" + pdfPath), Quote(htmlPath)
                });
                ProcessStartInfo startInfo = new ProcessStartInfo(browser, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(browser)
                };
                using (Process print = Process.Start(startInfo))
                {
                    File.WriteAllText(Path.Combine(profileFolder, PidFileName), print.Id.ToString());
                    if (!print.WaitForExit(timeoutSeconds * 1000))
                    {
                        StopWebView2ProcessesStillUsing(profileFolder);
                        problem = "The PDF printer did not finish within " + timeoutSeconds + " seconds.";
                        return false;
                    }
                }
                // The printer has ended; its id may be reused, so only leftover children are looked for.
                File.Delete(Path.Combine(profileFolder, PidFileName));
                StopWebView2ProcessesStillUsing(profileFolder);
                if (!File.Exists(pdfPath))
                {
                    problem = "The PDF printer ended without writing the report.";
                    return false;
                }
                pdf = File.ReadAllBytes(pdfPath);
                return true;
            }
            catch (Exception ex)
            {
                TestRequestLog.Error("WebView2PdfPrinter: the print failed", ex);
                problem = "The PDF report could not be printed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Ends the browser processes that print into this profile folder - the one whose id the
        /// print left there, and any whose command line names the folder as its user data - and
        /// nothing else.
        /// </summary>
        public static void StopWebView2ProcessesStillUsing(string profileFolder)
        {
            try
            {
                HashSet<int> ids = new HashSet<int>();
                int printerId;
                string pidFile = Path.Combine(profileFolder, PidFileName);
                if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out printerId))
                {
                    ids.Add(printerId);
                }
                string marker = "--user-data-dir=" + profileFolder.TrimEnd(Path.DirectorySeparatorChar);
                if (Directory.Exists("/proc"))
                {
                    foreach (string folder in Directory.GetDirectories("/proc"))
                    {
                        int id;
                        if (!int.TryParse(Path.GetFileName(folder), out id)) continue;
                        try
                        {
                            string[] commandLine = File.ReadAllText(Path.Combine(folder, "cmdline")).Split('\0');
                            if (commandLine.Any(a => a == marker || a == marker + Path.DirectorySeparatorChar)) ids.Add(id);
                        }
                        catch (Exception)
                        {
                            // The process ended while it was being read.
                        }
                    }
                }
                foreach (int id in ids)
                {
                    try
                    {
                        using (Process process = Process.GetProcessById(id))
                        {
                            if (!process.HasExited)
                            {
                                process.Kill();
                                process.WaitForExit(5000);
                                TestRequestLog.Info("WebView2PdfPrinter: stopped print process " + id + ".");
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Already gone.
                    }
                }
            }
            catch (Exception ex)
            {
                TestRequestLog.Error("WebView2PdfPrinter: could not stop the print processes of a profile", ex);
            }
        }

        /// <summary>The runtime's browser: in WebView2's own folder setting, else where the runtime installs.</summary>
        private static string FindBrowser()
        {
            string folder = Environment.GetEnvironmentVariable(BrowserFolderVariable);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                string browser = Path.Combine(folder.Trim(), BrowserExecutable);
                return File.Exists(browser) ? browser : null;
            }
            foreach (Environment.SpecialFolder programFiles in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                string root = Environment.GetFolderPath(programFiles);
                string application = string.IsNullOrEmpty(root) ? null : Path.Combine(root, "Microsoft", "EdgeWebView", "Application");
                if (application == null || !Directory.Exists(application)) continue;
                string newest = Directory.GetDirectories(application)
                    .Where(d => File.Exists(Path.Combine(d, BrowserExecutable)) && Version.TryParse(Path.GetFileName(d), out Version unused))
                    .OrderByDescending(d => Version.Parse(Path.GetFileName(d)))
                    .FirstOrDefault();
                if (newest != null) return Path.Combine(newest, BrowserExecutable);
            }
            return null;
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }
    }
}
