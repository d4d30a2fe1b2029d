/*
 * Event delegates for PowerZone. Each passes the sender and a dedicated args type for connection
 * status, inputs, integers, mix inputs, outputs or strings.
 */
namespace Janus.Crestron.Blaze.PowerZone
{
    public delegate void ConnectionStatusHandler(object sender, ConnectionStatusEventArgs args);

    public delegate void InputHandler(object sender, InputEventArgs args);

    public delegate void IntegerHandler(object sender, IntegerEventArgs args);

    public delegate void MixInputHandler(object sender, MixInputEventArgs args);

    public delegate void OutputHandler(object sender, OutputEventArgs args);

    public delegate void StringHandler(object sender, StringEventArgs args);
}
