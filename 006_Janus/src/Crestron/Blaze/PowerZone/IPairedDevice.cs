/*
 * Contract for a gateway paired device that exposes its pairing information and accepts connection
 * status updates.
 */
using System.Runtime.InteropServices;
using Crestron.RAD.DeviceTypes.Gateway;

namespace Janus.Crestron.Blaze.PowerZone
{
    [ComVisible(true)]
    public interface IPairedDevice
    {
        GatewayPairedDeviceInformation PairedDeviceInformation { get; }
        void SetConnectionStatus(bool connected);
    }
}
