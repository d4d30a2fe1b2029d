using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Janus.Comms;
using Janus.Debug;
using Janus.Utils;

namespace Janus.Comms
{
    /// <summary>
    /// A class to conatin all the information required to send and Http message incluing the header information and the message body.
    /// </summary>
    class HTTPMsg
    {
        public const String GET = "GET";
        public const String POST = "POST";
        public const String PUT = "PUT";
        public const String DELETE = "DELETE";
        public String Url { get; set; }
        public String Method { get; set; }
        public Dictionary<String, String> Headers { get; set; }
        public String Data { get; set; }

        /// <summary>
        /// Marked obsolete. New code builds an HTTPReq and sends it through MessageHandlerHTTP.
        /// </summary>
        [Obsolete("Please use HTTPReq and MessageHandlerHTTP instead")]
        public HTTPMsg()
        {
        }
    }
}
