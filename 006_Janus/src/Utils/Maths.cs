using System.Runtime.InteropServices;

using Crestron.SimplSharp;

namespace Janus.Utils
{
    [ComVisible(true)]
    public class Maths
    {
        /// <summary>
        /// Scales a raw value between the raw minimum and the raw maximum to a value between scaled minimum and scaledMaximum
        /// </summary>
        /// <param name="raw">raw value</param>
        /// <param name="rawMin">minimum raw value</param>
        /// <param name="rawMax">maximum raw value</param>
        /// <param name="scaledMin">The new scaled minimum</param>
        /// <param name="scaledMax">The new scaled maximum</param>
        /// <returns>The scaled value</returns>
        public static float Scale( float raw, float rawMin, float rawMax, float scaledMin,float scaledMax)
        {
            // rawMin equal to rawMax gives a zero range; float division then yields infinity or
            // NaN and does not throw.
            float rawRange = (rawMax - rawMin);
            float scaleRange = (scaledMax-scaledMin);
        // Linear map with no clamping: raw 50 in 0..100 to 0..255 gives 127.5, and raw 200 gives
        // 510.
        return   ((raw - rawMin) * (scaleRange/rawRange)) + scaledMin ;       
        }     
    }
}
