/*
 * A transport driver that never transmits anything and only reports connected on Start and
 * disconnected on Stop.
 */
using Crestron.RAD.Common.Transports;

namespace Janus.Crestron.Blaze.PowerZone
{
    public class GenericTransport : ATransportDriver
    {
        /// <summary>
        /// Every outgoing message and its parameters are discarded.
        /// </summary>
        public override void SendMethod(string message, object[] paramaters)
        {            
        }

        public override void Start()
        {
            // The null check skips the raise when nothing is subscribed.
            if (ConnectionChanged != null)
                ConnectionChanged(true);
        }

        public override void Stop()
        {
            if (ConnectionChanged != null)
                ConnectionChanged(false);
        }
    }
}
