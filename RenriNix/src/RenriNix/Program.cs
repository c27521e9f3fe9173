using System;

namespace RenriNix
{
    /// <summary>
    /// The adapter's start:
    ///   RenriNix.exe &lt;exchangeFolder&gt;   the requesting system opens a test request;
    ///   RenriNix.exe /await &lt;request_id&gt;  the waiting half the launcher starts;
    ///   RenriNix.exe /return &lt;parcelPath&gt; BelvaDex hands the results back.
    /// The exit code is the one the job returns.
    /// </summary>
    internal static class Program
    {
        /// <summary>An exception no job caught; the request's own codes cannot say it.</summary>
        private const int UnexpectedFailure = 1;

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length >= 1 && string.Equals(args[0], "/await", StringComparison.OrdinalIgnoreCase))
                {
                    return IntakeController.RunAwait(args.Length > 1 ? args[1] : null);
                }
                if (args.Length >= 1 && string.Equals(args[0], "/return", StringComparison.OrdinalIgnoreCase))
                {
                    return ReturnController.Run(args.Length > 1 ? args[1] : null);
                }
                return IntakeController.RunLauncher(args.Length > 0 ? args[0] : null);
            }
            catch (Exception exception)
            {
                TestRequestLog.Error("Program: the run ended with an unexpected error", exception);
                return UnexpectedFailure;
            }
        }
    }
}
