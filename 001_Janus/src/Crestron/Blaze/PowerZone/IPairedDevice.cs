/*
 * A contract for a paired device that exposes its gateway pairing information and accepts
 * connection-status updates.
 */
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.RAD.Common.I18n;

namespace Janus.Crestron.Blaze.PowerZone
{
    public interface IPairedDevice
    {
        GatewayPairedDeviceInformation PairedDeviceInformation { get; }
        void SetConnectionStatus(bool connected);
    }
}
