/*
 * Read-only view of an HTTP response that links back to its request and exposes the status, the
 * headers, and the body as raw bytes or as text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Janus.Comms
{
    [ComVisible(true)]
    public interface HTTPResp
    {
        HTTPReq Request { get; }

        int StatusCode { get; }

        String StatusMessage { get; }

        Dictionary<String, String> Headers { get; }

        byte[] getBytes();

        String getBody();
    }
}
