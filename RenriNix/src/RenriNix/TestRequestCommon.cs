/*
 * Defines the integer exit codes reported for a test request and the five states a request can be
 * in.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Web.Script.Serialization;

namespace RenriNix
{
    internal static class ExitCodes
    {
        public const int Accepted = 0;
        public const int RequestMissing = 10;
        public const int RequestInvalid = 11;
        public const int NotInstalled = 12;
        public const int AnotherRequestOpen = 13;
        public const int AlreadyFinished = 16;
    }

    internal enum RequestState
    {
        Received,
        InProgress,
        Completed,
        Cancelled,
        Failed
    }
}
