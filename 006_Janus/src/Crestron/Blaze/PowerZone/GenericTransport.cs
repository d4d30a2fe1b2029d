/*
 * A transport driver with no link of its own: Start and Stop only report the connection as up or
 * down to any ConnectionChanged subscriber.
 */
using System.Runtime.InteropServices;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;

namespace Janus.Crestron.Blaze.PowerZone
{
    [ComVisible(true)]
    public class GenericTransport : ATransportDriver
    {
        override public void SendMethod(string message, object[] paramaters)
        { }

        override public void Start()
        {
            // The check covers the case where nobody has subscribed yet.
            if (null != ConnectionChanged)
            {
                ConnectionChanged(true);
            }
        }

        override public void Stop()
        {
            if (null != ConnectionChanged)
            {
                ConnectionChanged(false);
            }
        }
    }
}
