/*
 * Carries an HTTPCommsResponse together with the underlying exception that caused an HTTP failure.
 */
using System;
using Crestron.SimplSharp;
using Janus.Comms;
using Janus.Debug;
using Janus.Utils;

namespace Janus.Comms
{
    class HTTPCommsException : Exception
    {
        public HTTPCommsResponse Response { get; private set; }
        /// <summary>
        /// A null innerException throws here, since its Message is read before the body runs.
        /// </summary>
        public HTTPCommsException(HTTPCommsResponse response, Exception innerException) : base(innerException.Message, innerException)
        {
            Response = response ;
        }
    }
}
