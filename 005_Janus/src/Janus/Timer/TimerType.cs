/*
 * Callback signature for timers; the firing AsyncTimer is passed as firedBy.
 */
namespace Janus.Timer
{
    public delegate void TimerCallback(AsyncTimer firedBy);
}
