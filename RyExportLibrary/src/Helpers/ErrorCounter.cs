/*
 * Keeps a process-wide static error tally and mirrors each increment and reset into
 * RunStatistics.CurrentInstance.Errors, so listeners on RunStatistics see the same number.
 * RunStatistics.Reset zeroes only the mirrored value, not this tally.
 */
using RyExportLibrary.Models;

namespace RyExportLibrary.Helpers
{
    public static class ErrorCounter
    {
        private static long _Count = 0;

        public static long Count { get { return _Count; } }

        public static void Error()
        {
            _Count++;
            RunStatistics.CurrentInstance.Errors++;
        }

        public static void Reset()
        {
            _Count = 0;
            RunStatistics.CurrentInstance.Errors = 0;
        }
    }
}
