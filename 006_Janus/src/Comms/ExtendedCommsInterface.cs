/*
 * Internal extension of the byte connection contract that also accepts an arbitrary object as the
 * message to send.
 */
using System;

namespace Janus.Comms
{
    internal interface ExtendedCommsInterface : CommsInterface, IDisposable
    {
        void SendData(Object msg);
    }
}
