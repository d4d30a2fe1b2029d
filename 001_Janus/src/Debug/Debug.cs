/*
 * Provides levelled, subsystem-filtered logging with console printing, an in-memory rolling trace,
 * optional persistence across restarts, and a text command interface. All settings live in one
 * static DebugStatus shared by every Debug instance; an instance adds only its own prefix and
 * subsystem name. A call goes from msg to _wanted, which picks a custom logger and looks up the
 * subsystem's level, then to _log, which adds the prefix and level tag and truncates. From there
 * it goes to _plog, which prints and appends to the rolling trace, and finally to GenerateOutput,
 * which feeds the loggers, the Crestron console, the broadcaster and any captured command output.
 * Subsystem pattern strings are compiled into regex pairs, and the resulting level is cached per
 * subsystem name.
 */
namespace Janus.Debug
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;

	using Crestron.SimplSharp;
	using Crestron.SimplSharp.CrestronIO;
	using Crestron.SimplSharp.CrestronXmlLinq;
	using Crestron.SimplSharp.WebScripting;
	using Crestron.SimplSharp.Net.Http;
	using Janus.Persist;

	using Newtonsoft.Json;

	using Janus.ProjectInfo;
	using Janus.ThreadSafe;
	using Janus.Utils;

	/// <summary>
	/// Instances are cheap: they carry only a prefix and a subsystem name, and all state and
	/// configuration are static.
	/// </summary>
	public class Debug
	{
		/// <summary>
		/// A message passes when its level is at or below the effective level, so 0 is the most
		/// severe and 4 the most detailed.
		/// </summary>
		public const uint LEVEL_ERROR = 0;
		public const uint LEVEL_WARNING = 1;
		public const uint LEVEL_INFO = 2;
		public const uint LEVEL_DEBUG = 3;
		public const uint LEVEL_VERBOSE = 4;
		public const uint LEVEL_MAX = LEVEL_VERBOSE;

		/// <summary>
		/// Built with the parameterless constructor, so it is the instance that subscribes to the
		/// broadcaster's console commands.
		/// </summary>
		public static readonly Debug DBG = new Debug();

		/// <summary>
		/// Indexed by message level; msg clamps the level to LEVEL_MAX before _log, keeping the
		/// index within 0 to 4.
		/// </summary>
		private readonly string[] LEVEL_STR = {"E ", "W ", "I ", "D ", "V "};
		/// <summary>
		/// Matches any character other than tab, CR, LF or the printable range from space to tilde.
		/// </summary>
		private static readonly Regex BAD_STR_RE = new Regex("[^\t\r\n -~]");
		/// <summary>
		/// MATCH_SUBSYSTEMS yields the comma-separated entries. MATCH_SUBSYSTEM splits each entry
		/// into a name, an optional ':' or '=' and a value; for example, "net:3" gives "net", ":"
		/// and "3".
		/// </summary>
		private static readonly Regex MATCH_SUBSYSTEMS = new Regex ("[^,]+");
		private static readonly Regex MATCH_SUBSYSTEM = new Regex ("^([^:=]*)([:=]?)(.*)");
		
		/// <summary>
		/// Each handler may return a logger for the given Debug instance, or null to leave the
		/// choice to the next handler.
		/// </summary>
		public delegate Action<string> CustomLoggerCheck(Debug forDebug);

		private const uint DEFAULT_MAX_DEBUG_LENGTH = 10000;

		// STATUS

		private static DebugStatus _status = new DebugStatus() {
			Level = LEVEL_ERROR,
			MaxLength = DEFAULT_MAX_DEBUG_LENGTH,
			PrintOn = false,
			RollingTraceOn = false,
			ShowCategoryOn = false,
			PersistOn = false,
			SubSystemPattern = "*",
			SubSystems = new Dictionary<string, int>(),
			DriverVersion = ProjectInfo.ProgInfo.version
		};

		/// <summary>
		/// Level values are -2 for off, -1 for the global level, and 0 or more for an explicit
		/// level.
		/// </summary>
		private struct SubsysMatch
		{
			public Regex match;
			public int value;
			public SubsysMatch(string m, int v) {
				match = new Regex (m);
				value = v;
			}
		}

		/// <summary>
		/// True while printing or the rolling trace is on; it is the gate checked first by _wanted
		/// and binary.
		/// </summary>
		private static bool			_anyDebugWanted = false;

		private string				_prefix;
		private string				_subsystem;

		/// <summary>
		/// LogException trims this list so it never holds more than 100 entries.
		/// </summary>
		private static TSList<ExceptionLogEntry>			_exceptionLog = new TSList<ExceptionLogEntry>();
		private const string			RETRY_COUNT                   = "Retry Count";
		private const string			RETRY_LIMIT_EXCEEDED          = "Retry Limit Exceeded";
		/// <summary>
		/// Both counters start at 0 and only ever increase.
		/// </summary>
		private static TSDictionary<string, int>			_retryDetails = new TSDictionary <string, int> { { RETRY_COUNT, 0 }, { RETRY_LIMIT_EXCEEDED, 0 } };

		// SUBSYSTEM PATTERNS

		private static List<SubsysMatch> _subsystemPatterns = new List<SubsysMatch>();
		/// <summary>
		/// Guards replacement of _subsystemPatterns, while _subSystemsLock guards the per-name
		/// level cache in _status.SubSystems.
		/// </summary>
		private static Locker _subsystemPatternsLock  = new Locker ();
		private static Locker _subSystemsLock         = new Locker ();

		// DEBUG BROADCASTER
		private static DebugBroadcaster _debugBroadcaster;

		// PERSIST STORE

		private static string			_persistPath;
		/// <summary>
		/// Assigned only by SetPersistPath; while it is null, setPersist refuses and
		/// _updatePersistentStatus does nothing.
		/// </summary>
		private static DataStore		_persistStore;
		private static Locker			_lockPersistStore = new Locker();
		
		// ROLLING TRACE

		private const uint ROLLING_TRACE_BLOCK_SIZE = 1000;
		/// <summary>
		/// With the default size the trace keeps up to 50 × 1000 = 50,000 lines before the oldest
		/// block is reused.
		/// </summary>
		private const uint DEFAULT_ROLLING_TRACE_BLOCKS = 50;

		/// <summary>
		/// Read only when the trace is switched on, so a new rolling_trace_blocks value takes
		/// effect on the next setRollingTrace(true).
		/// </summary>
		private static uint							_rollingTraceBlocks = DEFAULT_ROLLING_TRACE_BLOCKS;
		/// <summary>
		/// Null while the trace is off, and _rtIndex is then uint.MaxValue, which dumpRollingTrace
		/// checks.
		/// </summary>
		private static List<string>[]		_rollingTrace = null;
		private static uint							_rtIndex = uint.MaxValue;
		private static Locker						_lockRollingTrace = new Locker();

		// Console
		private static StringBuilder				_consoleOutput = null;
		/// <summary>
		/// Guards the one command capture buffer, so only one ConsoleCommand runs at a time.
		/// </summary>
		private static Locker						_lockConsoleOutput = new Locker();

		// CUSTOM LOGGER
		private static Action<string>				_CustomLogger;
		/// <summary>
		/// Chosen again by _wanted on each call when check handlers exist, and used by
		/// GenerateOutput.
		/// </summary>
		private static Action<string>				_localCustomLogger;
		private static CustomLoggerCheck			_onCheckCustomLogger;

		public Action<string> CustomLogger
		{
			get { return _CustomLogger; }
			set { _CustomLogger = value; }
		}

		public CustomLoggerCheck OnCheckCustomLogger
		{
			get { return _onCheckCustomLogger; }
			set { _onCheckCustomLogger = value; }
		}

		public bool Enabled {
			get {
				return _status.PrintOn;
			}
		}

		public uint Level {
			get {
				return _status.Level;
			}
		}

		public string SubSystems {
			get {
				return _status.SubSystemPattern;
			}
		}
		
		/// <summary>
		/// Only the first call sets the path; a later different path is logged as an error, and the
		/// same path only as a warning. The store name comes from the URL path with '/' turned into
		/// '_', so a path of "/x/y" gives "debugx_y" after "debug" is prefixed as "debug_x_y". A
		/// parse failure resets _persistPath so a later call can try again.
		/// </summary>
		public static void SetPersistPath(string path) {
			bool setPath = false;
			using (_lockPersistStore.Acquire ()) {
				if (_persistPath == null) {
					_persistPath = path;
					setPath = true;
				} else if (_persistPath != path) {
					DBG.e ("Inconsistent persist paths set: " + _persistPath + ", " + path);
				} else {
					DBG.w ("Persist path set more than once");
				}
			}

			if (setPath) {
				string persistUrl = null;
				
				try {
					UrlParser url = new UrlParser (path);
					persistUrl = url.Path.Replace ("/", "_");
				} catch (Exception ex) {
					DBG.e ("Failed to parse CWS path as a URL: " + path + " -> " + ex.ToString ());
					_persistPath = null;
				}

				if (persistUrl != null) {
					_persistStore = new DataStore ("debug" + persistUrl);
				
					string status;
					// With no saved status the current settings stay in place and persistence
					// stays off.
					if (!_persistStore.GetString ("status", out status)) {
						_status.PersistOn = false;
						return;
					}
				
					try {
						// The saved object replaces all of _status. The setters then reapply side
						// effects; their change branches do not fire, since the values are already
						// equal, but setRollingTrace still builds or clears the buffer and
						// recomputes _anyDebugWanted.
						DebugStatus debugStatus = JsonConvert.DeserializeObject<DebugStatus> (status);
						_status = debugStatus;
						_status.PersistOn = true;
					
						setLevel (_status.Level);
						setPrint (_status.PrintOn);
						setRollingTrace (_status.RollingTraceOn);
						_processSubSystemPatterns (_status.SubSystemPattern);

						string clients;
						if (_persistStore.GetString ("clients", out clients)) {
							// Restores the broadcaster's client list saved alongside the status.
							DebugBroadcastClients dc = JsonConvert.DeserializeObject<DebugBroadcastClients> (clients);
							DebugBroadcaster.Get ().ClientData = dc;
						}
					} catch (Exception e) {
						// By this point _status may already hold the loaded object; only PersistOn
						// is forced off.
						ConsoleOut ("Failed to deserialise persistent debug status: " + e.ToString ());
						_status.PersistOn = false;
					}
				}
			}
		}

		/// <summary>
		/// Only this constructor subscribes to the broadcaster's ConsoleCommand event; every
		/// construction adds another handler.
		/// </summary>
		public Debug()
		{
			_prefix = "";
			_subsystem = "";
			
			_debugBroadcaster = DebugBroadcaster.Get ();
			_debugBroadcaster.ConsoleCommand += _debugBroadcaster_ConsoleCommand;
		}

		void _debugBroadcaster_ConsoleCommand (object sender, DebugConsoleCommand e)
		{
			e.Output = ConsoleCommand(e.ConsoleCommand);
		}

		/// <summary>
		/// Logs under the given subsystem name with no prefix.
		/// </summary>
		public Debug(string subsystem)
		{
			_prefix = "";
			_subsystem = subsystem;
		}
		
		public Debug(object traceObject) : this (traceObject, false)
		{
		}

		/// <summary>
		/// The subsystem is the traced object's full type name; with showObjectId the prefix is
		/// ObjectID, for example "DataStore#0012AB34: ".
		/// </summary>
		public Debug(object traceObject, bool showObjectId)
		{
			if (showObjectId){
				_prefix = ObjectID (traceObject) + ": ";
			} else {
				_prefix = "";
			}
			_subsystem = traceObject.GetType ().FullName;
		}

		/**
		 * PRIVATE METHODS
		 */

		private static void _plog (string msgText, string id) {
			// When a block reaches 1000 lines the index moves on and wraps to 0 past the last
			// block, and that slot is replaced with a new list, discarding its older lines. With
			// 50 blocks, block 49 filling moves writing back to block 0.
			if (id == null) {
				id = "";
			}

			if (_status.PrintOn) {
				ConsoleOut (id + msgText);
			}

			using (_lockRollingTrace.Acquire ())
			if (null != _rollingTrace) {
				_rollingTrace [_rtIndex].Add (id + msgText);
				if (_rollingTrace [_rtIndex].Count >= ROLLING_TRACE_BLOCK_SIZE) {
					_rtIndex++;
					if (_rtIndex >= _rollingTrace.Length) {
						_rtIndex = 0;
					}
					_rollingTrace [_rtIndex] = new List<string> ();
				}
			}
		}

		/// <summary>
		/// The line is built as prefix, then "subsystem!" when ShowCategoryOn, then the level tag,
		/// then the text; the timestamp is kept apart so it is never truncated. A maxDebugLen of
		/// uint.MaxValue means use the status setting, and 0 means no limit. With a limit of 10, a
		/// 25-character line becomes its first 10 characters plus ".....".
		/// </summary>
		private void _log (
			string msgText, 
			string subsystem, 
			uint level, 
			uint maxDebugLen)
		{
			string id = System.DateTime.Now.ToString () + " ";
			msgText = _prefix + (_status.ShowCategoryOn ? subsystem + "!" : "") + LEVEL_STR[level] + msgText;
			
			if (maxDebugLen == uint.MaxValue) {
				maxDebugLen = _status.MaxLength;
			}
			
			if (maxDebugLen > 0 && msgText.Length > maxDebugLen) {
				msgText = msgText.Substring (0, (int)maxDebugLen) + ".....";
			}
			
			_plog (msgText, id);
		}
		
		/// <summary>
		/// Slots not yet written since the trace was switched on are null and are skipped.
		/// </summary>
		private static void _dumpRollingTraceBlock (uint i, Regex filter, bool stringOnly)
		{
			if (null != _rollingTrace[i]) {
				foreach (string s in _rollingTrace[i]) {
					if (null == filter || filter.IsMatch (s)) {
						Debug.GenerateOutput(s, stringOnly);
					}
				}
			}
		}

		/**
		 * PUBLIC METHODS
		 */

		public static void dumpRollingTrace(Regex filter)
		{
			dumpRollingTrace (filter, false);
		}

		/// <summary>
		/// Walks from the current block to the end of the array, then from the start up to the
		/// block before the current one. Each line is filtered by the regex when one is given; with
		/// stringOnly, lines go only to the command capture buffer.
		/// </summary>
		public static void dumpRollingTrace(Regex filter, bool stringOnly)
		{
			using (_lockRollingTrace.Acquire ())
			if (_rtIndex != uint.MaxValue) {
				for (uint i = _rtIndex; i < _rollingTrace.Length; i++) {
					_dumpRollingTraceBlock (i, filter, stringOnly);
				}
				for (uint i = 0; i < _rtIndex; i++) {
					_dumpRollingTraceBlock (i, filter, stringOnly);
				}
			}
		}

		public void binary (string header, byte[] data) {
			binary (header, data, "", LEVEL_DEBUG, _status.MaxLength);
		}

		public void binary (string header, byte[] data, string subsystem) {
			binary (header, data, subsystem, LEVEL_DEBUG, _status.MaxLength);
		}

		public void binary (string header, byte[] data, string subsystem, uint level) {
			binary (header, data, subsystem, level, _status.MaxLength);
		}

		/// <summary>
		/// _anyDebugWanted is checked first, so when nothing is logged no closure is made and no
		/// hex is built. Null data logs the header followed by "null".
		/// </summary>
		public void binary (string header, byte[] data, string subsystem, uint level, uint maxDebugLen) {
			
			if (_anyDebugWanted) {
				Func<string> dfunc = () => {
					return header + (data == null ? "null" : "") + hexify (data, maxDebugLen);
				};
				msg (dfunc, subsystem, level, maxDebugLen);
			}
		}

		public static string hexify (byte[] data) {
			return hexify (data, _status.MaxLength, " ");
		}

		public static string hexify (byte[] data, uint maxDebugLen) {
			return hexify (data, maxDebugLen, " ");
		}

		public static string hexify (byte[] data, string separator) {
			return hexify (data, _status.MaxLength, separator);
		}

		/// <summary>
		/// Each byte takes two hex digits plus the separator. With maxDebugLen 10 and separator "
		/// ", the unit is 3 and ceil(10/3) is 4. So 4 bytes print in full as "aa bb cc dd", while 5
		/// bytes are cut to 10/3 = 3 bytes, "aa bb cc". A limit of 0 means no limit. Non-empty data
		/// always yields at least its first byte.
		/// </summary>
		public static string hexify (byte[] data, uint maxDebugLen, string separator) {
			if (separator == null) { separator = ""; }
			int length = (data == null) ? 0 : data.Length;
			int unitLength = 2 + separator.Length;
	
			if (length == 0) {
				return "";
			}
				
			if (maxDebugLen > 0 && length > Math.Ceiling ((double)maxDebugLen / unitLength)) {
				length = (int)(maxDebugLen / unitLength);
			}

			StringBuilder hex = new StringBuilder (data [0].ToString ("x2"), length * unitLength);
			for (int i = 1; i < length; i++) {
				hex.Append (separator);
				hex.Append (data [i].ToString ("x2"));
			}

			return hex.ToString ();
		}

		/// <summary>
		/// If any character is outside the printable set, the whole string is returned as hex of
		/// its ASCII bytes, in which non-ASCII characters become 0x3f.
		/// </summary>
		public string SafeString (string str) {
			// Only https://en.wikipedia.org/wiki/ASCII#Printable_characters are printed
			// Other characters are printed as hex.
			if (BAD_STR_RE.IsMatch (str)) {
				return hexify (System.Text.Encoding.ASCII.GetBytes (str));
			}
			return str;
		}

		public void msg (string msgText)
		{
			msg (msgText, "", LEVEL_DEBUG, _status.MaxLength);
		}
		
		public void msg (string msgText, string subsystem)
		{
			msg (msgText, subsystem, LEVEL_DEBUG, _status.MaxLength);
		}
		
		public void msg (string msgText, uint level)
		{
			msg (msgText, "", level, _status.MaxLength);
		}
		
		public void msg (string msgText, string subsystem, uint level)
		{
			msg (msgText, subsystem, level, _status.MaxLength);
		}

		public void msg (Func<string> msgText)
		{
			msg (msgText, "", LEVEL_DEBUG, _status.MaxLength);
		}
		
		public void msg (Func<string> msgText, string subsystem)
		{
			msg (msgText, subsystem, LEVEL_DEBUG, _status.MaxLength);
		}
		
		public void msg (Func<string> msgText, uint level)
		{
			msg (msgText, "", level, _status.MaxLength);
		}
		
		public void msg (Func<string> msgText, string subsystem, uint level)
		{
			msg (msgText, subsystem, level, _status.MaxLength);
		}

		public void msg (Func<string> msgText, string subsystem, uint level, uint maxDebugLen)
		{
			msg ((object)msgText, subsystem, level, maxDebugLen);
		}

		/// <summary>
		/// The instance subsystem and the call's subsystem are joined with '.' only when both are
		/// non-empty; for example, "Janus.Persist.DataStore" and "io" give
		/// "Janus.Persist.DataStore.io". A Func message is evaluated only once the message is
		/// wanted. The level is clamped after the check, so with "net:9" a level-7 message passes
		/// and is tagged "V ".
		/// </summary>
		public void msg (object msgText, string subsystem, uint level, uint maxDebugLen)
		{
			if (this._subsystem.Length > 0 && subsystem.Length > 0) {
				subsystem = this._subsystem + "." + subsystem;
			} else {
				subsystem = this._subsystem + subsystem;
			}

			if (_wanted (subsystem, level, maxDebugLen)) {
				if (level > LEVEL_MAX) {
					level = LEVEL_MAX;
				}
				if (msgText is Func<string>) {
					msgText = ((Func<string>)msgText) ();
				}
				_log ((string)msgText, subsystem, level, maxDebugLen);
			}
		}

		/// <summary>
		/// When check handlers exist, the first non-null logger they return is used. Having a
		/// logger while printing is off sets the level to INFO and switches printing on. Having
		/// none while printing is on switches printing off. The subsystem's cached level is then
		/// used, with -1 meaning the global level and any negative result meaning off.
		/// </summary>
		private bool _wanted (string subsystem, uint level, uint maxDebugLen)
		{
			if (_onCheckCustomLogger != null) {
				_localCustomLogger = null;
				foreach (CustomLoggerCheck d in _onCheckCustomLogger.GetInvocationList ()) {
					_localCustomLogger = d (this);
					if (_localCustomLogger != null) {
						break;
					}
				}
				if (_localCustomLogger == null && _status.PrintOn) {
					Debug.setPrint (false);
				} else if (_localCustomLogger != null && !_status.PrintOn) {
					Debug.setLevel (LEVEL_INFO);
					if (_subsystemPatterns.Count == 0) {
						_processSubSystemPatterns (_status.SubSystemPattern);
					}
					Debug.setPrint (true);
				}
			}
			bool wanted = _anyDebugWanted;
			if (wanted) {
				// Patterns are parsed lazily, so the default pattern applies when printing or the
				// trace was switched on from code before any command.
				if (_subsystemPatterns.Count == 0) {
					_processSubSystemPatterns (_status.SubSystemPattern);
				}
				int subsystemLevel;
				using (_subSystemsLock.Acquire ()) {
					if (!_status.SubSystems.ContainsKey (subsystem)) {
						_initSubsystem (subsystem);
					}
					subsystemLevel = _status.SubSystems[subsystem];
				}
				if (subsystemLevel == -1) {
					subsystemLevel = (int)_status.Level;
				}
				wanted = subsystemLevel >= 0 && level <= subsystemLevel;
			}
			return wanted;
		}

		public void e (string msgText)
		{
			msg (msgText, "", LEVEL_ERROR, _status.MaxLength);
		}
		
		public void e (string msgText, string subsystem)
		{
			msg (msgText, subsystem, LEVEL_ERROR, _status.MaxLength);
		}

		public void e (string msgText, string subsystem, uint maxDebugLen)
		{
			msg (msgText, subsystem, LEVEL_ERROR, maxDebugLen);
		}

		public void e (Func<string> msgText)
		{
			msg (msgText, "", LEVEL_ERROR, _status.MaxLength);
		}
		
		public void e (Func<string> msgText, string subsystem)
		{
			msg (msgText, subsystem, LEVEL_ERROR, _status.MaxLength);
		}

		public void e (Func<string> msgText, string subsystem, uint maxDebugLen)
		{
			msg (msgText, subsystem, LEVEL_ERROR, maxDebugLen);
		}

		public void w (string msgText)
		{
			msg (msgText, "", LEVEL_WARNING, _status.MaxLength);
		}
		
		public void w (string msgText, string subsystem)
		{
			msg (msgText, subsystem, LEVEL_WARNING, _status.MaxLength);
		}

		public void w (string msgText, string subsystem, uint maxDebugLen)
		{
			msg (msgText, subsystem, LEVEL_WARNING, maxDebugLen);
		}

		public void w (Func<string> msgText)
		{
			msg (msgText, "", LEVEL_WARNING, _status.MaxLength);
		}
		
		public void w (Func<string> msgText, string subsystem)
		{
			msg (msgText, subsystem, LEVEL_WARNING, _status.MaxLength);
		}

		public void w (Func<string> msgText, string subsystem, uint maxDebugLen)
		{
			msg (msgText, subsystem, LEVEL_WARNING, maxDebugLen);
		}

		public void i (string msgText)
		{
			msg (msgText, "", LEVEL_INFO, _status.MaxLength);
		}
		
		public void i (string msgText, string subsystem)
		{
			msg (msgText, subsystem, LEVEL_INFO, _status.MaxLength);
		}

		public void i (string msgText, string subsystem, uint maxDebugLen)
		{
			msg (msgText, subsystem, LEVEL_INFO, maxDebugLen);
		}

		public void i (Func<string> msgText)
		{
			msg (msgText, "", LEVEL_INFO, _status.MaxLength);
		}
		
		public void i (Func<string> msgText, string subsystem)
		{
			msg (msgText, subsystem, LEVEL_INFO, _status.MaxLength);
		}

		public void i (Func<string> msgText, string subsystem, uint maxDebugLen)
		{
			msg (msgText, subsystem, LEVEL_INFO, maxDebugLen);
		}

		public void d (string msgText)
		{
			msg (msgText, "", LEVEL_DEBUG, _status.MaxLength);
		}
		
		public void d (string msgText, string subsystem)
		{
			msg (msgText, subsystem, LEVEL_DEBUG, _status.MaxLength);
		}

		public void d (string msgText, string subsystem, uint maxDebugLen)
		{
			msg (msgText, subsystem, LEVEL_DEBUG, maxDebugLen);
		}

		public void d (Func<string> msgText)
		{
			msg (msgText, "", LEVEL_DEBUG, _status.MaxLength);
		}
		
		public void d (Func<string> msgText, string subsystem)
		{
			msg (msgText, subsystem, LEVEL_DEBUG, _status.MaxLength);
		}

		public void d (Func<string> msgText, string subsystem, uint maxDebugLen)
		{
			msg (msgText, subsystem, LEVEL_DEBUG, maxDebugLen);
		}

		public void v (string msgText)
		{
			msg (msgText, "", LEVEL_VERBOSE, _status.MaxLength);
		}
		
		public void v (string msgText, string subsystem)
		{
			msg (msgText, subsystem, LEVEL_VERBOSE, _status.MaxLength);
		}

		public void v (string msgText, string subsystem, uint maxDebugLen)
		{
			msg (msgText, subsystem, LEVEL_VERBOSE, maxDebugLen);
		}

		public void v (Func<string> msgText)
		{
			msg (msgText, "", LEVEL_VERBOSE, _status.MaxLength);
		}
		
		public void v (Func<string> msgText, string subsystem)
		{
			msg (msgText, subsystem, LEVEL_VERBOSE, _status.MaxLength);
		}

		public void v (Func<string> msgText, string subsystem, uint maxDebugLen)
		{
			msg (msgText, subsystem, LEVEL_VERBOSE, maxDebugLen);
		}

		public void ebin (string header, byte[] data) {
			binary (header, data, "", LEVEL_ERROR, _status.MaxLength);
		}

		public void ebin (string header, byte[] data, string subsystem) {
			binary (header, data, subsystem, LEVEL_ERROR, _status.MaxLength);
		}

		public void ebin (string header, byte[] data, string subsystem, uint maxDebugLen) {
			binary (header, data, subsystem, LEVEL_ERROR, maxDebugLen);
		}

		public void wbin (string header, byte[] data) {
			binary (header, data, "", LEVEL_WARNING, _status.MaxLength);
		}

		public void wbin (string header, byte[] data, string subsystem) {
			binary (header, data, subsystem, LEVEL_WARNING, _status.MaxLength);
		}

		public void wbin (string header, byte[] data, string subsystem, uint maxDebugLen) {
			binary (header, data, subsystem, LEVEL_WARNING, maxDebugLen);
		}

		public void ibin (string header, byte[] data) {
			binary (header, data, "", LEVEL_INFO, _status.MaxLength);
		}

		public void ibin (string header, byte[] data, string subsystem) {
			binary (header, data, subsystem, LEVEL_INFO, _status.MaxLength);
		}

		public void ibin (string header, byte[] data, string subsystem, uint maxDebugLen) {
			binary (header, data, subsystem, LEVEL_INFO, maxDebugLen);
		}

		public void dbin (string header, byte[] data) {
			binary (header, data, "", LEVEL_DEBUG, _status.MaxLength);
		}

		public void dbin (string header, byte[] data, string subsystem) {
			binary (header, data, subsystem, LEVEL_DEBUG, _status.MaxLength);
		}

		public void dbin (string header, byte[] data, string subsystem, uint maxDebugLen) {
			binary (header, data, subsystem, LEVEL_DEBUG, maxDebugLen);
		}

		public void vbin (string header, byte[] data) {
			binary (header, data, "", LEVEL_VERBOSE, _status.MaxLength);
		}

		public void vbin (string header, byte[] data, string subsystem) {
			binary (header, data, subsystem, LEVEL_VERBOSE, _status.MaxLength);
		}

		public void vbin (string header, byte[] data, string subsystem, uint maxDebugLen) {
			binary (header, data, subsystem, LEVEL_VERBOSE, maxDebugLen);
		}

		/// <summary>
		/// Each call resets show_cat, max_debug and rolling_trace_blocks to their defaults, so any
		/// setting left out of the new string reverts. Entries with '=' set those options, for
		/// example "max_debug=500". "name" means the default level, "name:3" means level 3, and
		/// "-name" means off whatever value follows. Because the last match wins,
		/// "*,-net,net.http:4" gives level 4 for "net.http.x", off for "net.x", and default for
		/// anything else.
		/// </summary>
		private static void _processSubSystemPatterns(string patterns) {

			MatchCollection matches = MATCH_SUBSYSTEMS.Matches (patterns);

			using (_subsystemPatternsLock.Acquire("Debug Subsystem Patterns")) {

				_subsystemPatterns = new List<SubsysMatch> ();

				_status.ShowCategoryOn = false;
				_status.MaxLength = DEFAULT_MAX_DEBUG_LENGTH;
				_rollingTraceBlocks = DEFAULT_ROLLING_TRACE_BLOCKS;

				foreach (Match match in matches) {
					Match sp = MATCH_SUBSYSTEM.Match (match.ToString ());
					string subsys = sp.Groups [1].Value;
					string eqsym = sp.Groups [2].Value;
					int? level = Int.ParseOrNull (sp.Groups [3].Value);
					if (eqsym == "=") {
						if (subsys == "show_cat") {
							setShowCategory (level != null && level > 0);
						} else if (subsys == "max_debug") {
							setMaxDebugLength (level ?? (int)DEFAULT_MAX_DEBUG_LENGTH);
						} else if (subsys == "rolling_trace_blocks") {
							_rollingTraceBlocks = (uint)(level ?? (int)DEFAULT_ROLLING_TRACE_BLOCKS);
						}
					} else {
						int lev = level ?? -1;
						if (subsys.StartsWith ("-")) {
							subsys = subsys.Substring (1);
							lev = -2;
						}
						// The name is taken literally and "*" becomes ".*". Two regexes are added,
						// one matching the name exactly and one matching any child "name.xxx". For
						// example, "a.*" matches "a.b" and "a.b.c".
						subsys = Regex.Escape (subsys).Replace ("\\*", ".*");
						_subsystemPatterns.Add (new SubsysMatch ("^" + subsys + "$", lev));
						_subsystemPatterns.Add (new SubsysMatch ("^" + subsys + "\\.", lev));
					}
				}
			}

			// Every name already seen is evaluated again against the new patterns, so level
			// changes apply to existing subsystems at once.
			Dictionary<string, int> oldSubSystems = _status.SubSystems;
			using (_subSystemsLock.Acquire("Debug Subsystems")) {
				_status.SubSystems = new Dictionary<string, int> ();
				foreach (string subsys in oldSubSystems.Keys) {
					_initSubsystem(subsys);
				}
			}
		}

		/// <summary>
		/// Every pattern is tested and the last match sets the level; a name that matches none is
		/// stored as -2 (off). Any exception is logged and the whole lookup is repeated until the
		/// entry exists.
		/// </summary>
		private static void _initSubsystem(string subsystem) {

			bool retry;
			do {
				retry = false;
				try {
					int level = -2;
					foreach (SubsysMatch m in _subsystemPatterns) {
						if (m.match.IsMatch(subsystem)) {
							level = m.value;
						}
					}
					using (_subSystemsLock.Acquire("Debug Subsystems")) {
						_status.SubSystems[subsystem] = level;
					}

					retry = !_status.SubSystems.ContainsKey (subsystem);
				} catch (Exception ex) {
					Debug.LogException (ex);
					retry = true;
				}
			} while (retry);
		}

		/// <summary>
		/// Null or empty means "*". An unchanged string is neither parsed again nor saved.
		/// </summary>
		public static void setSubsystems(string subsystems) {

			if (subsystems == null || subsystems.Length == 0) {
				subsystems = "*";
			}

			if (_status.SubSystemPattern != subsystems) {
				_status.SubSystemPattern = subsystems;
				_processSubSystemPatterns(subsystems);
				_updatePersistentStatus ();
			}
		}

		/// <summary>
		/// No range check is made here; the level command limits input to 0 to 4.
		/// </summary>
		public static void setLevel (uint level) {

			if (_status.Level != level) {
				_status.Level = level;				
				_updatePersistentStatus ();
			}
		}

		public static void setPrint (bool doPrint) {
			setPrint (doPrint, false);
		}

		/// <summary>
		/// The version line is printed on every call with doPrint set and stringOnly false, even
		/// when printing was already on.
		/// </summary>
		public static void setPrint (bool doPrint, bool stringOnly) {

			if (_status.PrintOn != doPrint) {
				_status.PrintOn = doPrint;
				_anyDebugWanted = _status.PrintOn || (_rollingTrace != null);			
				_updatePersistentStatus ();
			}
			
			if (doPrint && (!stringOnly)) {
				PrintSoftwareVersion ();
			}

		}

		/// <summary>
		/// Turning persistence off deletes both saved keys, so the next start falls back to
		/// defaults.
		/// </summary>
		public static void setPersist (bool persist) {

			if (_persistStore == null) {
				ConsoleOut ("Unable to set persist over reboot - no persistent store");
				return;
			}

			_status.PersistOn = persist;

			if (_status.PersistOn) {
				_updatePersistentStatus ();
			} else {
				if (!_persistStore.DeleteValue ("status")) {
					ConsoleOut ("Failed to delete persistent debug status");
				}
				if (!_persistStore.DeleteValue ("clients")) {
					ConsoleOut ("Failed to delete persistent debug clients");
				}
			}
		}

		/// <summary>
		/// Switching on always allocates a new buffer of _rollingTraceBlocks slots, discarding any
		/// existing trace, even if the trace was already on.
		/// </summary>
		public static void setRollingTrace (bool doRollingTrace) {

			if (_status.RollingTraceOn != doRollingTrace) {
				_status.RollingTraceOn = doRollingTrace;
				_updatePersistentStatus ();
			}

			using (_lockRollingTrace.Acquire ())
			if (doRollingTrace) {
				_rollingTrace = new List<string>[_rollingTraceBlocks];
				_rollingTrace [0] = new List<string> ();
				_rtIndex = 0;
			} else {
				_rollingTrace = null;
				_rtIndex = uint.MaxValue;
			}
			
			_anyDebugWanted = _status.PrintOn || (_rollingTrace != null);
		}
		
		/// <summary>
		/// The int is cast to uint; the maxlength command rejects negative input before calling
		/// this.
		/// </summary>
		public static void setMaxDebugLength(int length) {
			if (_status.MaxLength != length) {
				_status.MaxLength = (uint)length;
				_updatePersistentStatus ();
			}
		}
		
		public static void setShowCategory(bool on) {
			if (on != _status.ShowCategoryOn) {
				_status.ShowCategoryOn = on;
				_updatePersistentStatus ();
			}
		}

		/// <summary>
		/// Saves the whole status and the broadcaster client list, but only when a store exists and
		/// PersistOn is set; errors are printed, not thrown.
		/// </summary>
		private static void _updatePersistentStatus () {

			try {
				if (_persistStore != null && _status.PersistOn) {
					_persistStore.SetString ("status", JsonConvert.SerializeObject (_status));
					_persistStore.SetString ("clients", JsonConvert.SerializeObject (DebugBroadcaster.Get ().ClientData));
				}
			} catch (Exception e) {
				ConsoleOut ("Failed to serialise persistent debug status: " + e.ToString ());
			}
		}

		public static void ConsoleOut(string msg) {
			GenerateOutput (msg, false);
		}

		/// <summary>
		/// With stringOnly the text goes only to the command capture buffer, which is non-null only
		/// while ConsoleCommand runs.
		/// </summary>
		public static void GenerateOutput(string msg, bool stringOnly) {
			if (!stringOnly) {
				if (_CustomLogger != null) {
					_CustomLogger (msg);
				} 
				if (_localCustomLogger != null) {
					_localCustomLogger (msg);
				} 
				CrestronConsole.PrintLine (msg);
				_debugBroadcaster.Send (msg);
			}
			if (_consoleOutput != null) {
				_consoleOutput.Append (msg).Append ("\r\n");
			}
		}

		/// <summary>
		/// In API mode the message is stored in _status.Error, which appears in the JSON reply, and
		/// the help text is never produced.
		/// </summary>
		public static void GenerateError(string errMsg, bool stringOnly, bool showHelp) {
			
			if (stringOnly) {
				_status.Error = errMsg;
			} else {
				Debug.ConsoleOut(errMsg);
				if (showHelp) {
					Debug.ConsoleOut ("Debug commands:");
					Debug.ConsoleOut ("debug level <0-4>");
					Debug.ConsoleOut ("debug maxlength <length>");
					Debug.ConsoleOut ("debug rolling <on|off|print>");
					Debug.ConsoleOut ("debug print <on|off>");
					Debug.ConsoleOut ("debug persist <on|off>");
					Debug.ConsoleOut ("debug showsubsystem <on|off>");
					Debug.ConsoleOut ("debug subsystems <subsystem-list>");
					Debug.ConsoleOut ("debug status");
					Debug.ConsoleOut ("debug exceptions");
					Debug.ConsoleOut ("debug retries");
				}
			}
		}

		public static void PrintSoftwareVersion()
		{
			Debug.ConsoleOut(string.Format("C# Software Version: {0}", ProjectInfo.ProgInfo.version));
		}
		

		/// <summary>
		/// The hash code is formatted as eight upper-case hex digits.
		/// </summary>
		public static string ObjectID(object obj)
		{
			return obj != null ? obj.GetType().Name + "#" + obj.GetHashCode().ToString("X8") : "null";
		}

		/// <summary>
		/// Removes the oldest entries down to 99 before adding, so at most 100 remain.
		/// </summary>
		public static void LogException(Exception ex)
		{
			DBG.d("Log Exception");
			while (_exceptionLog.Count > 99)
			{
				_exceptionLog.RemoveAt(0);
			}

			_exceptionLog.Add(new ExceptionLogEntry(ex));
		}

		public static void PrintExceptions()
		{
			PrintExceptions (false);
		}

		public static void PrintExceptions(bool stringOnly)
		{
			Debug.ConsoleOut("Exceptions count: " + _exceptionLog.Count);
			for (var i = 0; i < _exceptionLog.Count; i++)
			{
				Debug.GenerateOutput(string.Format("{0}: {1}", i,_exceptionLog[i]), stringOnly);
			}
		}

		public static void MsgRetried()
		{
			DBG.d("Message Retried");
			_retryDetails[RETRY_COUNT]++;
		}

		public static void RetryLimitExceeded()
		{
            DBG.d(RETRY_LIMIT_EXCEEDED);
            _retryDetails[RETRY_LIMIT_EXCEEDED]++;
		}

		public static void PrintRetryDetails()
		{
			PrintRetryDetails (false);
		}

		public static void PrintRetryDetails(bool stringOnly)
		{
			Debug.GenerateOutput("Retry Count: " + _retryDetails[RETRY_COUNT], stringOnly);
			Debug.GenerateOutput("Retry Limit Exceeded: " + _retryDetails[RETRY_LIMIT_EXCEEDED], stringOnly);
		}

		/// <summary>
		/// command[0] is the command word itself. With "api" as the second word, the first element
		/// is dropped so the words shift: ["debug","api","level","3"] becomes ["api","level","3"].
		/// Output is then captured only and returned as the JSON of _status with Response holding
		/// the text. A null command returns "".
		/// </summary>
		public static string ConsoleCommand(string[] command) {

			string output = "";
			if (command != null) {
				bool api = command.Length > 1 && command[1] == "api";
				string cmd = "";
				// The echo of the full command has a leading space before each word, and it is
				// used in the unrecognised-command errors.
				foreach (string s in command) { cmd += " " + s; }
				if (api) {
					command = command.Skip (1).ToArray ();
				} else {
					DBG.d ("Debug console command xxx: " + cmd);
				}

				// Patterns are parsed on first use so that the status listing and the level
				// lookups reflect the current pattern string.
				if (_subsystemPatterns.Count == 0) {
					_processSubSystemPatterns(_status.SubSystemPattern);
				}
			
				using (_lockConsoleOutput.Acquire("Debug Console")) {
					_consoleOutput = new StringBuilder ();
					_status.Error = null;
					_status.Response = "";

					// Two words are status-style queries, three words set an option, and any other
					// count is an error that shows the help.
					if (2 == command.Length) {
						if (command[1] == "status") {
							GenerateOutput("Debug level: " + _status.Level, api);
							GenerateOutput ("Max output length: " + _status.MaxLength, api);
							GenerateOutput ("Debug subsystem pattern: " + _status.SubSystemPattern, api);
							GenerateOutput ("Debug print: " + (_status.PrintOn ? "on" : "off"), api);
							GenerateOutput ("Rolling trace: " + ((_rollingTrace == null) ? "off" : "on"), api);
							GenerateOutput ("Persist over reboot: " + (_status.PersistOn ? "on" : "off"), api);
							GenerateOutput ("Show subsystem: " + (_status.ShowCategoryOn ? "on" : "off"), api);
							GenerateOutput ("Registered subsystems:",api);
							using (_subSystemsLock.Acquire ())
							foreach (KeyValuePair<string, int> pair in _status.SubSystems) {
								// Cached values of -2 print as off and -1 as default; other values
								// print as the number.
								GenerateOutput (	"  " + pair.Key + 
																": " + (pair.Value == -2 ? "off" : (pair.Value == -1 ? "default" : pair.Value.ToString ())),
																api);
							}
						} else if (command[1] == "jstatus") {
						} else if (command[1] == "exceptions") {
							Debug.PrintExceptions(api);
						} else if (command[1] == "retries") {
							Debug.PrintRetryDetails(api);
						} else {
							Debug.GenerateError ("Unrecognized command: " + cmd, api, true);
						}
					} else if (3 == command.Length) {
						if (command[1] == "level") {
							int? level = Int.ParseOrNull(command[2]);
							// Only 0 to 4 are accepted; text that does not parse as an int gives
							// null and is rejected.
							if (level == null || level < LEVEL_ERROR || level > LEVEL_MAX) {
								Debug.GenerateError ("debug level <0-4>", api, false);
							} else {
								Debug.setLevel((uint)level);
							}
						} else if (command[1] == "maxlength") {
							int? maxLen = Int.ParseOrNull(command[2]);
							if (maxLen == null || maxLen < 0) {
								Debug.GenerateError ("debug maxlength <length>", api, false);
							} else {
								Debug.setMaxDebugLength((int)maxLen);
							}
						} else if (command[1] == "rolling") {
							if (command[2] == "on" || command[2] == "off") {
								Debug.setRollingTrace(command[2] == "on");
							} else if (command[2] == "print") {
								// In API mode the trace goes only into the capture buffer and so
								// into Response.
								Debug.dumpRollingTrace(null, api);
							} else {
								Debug.GenerateError ("debug rolling <on|off|print>", api, false);
							}
						} else if (command[1] == "print") {
							if (command[2] == "on" || command[2] == "off") {
								Debug.setPrint(command[2] == "on", api);
							} else {
								Debug.GenerateError ("debug print <on|off>", api, false);
							}
						} else if (command[1] == "persist") {
							if (command[2] == "on" || command[2] == "off") {
								Debug.setPersist(command[2] == "on");
							} else {
								Debug.GenerateError ("debug persist <on|off>", api, false);
							}
						} else if (command[1] == "showsubsystem") {
							if (command[2] == "on" || command[2] == "off") {
								Debug.setShowCategory(command[2] == "on");
							} else {
								Debug.GenerateError ("debug showsubsystem <on|off>", api, false);
							}
						} else if (command[1] == "subsystems") {
							Debug.setSubsystems(command[2]);
						} else {
							Debug.GenerateError ("Unrecognized command: " + cmd, api, false);
						}
					} else {
						Debug.GenerateError ("Unrecognized command: " + cmd, api, true);
					}

					// Error and Response are cleared after serialising so they do not remain in
					// the shared status.
					output = _consoleOutput.ToString ();
					if (api) {
						_status.Response = output;
						output = JsonConvert.SerializeObject (_status);
						_status.Error = null;
						_status.Response = null;
					}
					_consoleOutput = null;
				}
			}

			return output;
		}

		/// <summary>
		/// Hands the CWS request to the broadcaster.
		/// </summary>
		public void BroadcastSetupFromContext(HttpCwsContext context) {
			_debugBroadcaster.ProcessRequest(context);
		}
	}
}
