using Janus.Debug;

namespace Janus.Utils
{
    class Int
    {
        /// <summary>
        /// Parses as long first, so values outside the int range wrap on the cast instead of
        /// returning null.
        /// </summary>
        public static int? ParseOrNull(string value)
        {
            long? i = Long.ParseOrNull(value);
            return i == null ? null : (int?)i;
        }
    }
}
