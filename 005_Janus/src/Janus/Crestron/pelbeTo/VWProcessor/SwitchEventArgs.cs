/*
 * Event data for a routing switch: one input, its list of outputs, and a SwitchType built from bit
 * flags.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.Events;

namespace Janus.Crestron.pelbeTo.VWProcessor
{
    public class SwitchEventArgs : EventArgs
    {
        /// <summary>
        /// Each switch kind owns one bit, so kinds combine with OR. Audio plus video is 1 | 2 = 3,
        /// and SWITCH_ALL sets all six bits, giving 63.
        /// </summary>
        public const int SWITCH_AUDIO = 1;
        public const int SWITCH_VIDEO = 2;
        public const int SWITCH_USB = 4;
        public const int SWITCH_CEC = 8;
        public const int SWITCH_SERIAL = 16;
        public const int SWITCH_ANALOG_AUDIO = 32;

        public const int SWITCH_AUDIO_AND_VIDEO = SWITCH_AUDIO | SWITCH_VIDEO;
        public const int SWITCH_ALL = SWITCH_AUDIO | SWITCH_VIDEO | SWITCH_USB | SWITCH_CEC | SWITCH_SERIAL | SWITCH_ANALOG_AUDIO;

        public SwitchEventArgs()
        {
        }

        public SwitchEventArgs(ushort input, List<ushort> outputs, int switchType)
        {
            Input = input;
            Outputs = outputs;
            SwitchType = switchType;
        }

        public ushort Input { get; set; }

        public List<ushort> Outputs { get; set; }

        /// <summary>
        /// Copies Outputs into a new array; this throws if Outputs was never set.
        /// </summary>
        public ushort[] SimplOutputs
        {
            get
            {
                return Outputs.ToArray();
            }
        }

        public int SwitchType { get; set; }

    }
}
