/*
 * Describes one HTTP request (method, URL, optional headers, and a body as text or bytes) that
 * callers build and can clone before adjusting the headers for a particular send.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;					// For Basic SIMPL# Classes
using Crestron.SimplSharp.CrestronSockets;	// For Crestron Socket Classes

namespace Janus.Comms
{
    public class HTTPReq
    {
        public const String GET = "GET";
        public const String POST = "POST";
        public const String PUT = "PUT";
        public const String DELETE = "DELETE";
        public String Url { get; set; }
        public String Method { get; set; }
        public Dictionary<String, String> Headers { get; set; }
        public byte[] Bytes { get; set; }
        public string Body { get; set; }
        public HTTPReq()
        {
        }

        public HTTPReq(string method, string url) : this(method, url, null)
        {
        }

        public HTTPReq(string method, string url, Dictionary<string, string> headers)
        {
            Url = url;
            Method = method;
            Headers = headers;
        }

        /// <summary>
        /// This is a shallow copy via MemberwiseClone, but the copy gets its own Headers
        /// dictionary, so editing the copy's headers leaves this request's headers untouched; a
        /// null Headers becomes an empty dictionary in the copy.
        /// </summary>
        public HTTPReq Copy()
        {
            HTTPReq copy = (HTTPReq)MemberwiseClone();
            if (Headers == null)
            {
                copy.Headers = new Dictionary<string, string>();
            }
            else
            {
                copy.Headers = new Dictionary<string, string>(Headers);
            }
            return copy;
        }

        public override string ToString()
        {
            // Appends the method and URL to the type name for logging.
            return base.ToString() + " " + Method + " " + Url;
        }
    }
}
