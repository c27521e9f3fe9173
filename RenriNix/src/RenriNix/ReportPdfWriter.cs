using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RenriNix
{
    /// <summary>
    /// report.pdf: every test on the return, the tests already on the record included, printed
    /// through the WebView2 Runtime to an A4 PDF. A PDF whose pages are not A4 is not sent.
    /// </summary>
    internal static class ReportPdfWriter
    {
        /// <summary>
        /// How long one print may take before WebView2PdfPrinter gives up. LeftoverAge must stay
        /// longer than this, or the sweep could delete a live print.
        /// </summary>
        private const int PrintTimeoutSeconds = 90;
        /// <summary>
        /// A real report is well over this size. Anything smaller is treated as a failed print,
        /// even if it starts with "%PDF".
        /// </summary>
        private const int SmallestPlausiblePdfBytes = 1000;

        // A4 in points (1 point is 1/72 inch), the report's page size bar the print tolerance.
        private const double A4WidthInPoints = 595.28;
        private const double A4HeightInPoints = 841.89;
        private const double PageSizeToleranceInPoints = 2.0;

        /// <summary>
        /// Work files and profiles younger than this are treated as possibly in use by a print
        /// still running, and are kept.
        /// </summary>
        internal static readonly TimeSpan LeftoverAge = TimeSpan.FromMinutes(10);

        // The old Edge print path's profile folder. Nothing writes there any more; what is left
        // there is swept at start-up.
        private static readonly string LegacyEdgeProfileFolder =
            Path.Combine(AdapterPaths.AppFolder, "EdgeProfile");

        // The report's paper size, read from the PDF's own bytes: each page box is a plain
        // "/MediaBox [x0 y0 x1 y1]" entry.
        private static readonly Regex MediaBoxPattern = new Regex(
            @"/MediaBox\s*\[\s*(?<x0>-?[\d.]+)\s+(?<y0>-?[\d.]+)\s+(?<x1>-?[\d.]+)\s+(?<y1>-?[\d.]+)\s*\]");

        /// <summary>
        /// These regexes are not HTML parsers. They take the first head or body block and assume it
        /// is not nested or hidden in comments.
        /// </summary>
        private static readonly Regex HeadPattern = new Regex(
            @"<head[^>]*>(?<inner>[\s\S]*?)</head>", RegexOptions.IgnoreCase);
        private static readonly Regex BodyPattern = new Regex(
            @"<body[^>]*>(?<inner>[\s\S]*?)</body>", RegexOptions.IgnoreCase);
        private static readonly Regex StylePattern = new Regex(
            @"<style[^>]*>[\s\S]*?</style>", RegexOptions.IgnoreCase);

        /// <returns>Whether report.pdf was written for the return.</returns>
        public static bool TryWrite(IList<ReturnNote> notes, string requestId, string outputPath, out string problem)
        {
            problem = null;
            // The sweep runs before every print, so files left by a crashed earlier run do not
            // build up.
            DeleteLeftoversOfEarlierPrints();

            // When no runtime is found, problem is set by FindRuntimeVersion, and nothing is
            // created or cleaned up.
            string webView2Runtime = WebView2PdfPrinter.FindRuntimeVersion(out problem);
            if (webView2Runtime == null)
            {
                return false;
            }
            TestRequestLog.Info("ReportPdfWriter: printing with the WebView2 Runtime " + webView2Runtime + ".");

            Directory.CreateDirectory(AdapterPaths.WorkFolder);
            // The request id plus UTC time down to the millisecond keeps the html, pdf and profile
            // names of two prints for the same request apart.
            string stamp = requestId + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff",
                System.Globalization.CultureInfo.InvariantCulture);
            string htmlPath = Path.Combine(AdapterPaths.WorkFolder, stamp + ".html");
            string pdfPath = Path.Combine(AdapterPaths.WorkFolder, stamp + ".pdf");
            string profileFolder = Path.Combine(AdapterPaths.PrintProfileFolder, stamp);
            // Each print gets its own profile folder, so the finally block and the sweep can
            // delete it on its own.
            Directory.CreateDirectory(profileFolder);
            try
            {
                // UTF-8 is written without a BOM. The document declares meta charset utf-8 itself.
                File.WriteAllText(htmlPath, BuildCombinedHtml(notes, requestId), new UTF8Encoding(false));
                byte[] printedPdf;
                if (!WebView2PdfPrinter.TryPrint(htmlPath, profileFolder, PrintTimeoutSeconds, out printedPdf, out problem))
                {
                    TestRequestLog.Error("ReportPdfWriter: the WebView2 print failed - " + problem);
                    return false;
                }
                // The bytes are written to disk so the size and header check reads them the same
                // way as any other PDF file.
                File.WriteAllBytes(pdfPath, printedPdf);
                if (!IsPlausiblePdf(pdfPath))
                {
                    problem = "The PDF printer did not produce a usable PDF report.";
                    TestRequestLog.Error("ReportPdfWriter: no usable PDF (" + printedPdf.Length + " bytes).");
                    return false;
                }
                string pageProblem;
                // The size check runs on the bytes in memory, after the plausibility check has
                // rejected empty or non-PDF output.
                if (!EveryPageIsA4(printedPdf, out pageProblem))
                {
                    // Never send a report in the wrong size.
                    problem = "The PDF report came out in the wrong paper size, so it was not sent.";
                    TestRequestLog.Error("ReportPdfWriter: " + pageProblem);
                    return false;
                }
                // The report only reaches outputPath after every check has passed, and it is
                // written atomically so a reader never sees a partial file.
                AtomicFile.WriteAllBytes(outputPath, File.ReadAllBytes(pdfPath), false);
                return true;
            }
            catch (Exception ex)
            {
                problem = "The PDF report could not be made: " + ex.Message;
                TestRequestLog.Error("ReportPdfWriter: failed", ex);
                return false;
            }
            finally
            {
                // Temporary files are removed on every path, including the early returns and
                // exceptions above.
                AtomicFile.TryDelete(htmlPath);
                AtomicFile.TryDelete(pdfPath);
                DeleteFolderWithRetry(profileFolder);
            }
        }

        /// <summary>
        /// The print profile can stay locked for a moment after the print ends, so the delete is
        /// retried before the failure is logged; the leftover sweep takes whatever still survives.
        /// </summary>
        private static void DeleteFolderWithRetry(string folder)
        {
            // 20 attempts 250 ms apart give about 5 seconds for the WebView2 processes to release
            // their locks.
            const int attempts = 20;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    if (attempt == attempts)
                    {
                        TestRequestLog.Error("ReportPdfWriter: the print profile could not be removed: " + folder, ex);
                    }
                    else
                    {
                        Thread.Sleep(250);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes whatever in the work and print folders is older than the longest plausible print:
        /// work files, print profiles and what the old Edge print path left. An item that cannot be
        /// deleted waits for the next start-up.
        /// </summary>
        internal static void DeleteLeftoversOfEarlierPrints()
        {
            try
            {
                if (Directory.Exists(AdapterPaths.WorkFolder))
                {
                    foreach (string file in Directory.GetFiles(AdapterPaths.WorkFolder))
                    {
                        // The newer of the creation and last-write times counts. A folder still
                        // being written to is therefore not taken as old.
                        if (!IsLeftover(File.GetCreationTimeUtc(file), File.GetLastWriteTimeUtc(file)))
                        {
                            continue;
                        }
                        // TryDelete is checked and the file's absence is checked too, so a delete
                        // that reports success but leaves the file is logged as an error.
                        if (AtomicFile.TryDelete(file) && !File.Exists(file))
                        {
                            TestRequestLog.Info("ReportPdfWriter: deleted a leftover work file "
                                + Path.GetFileName(file) + ".");
                        }
                        else
                        {
                            TestRequestLog.Error("ReportPdfWriter: a leftover work file could not be deleted: "
                                + Path.GetFileName(file));
                        }
                    }
                }

                if (Directory.Exists(AdapterPaths.PrintProfileFolder))
                {
                    foreach (string folder in Directory.GetDirectories(AdapterPaths.PrintProfileFolder))
                    {
                        if (!IsLeftover(Directory.GetCreationTimeUtc(folder), Directory.GetLastWriteTimeUtc(folder)))
                        {
                            continue;
                        }
                        // Checked before stopping processes or deleting. A recursive delete
                        // through a link could reach files outside the print folder.
                        if (IsLinkNotFolder(folder))
                        {
                            continue; // logged by IsLinkNotFolder; the target is never what the sweep owns
                        }
                        // A print still using the profile would keep it locked; stopping those
                        // processes first lets the folder be deleted.
                        WebView2PdfPrinter.StopWebView2ProcessesStillUsing(folder);
                        DeleteFolderWithRetry(folder);
                        // DeleteFolderWithRetry logs its own failure, so only success is logged
                        // here.
                        if (!Directory.Exists(folder))
                        {
                            TestRequestLog.Info("ReportPdfWriter: deleted a leftover print profile "
                                + Path.GetFileName(folder) + ".");
                        }
                    }
                }

                // What the old Edge print path left in its profile folder.
                if (Directory.Exists(LegacyEdgeProfileFolder))
                {
                    // Here folderCount counts every deleted item, files included, not only
                    // folders.
                    int folderCount = 0;
                    int unfinishedCount = 0;
                    foreach (string folder in Directory.GetDirectories(LegacyEdgeProfileFolder))
                    {
                        if (IsLeftover(Directory.GetCreationTimeUtc(folder), Directory.GetLastWriteTimeUtc(folder)))
                        {
                            if (IsLinkNotFolder(folder))
                            {
                                unfinishedCount++;
                            }
                            else
                            {
                                DeleteFolderWithRetry(folder);
                                if (Directory.Exists(folder)) unfinishedCount++; else folderCount++;
                            }
                        }
                    }
                    foreach (string file in Directory.GetFiles(LegacyEdgeProfileFolder))
                    {
                        if (!IsLeftover(File.GetCreationTimeUtc(file), File.GetLastWriteTimeUtc(file)))
                        {
                            continue;
                        }
                        if (AtomicFile.TryDelete(file) && !File.Exists(file)) folderCount++; else unfinishedCount++;
                    }
                    if (folderCount > 0)
                    {
                        TestRequestLog.Info("ReportPdfWriter: deleted " + folderCount
                            + " leftover item(s) of the old Edge print profile (" + LegacyEdgeProfileFolder + ").");
                    }
                    if (unfinishedCount > 0)
                    {
                        TestRequestLog.Error("ReportPdfWriter: " + unfinishedCount
                            + " item(s) of the old Edge print profile could not be deleted (" + LegacyEdgeProfileFolder + ").");
                    }
                }
            }
            catch (Exception ex)
            {
                TestRequestLog.Error("ReportPdfWriter: leftovers of earlier prints could not be swept", ex);
            }
        }

        /// <summary>
        /// Whether a folder entry is a link (reparse point) rather than a folder: its target is never
        /// this code's to delete, so it is logged and skipped. An entry whose attributes cannot be
        /// read is skipped too.
        /// </summary>
        private static bool IsLinkNotFolder(string folder)
        {
            try
            {
                // A junction or symbolic link carries the ReparsePoint attribute, whatever kind of
                // target it points to.
                bool isLink = (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0;
                if (!isLink)
                {
                    return false;
                }
                TestRequestLog.Error("ReportPdfWriter: skipped a link (reparse point) in the print folders: "
                    + Path.GetFileName(folder));
                return true;
            }
            catch (Exception ex)
            {
                // Unreadable attributes - left alone.
                TestRequestLog.Error("ReportPdfWriter: could not read the attributes of "
                    + Path.GetFileName(folder), ex);
                // When the attributes cannot be read, true is returned so the caller skips the
                // entry and does not risk deleting it.
                return true;
            }
        }

        private static bool IsLeftover(DateTime createdUtc, DateTime lastWrittenUtc)
        {
            // For example, a profile created 30 minutes ago but last written 5 minutes ago is
            // still young, and is kept.
            DateTime latest = createdUtc > lastWrittenUtc ? createdUtc : lastWrittenUtc;
            return DateTime.UtcNow - latest > LeftoverAge;
        }

        /// <summary>
        /// Whether every page of the printed PDF is A4, by the size its own bytes declare. A PDF with
        /// no page box in plain text is trusted; a page box that cannot be read or names a different
        /// size fails the check.
        /// </summary>
        internal static bool EveryPageIsA4(byte[] pdfBytes, out string problem)
        {
            problem = null;
            // ASCII maps each byte to one char, so the plain-text MediaBox entries can be found
            // among binary data. Non-ASCII bytes turn into '?'.
            string text = Encoding.ASCII.GetString(pdfBytes); // one char per byte
            // Every page box is checked, including the ones on page-tree nodes. MediaBoxes inside
            // compressed streams are not seen.
            MatchCollection boxes = MediaBoxPattern.Matches(text);
            if (boxes.Count == 0)
            {
                TestRequestLog.Error("ReportPdfWriter: the PDF names no page box in plain text"
                    + " - its paper size was not checked.");
                // Passing here avoids refusing a valid PDF that keeps its page boxes compressed.
                // The gap is logged.
                return true;
            }
            foreach (Match box in boxes)
            {
                double x0, y0, x1, y1;
                if (!double.TryParse(box.Groups["x0"].Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out x0)
                    || !double.TryParse(box.Groups["y0"].Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out y0)
                    || !double.TryParse(box.Groups["x1"].Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out x1)
                    || !double.TryParse(box.Groups["y1"].Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out y1))
                {
                    problem = "a page box could not be read: " + box.Value;
                    return false;
                }
                // Abs lets a box given with reversed corners or a non-zero origin still measure
                // correctly. For example, [0 0 595.28 841.89] gives 595.28 x 841.89.
                double width = Math.Abs(x1 - x0);
                double height = Math.Abs(y1 - y0);
                // The tolerance is 2 pt on each side, so 594 x 842 passes. A landscape A4 page,
                // 841.89 x 595.28, fails.
                if (Math.Abs(width - A4WidthInPoints) > PageSizeToleranceInPoints
                    || Math.Abs(height - A4HeightInPoints) > PageSizeToleranceInPoints)
                {
                    problem = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "a page is {0:0.0} x {1:0.0} pt, not A4 ({2} x {3} pt)",
                        width, height, A4WidthInPoints, A4HeightInPoints);
                    return false;
                }
            }
            return true;
        }

        internal static bool IsPlausiblePdf(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                FileInfo info = new FileInfo(path);
                if (info.Length < SmallestPlausiblePdfBytes)
                {
                    return false;
                }
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] header = new byte[4];
                    // A short read on a file of at least 1000 bytes is treated as unreadable
                    // rather than retried.
                    if (stream.Read(header, 0, 4) != 4)
                    {
                        return false;
                    }
                    return Encoding.ASCII.GetString(header) == "%PDF";
                }
            }
            catch (Exception ex)
            {
                TestRequestLog.Error("ReportPdfWriter: could not check the PDF", ex);
                return false;
            }
        }

        /// <summary>
        /// One HTML document for the whole return: one section per test, then the legends. The
        /// style blocks of each note's head are gathered into the document's head.
        /// </summary>
        internal static string BuildCombinedHtml(IList<ReturnNote> notes, string requestId)
        {
            StringBuilder stylesBlock = new StringBuilder();
            StringBuilder body = new StringBuilder();
            bool earlierHeadingWritten = false;
            // The earlier-tests heading is written before the first earlier note. This relies on
            // the notes already coming with this visit's tests first.
            foreach (ReturnNote note in notes)
            {
                // This visit's tests first; the tests already on the record follow under a heading of
                // their own.
                if (note.IsEarlier && !earlierHeadingWritten)
                {
                    body.Append("<div class=\"gx-earlier-heading\"><h1>Earlier tests</h1>")
                        .Append("<p>These tests were already on this patient's BelvaDex record before this visit. ")
                        .Append("Each one shows the date it was performed.</p></div>\n");
                    earlierHeadingWritten = true;
                }

                string noteHtml = note.SummaryHtml;
                // A note with no summary still gets a page of its own, so the report shows that
                // the test exists.
                if (string.IsNullOrWhiteSpace(noteHtml))
                {
                    body.Append("<section class=\"gx-test\"><p class=\"gx-missing\">")
                        .Append(WebUtility.HtmlEncode(note.Caption ?? note.Editor ?? "A test"))
                        .Append(": BelvaDex holds no printable report for this test.</p></section>\n");
                    continue;
                }

                Match head = HeadPattern.Match(noteHtml);
                if (head.Success)
                {
                    foreach (Match style in StylePattern.Matches(head.Groups["inner"].Value))
                    {
                        stylesBlock.Append(style.Value).Append('\n');
                    }
                }
                Match bodyMatch = BodyPattern.Match(noteHtml);
                // Without a body tag, the whole note HTML is inserted, head included.
                body.Append("<section class=\"gx-test\">\n")
                    .Append(bodyMatch.Success ? bodyMatch.Groups["inner"].Value : noteHtml)
                    .Append("\n</section>\n");
            }

            // The legends follow all summaries.
            foreach (ReturnNote note in notes)
            {
                if (string.IsNullOrWhiteSpace(note.LegendHtml))
                {
                    continue;
                }
                Match head = HeadPattern.Match(note.LegendHtml);
                if (head.Success)
                {
                    foreach (Match style in StylePattern.Matches(head.Groups["inner"].Value))
                    {
                        stylesBlock.Append(style.Value).Append('\n');
                    }
                }
                Match bodyMatch = BodyPattern.Match(note.LegendHtml);
                body.Append("<section class=\"gx-test gx-legend\">\n")
                    .Append(bodyMatch.Success ? bodyMatch.Groups["inner"].Value : note.LegendHtml)
                    .Append("\n</section>\n");
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\">\n");
            sb.Append("<title>Cyvovia report ").Append(WebUtility.HtmlEncode(requestId)).Append("</title>\n");
            // Gathered note styles come before the report's own style block. For equal selectors,
            // the @page and gx- rules below therefore win.
            sb.Append(stylesBlock);
            // A4 pages with fixed margins, one section per page.
            sb.Append("<style>\n@page { size: A4; margin: 12mm; }\n"
                + ".gx-test + .gx-test { page-break-before: always; break-before: page; }\n"
                + ".gx-missing { font: 14px sans-serif; padding: 24px; border: 1px solid #999; }\n"
                + ".gx-earlier-heading { font: 14px sans-serif; padding: 24px 0; page-break-before: always; break-before: page; }\n"
                + ".gx-earlier-heading h1 { font: bold 24px sans-serif; margin: 0 0 12px 0; }\n</style>\n");
            sb.Append("</head><body>\n");
            sb.Append(body);
            sb.Append("</body></html>\n");
            return sb.ToString();
        }
    }
}
