using Janus.Debug;

namespace Janus.Utils
{
    class Int
    {
        /// <summary>
        /// Parses as long first; values outside the int range return null.
        /// </summary>
        public static int? ParseOrNull(string value)
        {
            long? i = Long.ParseOrNull(value);
            return i == null || i < int.MinValue || i > int.MaxValue ? null : (int?)i;
        }
    }
}
