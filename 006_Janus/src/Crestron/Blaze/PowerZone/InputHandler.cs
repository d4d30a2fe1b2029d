/*
 * Event handler signature for input events, carrying the sender and input event arguments.
 */
using System.Runtime.InteropServices;

namespace Janus.Crestron.Blaze.PowerZone
{
    [ComVisible(true)]
    public delegate void InputHandler(object sender, InputEventArgs args);
}
