/*
 * Defines an Extension subclass with no members of its own, whose constructor only forwards id and
 * name to the base.
 */
using Janus.Crestron.CALLAVIA.NANONXAMP_MixInputs;using ExtensionSolution;

namespace Janus.Crestron.CALLAVIA.NANONXAMP_MixInputs {
    public class Extention_CALLAVIA_NANONXAMP_MixInputs_IP : Extension {
        public Extention_CALLAVIA_NANONXAMP_MixInputs_IP(string id, string name) : base(id, name) {}
    }
}
