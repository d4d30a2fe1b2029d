using System;

namespace Janus.Debug
{
    /*! \brief Exception log entry
     *
     *  
     */
    [System.Runtime.InteropServices.ComVisible(true)]
    public struct ExceptionLogEntry
    {
        DateTime Ts;
        Exception Ex;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ex">Exception instance</param>
        public ExceptionLogEntry(Exception ex)
        {
            Ex = ex;
            // The time is taken when the entry is constructed, not when the exception was thrown,
            // and it is local time.
            Ts = DateTime.Now;
        }

        /// <summary>
        /// overrides the ToString
        /// </summary>
        public override string ToString()
        {
            // Formats as "timestamp: exception", using the default DateTime formatting and the
            // exception's full ToString.
            return string.Format("{0}: {1})", Ts, Ex);
        }
    }
}
