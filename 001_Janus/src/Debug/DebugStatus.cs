using System;
using System.Linq;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Janus.Comms;
using Janus.Persist;
using Janus.Utils;
using Newtonsoft.Json;

namespace Janus.Debug
{
    /// <summary>
    /// An entry recording an exception and the time it was encountered.
    /// </summary>
    public struct ExceptionLogEntry
    {
        /// <summary>
        /// Local time at construction, not when the exception was thrown.
        /// </summary>
        private DateTime Ts;
        private Exception Ex;

        /// <summary>
        /// ExceptionLogEntry contructor
        /// </summary>
        /// <param name="ex">The exception</param>
        public ExceptionLogEntry(Exception ex)
        {
            Ex = ex;
            Ts = DateTime.Now;
        }

        /// <summary>
        /// ExceptionLogEntry debug logger
        /// </summary>
        /// <returns>The exception and time of the exception</returns>
        public override string ToString()
        {
            // The format has a stray closing parenthesis after the exception text, which appears
            // in every logged line.
            return String.Format("{0}: {1})", Ts, Ex);
        }
   }

    /// <summary>
    /// Type to repsent the response to a GetConfig() call. Mostly for internal use.
    /// </summary>
    public class DebugStatus
    {
        /// <summary>
        /// Max length of the JSON payload
        /// </summary>
        public uint MaxLength;
        /// <summary>
        /// Logging level
        /// </summary>
        public uint Level;
        /// <summary>
        /// True if console printing is on
        /// </summary>
        public bool PrintOn;
        /// <summary>
        /// True if another debugger may print
        /// </summary>
        public bool RollingTraceOn;
        /// <summary>
        /// True if output displays the category/subclass
        /// </summary>
        public bool ShowCategoryOn;
        /// <summary>
        /// True if settings should be writtent to persistent storage
        /// </summary>
        public bool PersistOn;
        /// <summary>
        /// Pattern used to enable logging only for matching log messages.
        /// </summary>
        public string SubSystemPattern;
        /// <summary>
        /// Mapping from active log classes to their logging levels.
        /// </summary>
        public Dictionary<string,int> SubSystems;
        /// <summary>
        /// Error text
        /// </summary>
        public string Error;
        /// <summary>
        /// Response text
        /// </summary>
        public string Response;
        /// <summary>
        /// Driver version
        /// </summary>
        public string DriverVersion;
    }
}
