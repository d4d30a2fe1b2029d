/*
 * Declares an extension class with no members of its own, so all its behavior comes from its
 * ExtensionSolution.Extension base.
 */
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Enums;

namespace Janus.Crestron.Integra.DSP_MixInputs
{
    public class Extension_Integra_DSP_MixInputs_IP : ExtensionSolution.Extension
    {

        /// <summary>
        /// Passes id and name unchanged to the base constructor and does no setup of its own.
        /// </summary>
        public Extension_Integra_DSP_MixInputs_IP(string id, string name) : base(id, name)
        {
        }

    }
}
