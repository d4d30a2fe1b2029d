using System;
using System.Collections.Generic;

namespace Janus.Debug 
{
	/// <summary>
	/// Details for an exception.
	/// </summary>
	public struct ExceptionLogEntry
	{
        /// <summary>
        /// Local time of capture, set in the constructor.
        /// </summary>
        private DateTime Ts;
        private Exception Ex;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ex">The exception we're caching</param>
        public ExceptionLogEntry(Exception ex)
        {
            Ex = ex;
            Ts = DateTime.Now;
        }

        /// <summary>
        /// Display routine
        /// </summary>
        /// <returns></returns>
        override public string ToString()
        {
            // The output ends with a ')' that has no opening bracket.
            return string.Format("{0}: {1})", Ts, Ex);
        }
	}

	/// <summary>
	/// Status of the debugger.
	/// This class is required to tell the world which categories turned on.
	/// </summary>
	public class DebugStatus
	{
		/// <summary>
		/// Maximum Debug Log Length in characters.
		/// </summary>
		public uint MaxLength;
		/// <summary>
		/// Debug level.
		/// </summary>
		public uint Level;

		/// <summary>
		/// Is printing enabled.
		/// </summary>
		public bool PrintOn;
		/// <summary>
		/// Is rolling trace enabled.
		/// </summary>
		public bool RollingTraceOn;
		/// <summary>
		/// Should categories be shown.
		/// </summary>
		public bool ShowCategoryOn;
		/// <summary>
		/// Flag whether the debug settings should be saved to a file.
		/// </summary>
		public bool PersistOn;

		public string SubSystemPattern;
		/// <summary>
		/// Subsystem name mapped to its level: -1 follows the debug level, -2 is off.
		/// </summary>
		public Dictionary<string, int> SubSystems;

		/// <summary>
		/// Latest error.
		/// </summary>
		public string Error;
		/// <summary>
		/// Last response string.
		/// </summary>
		public string Response;

		/// <summary>
		/// Module driver version
		/// </summary>
		public string DriverVersion;
	}
}
