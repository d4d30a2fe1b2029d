using System;
using System.Text;

namespace AVSwitchSharp
{
    /// <summary>
    /// Handles buffering of RX data to ensure that a full message is sent from the device before
    /// invoking the data received event.
    /// </summary>
    class RxDataHandler
    {
        private byte[] _rxBuffer;

        private string _rxText;

        public delegate void CompleteMessageReceivedDelegate(string data);

        /// <summary>
        /// This event is fired when a complete message has been received.
        /// </summary>
        public event CompleteMessageReceivedDelegate CompleteMessageReceived;

        /// <summary>
        /// Constructor
        /// </summary>
        public RxDataHandler()
        {
            ClearDataBuffer();
        }

        /// <summary>
        /// Clears the data buffer. Should be called if the connection to the device is lost.
        /// </summary>
        public void ClearDataBuffer()
        {
            _rxBuffer = new byte[0];
            _rxText = null;
        }

        /// <summary>
        /// Once we have a full message, fire the completed message event.
        /// </summary>
        /// <param name="rxData">RX data from device.</param>
        public void RxData(byte[] rxData)
        {
            // Text accumulates across calls because a message can arrive split over several
            // chunks. Appending to a null string yields just the new text, so the first call needs
            // no setup.
            _rxText += Encoding.Default.GetString(rxData, 0, rxData.Length);

            while (_rxText.Contains("\r") && _rxText.Length > 1)
            {

                int index = _rxText.IndexOf("\r");
                // A message ends one character after the carriage return, so a trailing "\r" with
                // nothing after it waits for the next chunk.
                if (index + 2 > _rxText.Length)
                {
                    break;
                }

                // The delivered message keeps its terminator, for example "ABC\r\n" from
                // "ABC\r\nDE" leaves "DE" buffered.
                string value = _rxText.Substring(0, index + 2);
 

                CompleteMessageReceived.Invoke(value);

                // Drop the delivered message so the loop can pull any further complete messages
                // from the same chunk.
                _rxText = _rxText.Substring(index + 2);
            }
        }
    }
}
