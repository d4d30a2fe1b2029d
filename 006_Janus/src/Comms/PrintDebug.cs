/*
 * Internal callback signature for emitting one debug string.
 */
namespace Janus.Comms
{
    internal delegate void PrintDebug(string str);
}
