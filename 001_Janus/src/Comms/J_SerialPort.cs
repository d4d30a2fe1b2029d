/*
 * Adapts a SIMPL serial string pair to CommsInterface. Text pushed in through SimplRxSerialMessage
 * is converted to bytes with Comms.BYTE_ENCODING and raised on both DataRX and
 * onReceivedFromNetwork. Outgoing bytes are decoded back to a string and handed to
 * SerialTxDelegate, which must be assigned before sending. There is no real connection:
 * IsConnected is always true, and Connect and Disconnect only raise onConnectionStatusChanged with
 * true or false.
 */
using Crestron.SimplSharp;
using Janus.Debug;
using Janus.Utils;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;

namespace Janus.Comms
{
    // delegate wrapping the SerialTx method provided by the calling module
    // it should be registered to the SerialTxDelegate property for sending messages to the target
    delegate void StringParamDelegate(SimplSharpString str);

    internal class J_SerialPort : CommsInterface
    {
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(J_SerialPort).FullName);

        public StringParamDelegate SerialTxDelegate { get; set; } // delegate to point to the SerialTx of the calling module

        public delegate void J_SerialPortRXEventHandler(J_SerialPort j_Socket, byte[] theData);
        /// <summary>
        /// Taken in the add and remove accessors of DataRX around every change to _DataRX.
        /// </summary>
        private Sync J_SerialPortRXEventHandler_Lock = new Sync();

        #region Events

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        private event J_SerialPortRXEventHandler _DataRX;

        public event J_SerialPortRXEventHandler DataRX
        {
            add
            {
                try
                {
                    J_SerialPortRXEventHandler_Lock.Lock();
                    _DataRX += value;
                }
                finally
                {
                    J_SerialPortRXEventHandler_Lock.Unlock();
                }
            }
            remove
            {
                try
                {
                    J_SerialPortRXEventHandler_Lock.Lock();
                    _DataRX -= value;
                }
                finally
                {
                    J_SerialPortRXEventHandler_Lock.Unlock();
                }
            }
        }
        #endregion

        public J_SerialPort()
        {
        }

        // IDisposable
        public void Dispose()
        {
        }

        public void SimplRxSerialMessage(SimplSharpString msg)
        {
            // Entry point the SIMPL module calls with each received string.
            dataReceived(msg.ToString());
        }


        // Receive data from external source
        private void dataReceived( string rx )
        {
            // Each event gets its own freshly encoded array, so changes one subscriber makes to
            // its buffer are not seen by the other.
            if (_DataRX != null)
            {
                byte[] theDataArray = Comms.BYTE_ENCODING.GetBytes(rx);
                _DataRX(this, theDataArray);
            }
            if (onReceivedFromNetwork != null)
            {
                byte[] theDataArray = Comms.BYTE_ENCODING.GetBytes(rx);
                onReceivedFromNetwork(theDataArray);
            }
        }

        #region CommsInterface implementation
        public void SendData( byte[] msg )
        {
            // Logs only the byte count, not the content.
            DBG.d("Serial send: " + msg.Length);
            if(SerialTxDelegate != null){
                // Decodes with the same BYTE_ENCODING that is used on receive, so bytes map to
                // characters the same way in both directions.
                SerialTxDelegate(Comms.BYTE_ENCODING.GetString(msg, 0, msg.Length));
            } else {
                // With no delegate set, the message is dropped after logging an error, and nothing
                // is thrown.
                DBG.e("Please call SetSerialTxDelegate before sending serial message");
            }
        }

        /// <summary>
        /// A serial link has no connection state here, so it always reports connected.
        /// </summary>
        public bool IsConnected { get { return true; } }

        public void Connect()
        {
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(true);
            }
        }
        public void Disconnect()
        {
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(false);
            }
        }
        #endregion
    }
}
