/*
 * Event handler signature for mix input events, carrying the sender and mix input arguments.
 */
using System.Runtime.InteropServices;

namespace Janus.Crestron.Blaze.PowerZone
{
    [ComVisible(true)]
    public delegate void MixInputHandler(object sender, MixInputEventArgs args);
}
