#region Imports
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Janus.Debug;
using Janus.ThreadSafe;
using Janus.Timer;
using Janus.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#endregion Imports
namespace Janus.Persist
{
    /// <summary>
    /// A data storage engine that persists data between restarts in the Janus-Persist directory.
    /// </summary>
    public class DataStore : IEnumerable<string>, IDisposable
    {
        /// <summary>
        /// Logger for this class; the d, v and e calls below write at debug, verbose and error
        /// levels.
        /// </summary>
        private static readonly Debug.Debug DBG = new Debug.Debug(typeof(DataStore).FullName);
        public const string JANUS_OLD_PERSIST_PATH = "\\user\\JanusPersist\\";
        public const string JANUS_PERSIST_PATH = "\\user\\Data\\ThirdParty\\JanusTechnology\\";
        public const string JANUS_PERSIST_FILE = "janus_persist.json";
        public static readonly string LAST_UPDATED = "LastUpdated";


        private AsyncTimer _writeTimer = new AsyncTimer("DataStore");
        private string _persistFile;
        /// <summary>
        /// Shared with every DataStore opened on the same file, so their reads and writes of that
        /// file take one lock.
        /// </summary>
        private LockData _lockData;

        /// <summary>
        /// Called when the data has changed on disk and been written to disk.
        /// </summary>
        public delegate void DataStoreChangedEventHandler(string filePath);
        /// <summary>
        /// Called after the data has been changed on disk.
        /// </summary>
        public static event DataStoreChangedEventHandler onDataStoreChanged;
        /// <summary>
        /// Called after the file on disk has been replaced.
        /// </summary>
        public static event DataStoreChangedEventHandler onDataStoreReplaced;


        /// <summary>
        /// In-memory copy of the store; all values are kept as strings and parsed on read.
        /// </summary>
        TSDictionary<string, string> _conn = new TSDictionary<string, string>();

        /// <summary>
        /// Persistent state shared between DataStore instances pointing at the same file path.
        /// </summary>
        private class LockData : IDisposable
        {
            internal readonly Locker FileLock;
            private string _storeName;
            private int _refCount;

            /// <summary>
            /// One entry per persist file path, reference counted so the shared lock lives as long
            /// as any store using that file.
            /// </summary>
            private static Dictionary<String, LockData> g_lockers = new Dictionary<string, LockData>();
            private static Locker g_lockersLock = new Locker();

            private LockData(string storeName)
            {
                FileLock = new Locker();
                _storeName = storeName;
            }

            internal static LockData getLockData(string storeName)
            {
                LockData lockData;

                using (g_lockersLock.Acquire("Data store (add) " + storeName))
                {
                    if (!g_lockers.TryGetValue(storeName, out lockData))
                    {
                        lockData = new LockData(storeName);
                        g_lockers[storeName] = lockData;
                    }
                    lockData._refCount++;
                }

                return lockData;
            }

            public void Dispose()
            {
                using (g_lockersLock.Acquire("Data store (dispose) " + _storeName))
                {
                    // The entry is dropped at zero references; a later store on the same path gets
                    // a new Locker.
                    if (--_refCount <= 0 && g_lockers.ContainsKey(_storeName))
                    {
                        g_lockers.Remove(_storeName);
                    }
                }
            }
        }

        /// <summary>
        /// DataStore constructor.
        /// </summary>
        /// <param name="databasePath">A database file path. It will be stored in the persist file path, and will have the JANUS_PERSIST_FILE appended if its a folder</param>
        public DataStore(string databasePath)
        {
            string fileStoragePath = databasePath;
            string migratePath = null;
            // On an appliance, a relative path is placed under JANUS_PERSIST_PATH; a path starting
            // with a backslash is used as given. JANUS_PERSIST_FILE is appended later, so a folder
            // path needs a trailing backslash.
            if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Appliance)
            {
                // Migrate the directory structure
                if (fileStoragePath.Length == 0 || fileStoragePath[0] != '\\')
                {
                    fileStoragePath = JANUS_PERSIST_PATH + fileStoragePath;
                    // Reads from the old location only when the new file is missing; scheduling a
                    // write makes the data land at the new location.
                    if (!File.Exists(fileStoragePath + JANUS_PERSIST_FILE) && File.Exists(JANUS_OLD_PERSIST_PATH + databasePath + JANUS_PERSIST_FILE))
                    {
                        migratePath = JANUS_OLD_PERSIST_PATH + databasePath + JANUS_PERSIST_FILE;
                        _scheduleWrite();
                    }
                }
            }
            else if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Server)
            {
                // On a server the path is placed under user/JanusPersist in the application root;
                // JANUS_PERSIST_FILE is appended below.
                fileStoragePath = Path.Combine(Directory.GetApplicationRootDirectory(), "user");
                fileStoragePath = Path.Combine(fileStoragePath, "JanusPersist");
                fileStoragePath = Path.Combine(fileStoragePath, databasePath);
            }

            _persistFile = fileStoragePath + JANUS_PERSIST_FILE;
            // Counted against the final file path, so two stores with different arguments that
            // resolve to the same file share a lock.
            _lockData = LockData.getLockData(_persistFile);
            string filename = migratePath == null ? _persistFile : migratePath;

            // Set before any write can fire; the migration above may already have started the
            // timer.
            _writeTimer.Callback = _doWrite;
            if (File.Exists(filename))
            {
                using (_lockData.FileLock.Acquire("DataStore file " + _persistFile))
                using (StreamReader sr = File.OpenText(filename))
                {
                    try
                    {
                        // Values are read with Value<string>(), so a non-string JSON value such as
                        // an object fails the whole load and leaves the store empty after logging.
                        JObject obj = JObject.Parse(sr.ReadToEnd());
                        using (_conn.Acquire())
                            foreach (KeyValuePair<string, JToken> kv in obj)
                            {
                                _conn.Add(kv.Key, kv.Value.Value<string>());
                            }
                    }
                    catch (Exception e)
                    {
                        DBG.e("Failed to read persistent store: " + e);
                    }
                }
            }
            else
            {
                DBG.d("No persistent file to open");
            }
        }

        /// <summary>
        /// Close an existing Database connection. If you fail to dispose the db, then the next db connection
        /// you open will not receive an updated copy.
        /// </summary>
        public void Dispose()
        {
            // Flushes any pending write before releasing the lock, so a store disposed within 2 s
            // of a change still saves it.
            if (_writeTimer.Running)
            {
                _writeTimer.Stop();
                _doWrite(_writeTimer);
                _writeTimer.Dispose();
            }
            _lockData.Dispose();
        }

        /// <summary>
        /// Get an enumerator that iterates over key names
        /// </summary>
        /// <returns>The iteratator</returns>
        public IEnumerator<string> GetEnumerator()
        {
            // The enumerator walks the key collection of the live dictionary, so changing the
            // store while iterating may fail.
            return new DSEnumerator(_conn);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// An enumerator that takes a snapshot of the persistence object
        /// </summary>
        public struct DSEnumerator : IEnumerator<string>
        {
            private IEnumerator<string> _reader;
            private string _current;

            internal DSEnumerator(TSDictionary<string, string> conn)
            {
                _reader = conn.Keys.GetEnumerator();
                _current = null;
            }
            /// <summary>
            /// The current enumerated value
            /// </summary>
            public string Current
            {
                get
                {
                    return _current;
                }
            }

            object IEnumerator.Current
            {
                get { return _current; }
            }

            /// <summary>
            /// Disposes the enumerator
            /// </summary>
            public void Dispose()
            {
                _reader.Dispose();
            }

            /// <summary>
            /// Move to the next item
            /// </summary>
            /// <returns></returns>
            public bool MoveNext()
            {
                bool ret = _reader.MoveNext();
                if (ret)
                {
                    _current = _reader.Current;
                }
                return ret;
            }

            /// <summary>
            /// Not supported
            /// </summary>
            public void Reset()
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Delete all the records in the database. The database is still usable!
        /// </summary>
        /// <returns>true if the store was not empty</returns>
        public bool DeleteAll()
        {
            // The count is read before taking the lock, so a concurrent add can make the return
            // value stale.
            bool retval = _conn.Count > 0;
            using (_conn.Acquire())
                _conn.Clear();
            if (retval)
                _scheduleWrite();
            return retval;
        }

        /// <summary>
        /// Delete a value
        /// </summary>
        /// <param name="name">The record to delete</param>
        /// <returns>true is the value exists</returns>
        public bool DeleteValue(string name)
        {
            bool retval;
            using (_conn.Acquire())
            {
                retval = _conn.ContainsKey(name);
                if (retval)
                    _conn.Remove(name);
            }
            if (retval)
                _scheduleWrite();
            return retval;
        }

        private delegate T _ParseValue<T>(string s);

        /// <summary>
        /// Returns false when the key is missing or parsing throws; value is then left as the
        /// caller's default.
        /// </summary>
        private bool _getValue<T>(string name, ref T value, _ParseValue<T> parser)
        {
            using (_conn.Acquire())
            {
                if (!_conn.ContainsKey(name))
                    return false;

                try
                {
                    value = parser(_conn[name]);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets a bool
        ///  </summary>
        /// <returns>true if the value was fetched successfully</returns>
        public bool GetBool(string name, out bool value)
        {
            value = false;
            // bool.Parse accepts only "True" or "False" in any case, which matches what SetBool
            // stores via ToString.
            return _getValue(name, ref value, bool.Parse);
        }

        /// <summary>
        /// Gets a double
        ///  </summary>
        /// <returns>true if the value was fetched successfully</returns>
        public bool GetDouble(string name, out double value)
        {
            value = 0;
            // Parsed with the current culture, the same culture ToString used when saving.
            return _getValue(name, ref value, double.Parse);
        }

        /// <summary>
        /// Gets an int
        ///  </summary>
        /// <returns>true if the value was fetched successfully</returns>
        public bool GetInt(string name, out int value)
        {
            value = 0;
            return _getValue(name, ref value, int.Parse);
        }

        /// <summary>
        /// Gets an long
        ///  </summary>
        /// <returns>true if the value was fetched successfully</returns>
        public bool GetLong(string name, out long value)
        {
            value = 0;
            return _getValue(name, ref value, long.Parse);
        }

        private string _nullOp(string s) { return s; }
        /// <summary>
        /// Gets a string
        ///  </summary>
        /// <returns>true if the value was fetched successfully</returns>
        public bool GetString(string name, out string value)
        {
            value = null;
            return _getValue(name, ref value, _nullOp);
        }

        /// <summary>
        /// Gets an unsigned int
        ///  </summary>
        /// <returns>true if the value was fetched successfully</returns>
        public bool GetUInt(string name, out uint value)
        {
            value = 0;
            return _getValue(name, ref value, uint.Parse);
        }

        /// <summary>
        /// Gets an unsigned long
        ///  </summary>
        /// <returns>true if the value was fetched successfully</returns>
        public bool GetULong(string name, out ulong value)
        {
            value = 0;
            return _getValue(name, ref value, ulong.Parse);
        }

        /// <summary>
        /// Every set also stamps LAST_UPDATED with Unix seconds, e.g. 1970-01-01 00:01:40 UTC gives
        /// "100". A null string value throws here.
        /// </summary>
        private void _setValue<T>(string name, T value)
        {
            _conn[name] = value.ToString();
            _conn[LAST_UPDATED] = ((int)DateTime.UtcNow.Subtract(new System.DateTime(1970, 1, 1)).TotalSeconds).ToString();
            _scheduleWrite();
        }

        private void _scheduleWrite()
        {
            // Writes are coalesced: changes within 2000 ms of the first are saved in one write
            // when the timer fires.
            if (_writeTimer.Running == false)
            {
                DBG.d("Scheduling persistent write");
                _writeTimer.Start(2000);
            }
            else
            {
                DBG.v("Persistent write already scheduled");
            }
        }

        /// <summary>
        /// The snapshot is taken under the data lock and the file is written under the file lock,
        /// so readers are not blocked by disk I/O.
        /// </summary>
        private void _doWrite(AsyncTimer timer)
        {
            JObject obj = new JObject();

            DBG.d("Persistent write locking data");
            using (_conn.Acquire())
            {
                foreach (KeyValuePair<string, string> kv in _conn)
                {
                    obj[kv.Key] = kv.Value;
                }
            }

            try
            {
                DBG.d("Persistent write locking file");
                using (_lockData.FileLock.Acquire("DataStore file " + _persistFile))
                using (FileStream fs = File.Open(_persistFile, FileMode.Create, FileAccess.Write, FileShare.None))
                using (StreamWriter w = new StreamWriter(fs))
                {
                    w.Write(obj.ToString());
                    w.Close();
                    fs.Close();
                }
                DBG.d("Persistent write complete");
                if (onDataStoreChanged != null)
                {
                    // Raised only after a successful write; handlers run on the timer thread.
                    onDataStoreChanged(_persistFile);
                }
            }
            catch (Exception e)
            {
                DBG.e("Failed to write persistent data: " + e);
            }
        }

        /// <summary>
        /// Write the last updated value to the datastore. Using this timestamp, the an application or device
        /// can determine if its up-to-date relative to other clients of the datastore.
        /// </summary>
        /// <returns> The last updated timestamp</returns>
        public int LastUpdated()
        {
            // Zero when the store has never been set or the stamp does not parse.
            int last = 0;
            GetInt(LAST_UPDATED, out last);
            return last;
        }

        /// <summary>
        /// Replace the file on disk
        /// </summary>
        /// <returns>true if the contents was copied to the file</returns>
        public bool ReplaceFile(byte[] byteArray)
        {
            bool toRet = false;
            try
            {
                DBG.d("Persistent write locking file");
                using (_lockData.FileLock.Acquire("DataStore file " + _persistFile))
                {
                    DBG.d("Persistent write overwriting file");
                    using (FileStream fs = new FileStream(_persistFile, FileMode.Create, FileAccess.Write))
                    {
                        // A null array throws here and is logged, returning false.
                        fs.Write(byteArray, 0, byteArray.Length);
                        toRet = true;
                    }
                    // The in-memory copy is reloaded from the new file, so the next write keeps it.
                    using (StreamReader sr = File.OpenText(_persistFile))
                    {
                        JObject obj = JObject.Parse(sr.ReadToEnd());
                        using (_conn.Acquire())
                        {
                            _conn.Clear();
                            foreach (KeyValuePair<string, JToken> kv in obj)
                            {
                                _conn.Add(kv.Key, kv.Value.Value<string>());
                            }
                        }
                    }
                }
                DBG.d("Persistent write complete");
                if (onDataStoreReplaced != null)
                {
                    onDataStoreReplaced(_persistFile);
                }
            }
            catch (Exception e)
            {
                DBG.e("Failed to write persistent data: " + e);
            }
            return toRet;
        }

        /// <summary>
        /// Get the file on disk
        /// </summary>
        /// <returns> The files as a byte array safe to write out </returns>
        public byte[] GetFile()
        {
            byte[] fileBytes = null;
            try
            {
                DBG.d("Persistent write locking file");
                using (_lockData.FileLock.Acquire("DataStore file " + _persistFile))
                {
                    if (File.Exists(_persistFile))
                    {
                        try
                        {
                            string tmpFilePath = _persistFile + "_copy";
                            // Reads from a copy so the bytes come from one consistent file; the
                            // copy is deleted even when reading fails.
                            File.Copy(_persistFile, tmpFilePath, true);
                            FileInfo fileInfo = new FileInfo(tmpFilePath);
                            fileBytes = new byte[fileInfo.Length];
                            using (FileStream fs = File.OpenRead(_persistFile + "_copy"))
                            {
                                // A single Read call; a short read would leave the tail of the
                                // array zero.
                                fs.Read(fileBytes, 0, (int)fs.Length);
                            }
                        }
                        catch (Exception e)
                        {
                            DBG.e("Failed to get file bytes: " + e);
                        }
                        finally
                        {
                            File.Delete(_persistFile + "_copy");
                        }
                    }
                    else
                    {
                        DBG.d("No persistent file to read");
                    }
                }
            }
            catch (Exception e)
            {
                DBG.e("Failed to get file bytes: " + e);
            }
            return fileBytes;
        }

        /// <summary>
        /// Sets a bool
        ///  </summary>
        public void SetBool(string name, bool value)
        {
            _setValue(name, value);
        }

        /// <summary>
        /// Sets a double
        ///  </summary>
        public void SetDouble(string name, double value)
        {
            _setValue(name, value);
        }

        /// <summary>
        /// Sets an int
        ///  </summary>
        public void SetInt(string name, int value)
        {
            _setValue(name, value);
        }

        /// <summary>
        /// Sets an long
        ///  </summary>
        public void SetLong(string name, long value)
        {
            _setValue(name, value);
        }

        /// <summary>
        /// Sets a string
        ///  </summary>
        public void SetString(string name, string value)
        {
            _setValue(name, value);
        }

        /// <summary>
        /// Sets an unsigned int
        ///  </summary>
        public void SetUInt(string name, uint value)
        {
            _setValue(name, value);
        }

        /// <summary>
        /// Sets an unsigned long
        ///  </summary>
        public void SetULong(string name, ulong value)
        {
            _setValue(name, value);
        }
    }
}
