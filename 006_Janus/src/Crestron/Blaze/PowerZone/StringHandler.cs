/*
 * Event handler signature for string-valued events, carrying the sender and string arguments.
 */
using System.Runtime.InteropServices;

namespace Janus.Crestron.Blaze.PowerZone
{
    [ComVisible(true)]
    public delegate void StringHandler(object sender, StringEventArgs args);
}
