/*
 * Callback signature for timers, passing the AsyncTimer that fired.
 */
using System.Runtime.InteropServices;

namespace Janus.Timer
{
    [ComVisible(true)]
    public delegate void TimerCallback(AsyncTimer firedBy);
}
