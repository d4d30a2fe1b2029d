/*
 * Transport driver that sends nothing: SendMethod ignores its message. Start reports true and Stop
 * reports false to any ConnectionChanged handler.
 */
using Crestron.RAD.Common.Transports;

namespace Janus.Crestron.pelbeTo.VWProcessor
{
    public class GenericTransport : ATransportDriver
    {
        public override void SendMethod(string message, object [] paramaters)
        {
        }

        public override void Start()
        {
            if(ConnectionChanged != null)
            {
                    ConnectionChanged(true);
            }
        }

        public override void Stop()
        {
            if(ConnectionChanged != null)
            {
                    ConnectionChanged(false);
            }
        }
    }
}
