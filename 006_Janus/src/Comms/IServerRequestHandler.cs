/*
 * Contract for objects that handle an incoming HTTP server request event.
 */
using System.Runtime.InteropServices;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms 
{
    [ComVisible(true)]
    public interface IServerRequestHandler 
    {
        void HandleResponse(OnHttpRequestArgs e);
    }
}
