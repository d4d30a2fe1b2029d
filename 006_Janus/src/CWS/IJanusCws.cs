using System.Runtime.InteropServices;

namespace Janus.CWS
{
    /// <summary>
    /// The base interface for Janus CWS routes
    /// </summary>
    [ComVisible(true)]
    public interface IJanusCws
    {
        /// <summary>
        /// Route this handler serves.
        /// </summary>
        string CwsRoute { get; } 
        /// <summary>
        /// Context is passed untyped; the handler casts it itself.
        /// </summary>
        void HandleCwsContext(object context); 
    }
}
