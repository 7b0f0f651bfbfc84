/*
 * Holds result codes as numeric strings, so callers compare them with string equality rather than
 * as numbers. OK is "0" and the non-success codes run from "101" to "110".
 */
namespace NordeTia
{
    /// <summary>
    /// Result codes as numeric strings.
    /// </summary>
    internal static class ResultCodes
    {
        public const string OK = "0";
        public const string False = "4";
        public const string ApprovedOnline = "1";
        public const string ApprovedOffline = "2";
        public const string Cancelled = "102";
        public const string Declined = "103";
        public const string Exception = "104";
        public const string Error = "105";
        public const string TimedOut = "106";
        public const string ProtocolError = "107";
        public const string NotSupported = "108";
        public const string NotReady = "109";
        public const string Denied = "110";
        /// <summary>
        /// Although listed last, HigherVersion is numerically the lowest of the hundred-range
        /// codes.
        /// </summary>
        public const string HigherVersion = "101";
    }
}
