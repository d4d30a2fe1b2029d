/*
 * Outgoing HTTP request abstraction whose URL can be read back, while the method, body, content
 * type and headers are write-only, with the body settable either as bytes or as a string.
 */
using System.Runtime.InteropServices;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms 
{
    [ComVisible(true)]
    public interface ICrestronClientRequest {
        UrlParser Url { get; set; }
        string RequestType { set; }
        byte[] ContentBytes { set; }
        string ContentString { set; }
        string ContentType { set; }

        void SetHeaderValue(string key, string value);
    }
}
