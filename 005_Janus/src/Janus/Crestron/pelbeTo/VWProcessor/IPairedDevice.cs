/*
 * Contract for a paired device that accepts connection status and exposes its pairing information.
 */
using Crestron.RAD.DeviceTypes.Gateway;

namespace Janus.Crestron.pelbeTo.VWProcessor
{
    public interface IPairedDevice
    {
        void SetConnectionStatus (bool connected);
        GatewayPairedDeviceInformation PairedDeviceInformation { get; }
    }
}
