/*
 * Event handler signature for integer-valued events, carrying the sender and the integer
 * arguments.
 */
using System.Runtime.InteropServices;

namespace Janus.Crestron.Blaze.PowerZone
{
    [ComVisible(true)]
    public delegate void IntegerHandler(object sender, IntegerEventArgs args);
}
