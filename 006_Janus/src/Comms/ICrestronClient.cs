/*
 * Internal wrapper over an HTTP client: callers set credentials, agent, accept and timeout through
 * write-only properties, create a request with NewRequest, then pass it to Dispatch to get a
 * response.
 */
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
    internal interface ICrestronClient
    {
        string UserName { set; }
        string Password { set; }
        string UserAgent { set; }
        bool KeepAlive { set; }
        string Accept { set; }
        int Timeout { set; }
        bool TimeoutEnabled { set; }

        ICrestronClientRequest NewRequest();

        ICrestronClientResponse Dispatch(ICrestronClientRequest request);
    }
}
