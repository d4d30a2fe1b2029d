/*
 * Holds one shared Latin-1 encoding (code page 28591), which maps each byte 0–255 to one
 * character.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

namespace Janus.Comms
{
    public class Comms
    {
        public readonly static System.Text.Encoding BYTE_ENCODING = System.Text.Encoding.GetEncoding(28591);

        public Comms()
        {

        }
    }
}
