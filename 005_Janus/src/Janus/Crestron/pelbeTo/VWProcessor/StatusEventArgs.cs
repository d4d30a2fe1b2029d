/*
 * Event data for connection changes and per-channel state. ConnectionStatusEventArgs also exposes
 * SimplConnected, which maps Connected to a ushort 1 or 0 for consumers that take numeric flags.
 */
using System;
using Crestron.RAD.Common.Events;

namespace Janus.Crestron.pelbeTo.VWProcessor
{
    public class ConnectionStatusEventArgs : EventArgs
    {
        public ConnectionStatusEventArgs()
        {
        }

        public ConnectionStatusEventArgs(bool connected, string message)
        {
            Connected = connected;
            Message = message;
        }

        public bool Connected {get; set;}

        public ushort SimplConnected 
        { 
            get
            {
                return Connected ? (ushort) 1 : (ushort) 0;
            }
        }

        public string Message { get; set; }
    }

    public class StateEventArgs : EventArgs
    {

        /// <summary>
        /// Stores the channel number and state value as given, with no range check on either.
        /// </summary>
        public StateEventArgs(int channel, int state)
        {
            Channel = channel;
            State = state;
        }

        public int Channel {get; set;}
        public int State {get; set;}

    }
}
