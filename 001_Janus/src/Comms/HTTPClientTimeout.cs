/*
 * Pairs an HttpClient with a DateTime, so a caller can keep a client together with the moment it
 * is due to time out.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
    public struct HTTPClientTimeout
    {
        public DateTime Timeout { get; set; }
        public HttpClient Client { get; set; }

        /// <summary>
        /// Chaining to this() initialises the auto-property backing fields so the struct
        /// constructor may assign the properties.
        /// </summary>
        public HTTPClientTimeout(DateTime d, HttpClient c)
            : this()
        {
            this.Timeout = d;
            this.Client = c;
        }
    }
}
