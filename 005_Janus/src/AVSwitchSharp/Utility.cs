using System;

namespace AVSwitchSharp
{
    class Utility
    {
        /// <summary>
        /// Converts two byte length byte array to a Uint16
        /// </summary>
        /// <param name="bytes">Two byte length byte array</param>
        /// <returns></returns>
        public static UInt16 FormattedBytesToUInt16(byte[] bytes)
        {
            // Any other length returns 0, which callers cannot tell apart from a real value of 0.
            if (bytes.Length != 2)
            {
                return 0;
            }

            // Little-endian: byte 0 is the low byte, so [0x34, 0x12] gives 0x1234.
            return (UInt16)((bytes[0]) + (bytes[1] << 8));
        }

        /// <summary>
        /// Converts a UInt16 to a byte[2] with its contents flipped. IE 0xAABB -> [0] = bb [1] = AA
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <returns>Flipped byte array</returns>
        public static byte[] UInt16ToFormattedString(UInt16 value)
        {
            // Inverse of FormattedBytesToUInt16: low byte first, so 0x1234 gives [0x34, 0x12] and
            // round-trips unchanged.
            return new byte[]
            {
				(byte) (value & 0xFF),
				(byte) ((value >> 8) & 0xFF)
            };
        }

        /// <summary>
        /// Substrings a given byte array starting at the index and copying the remaining values to new byte array
        /// </summary>
        /// <param name="buffer">Buffer to substring</param>
        /// <param name="start">Start index</param>
        /// <returns></returns>
        public static byte[] ByteSubstring(byte[] buffer, int start)
        {
            // Copies from start through the end of the buffer, so start equal to the buffer length
            // gives an empty array.
            return ByteSubstring(buffer, start, buffer.Length - start);
        }

        /// <summary>
        /// Substrings a given byte array starting at the index and copying the specified length
        /// </summary>
        /// <param name="buffer">Buffer to substring</param>
        /// <param name="start">Start index</param>
        /// <param name="length">Number of bytes to copy</param>
        /// <returns></returns>
        public static byte[] ByteSubstring(byte[] buffer, int start, int length)
        {
            // start and length must lie inside buffer, or BlockCopy throws.
            var retVal = new byte[length];

            Buffer.BlockCopy(buffer, start, retVal, 0, length);

            return retVal;
        }
    }
}
