using Crestron.SimplSharp;

namespace Janus.Crestron.CALLAVIA.NANONXAMP_MixInputs
{
    /// <summary>
    /// The gateway class the driver package names: the host creates it and calls Initialize, which
    /// starts the platform with this driver's mixer page.
    /// </summary>
    public class Gateway_CALLAVIA_NANONXAMP_MixInputs_IP : PlatformSolution.Platform
    {
        public void Initialize(IPAddress ipAddress, int port)
        {
            Initialize<Extention_CALLAVIA_NANONXAMP_MixInputs_IP>(ipAddress, port);
        }
    }
}
