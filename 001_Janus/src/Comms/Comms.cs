/*
 * Holds one shared static Encoding, fetched once by code page number, for other code to use.
 */
using System.Text;

using Crestron.SimplSharp.CrestronSockets;

namespace Janus.Comms
{
    public class Comms
    {
        #region Constructor/Destructors/Setup

        public Comms()
        {
        }
        #endregion

		public static readonly Encoding BYTE_ENCODING = Encoding.GetEncoding(28591);
    }
}
