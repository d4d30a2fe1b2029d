/*
 * Read-only HTTP response abstraction exposing the status code, the first header and the body as
 * bytes or text, and filling a dictionary the caller passes in with the headers.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Janus.Comms
{
    [ComVisible(true)]
    public interface ICrestronClientResponse
    {
        int Code { get; }

        string FirstHeader { get; }

        byte[] ContentBytes { get; }

        string ContentString { get; }

        void GetHeaders(Dictionary<string, string> outHeaders);
    }
}
