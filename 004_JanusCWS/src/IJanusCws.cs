/*
 * Contract for a handler that serves one route under the shared root.
 */
using Crestron.SimplSharp.WebScripting;

namespace Janus.CWS
{
public interface IJanusCws
{
    string CwsRoute { get; }
    void HandleCwsContext(HttpCwsContext context);
}
}
