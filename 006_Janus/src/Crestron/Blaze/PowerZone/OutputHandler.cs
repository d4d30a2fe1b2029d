/*
 * Event handler signature for output events, carrying the sender and output event arguments.
 */
using System.Runtime.InteropServices;

namespace Janus.Crestron.Blaze.PowerZone
{
    [ComVisible(true)]
    public delegate void OutputHandler(object sender, OutputEventArgs args);
}
