/*
 * Callback signature reporting a level as a single float value.
 */
using System.Runtime.InteropServices;

namespace Janus.Components
{
    [ComVisible(true)]
    public delegate void LevelCallback(float level);
}
