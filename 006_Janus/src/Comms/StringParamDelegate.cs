/*
 * Internal callback signature taking one SIMPL# string argument.
 */
using Crestron.SimplSharp;

namespace Janus.Comms
{
    internal delegate void StringParamDelegate(SimplSharpString str);
}
