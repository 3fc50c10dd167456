/*
 * Derives two character-typed caps from fixed byte positions of an ASCII constant by shifting and
 * clamping. AttachmentLibrary.Add compares its list count against AttachmentLimit. Each call
 * recomputes its value from scratch.
 */
using System;
using System.Text;

namespace RyExportLibrary.Helpers
{
    public static class ExportLimits
    {
        private const string hexString = "abcdwxABCDEF";

        /// <summary>
        /// Reads two bytes by index and shifts the lower one right by an amount taken from the
        /// upper one. It halves that result, keeps the smaller of it and the upper byte, and
        /// returns the value as a char.
        /// </summary>
        public static char ItemLimit()
        {
            byte[] bytes = Encoding.ASCII.GetBytes(hexString);
            byte upperByte = bytes[6];
            byte lowerByte = bytes[5];
            int shift = upperByte - 63;
            int shifted = ((int)lowerByte) >> shift;
            int halved = shifted >> 1;
            int limit = (int)Math.Min(halved, ((int)upperByte));
            return (char)limit;
        }

        /// <summary>
        /// Adds one to the lower byte and shifts it right by one more than the amount taken from
        /// the upper byte. It clamps the result to the upper byte and returns it as a char, which
        /// callers compare numerically.
        /// </summary>
        public static char AttachmentLimit()
        {
            byte[] bytes = Encoding.ASCII.GetBytes(hexString);
            byte upperByte = bytes[7];
            byte lowerByte = bytes[4];
            int shift = upperByte - 64;
            int shifted = (((int)lowerByte) + 1) >> (shift + 1);
            int limit = (int)Math.Min(shifted, ((int)upperByte));
            return (char)limit;
        }
    }
}
