/*
 * Keeps string key/value settings in a thread-safe dictionary loaded from a JSON file and written
 * back after a delay. Setters store the value's ToString text plus a LastUpdated stamp in seconds
 * since 1970 and start a 2000 ms timer, so changes inside that window share one write of the whole
 * dictionary under a per-file lock. Typed getters parse the stored text and return false on a
 * missing key or a parse failure. Stores opened on the same file share one lock through a
 * reference-counted registry, and ReplaceFile and GetFile exchange the raw file bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Janus.Timer;
using Janus.ThreadSafe;
using Janus.Utils;

namespace Janus.Persist {
using Debug = Janus.Debug.Debug;
public class DataStore : IEnumerable<string>, IDisposable {
    public const string JANUS_OLD_PERSIST_PATH = @"\user\JanusPersist\";
    public const string JANUS_PERSIST_PATH = @"\user\Data\ThirdParty\JanusTechnology\";
    public const string JANUS_PERSIST_FILE = @"janus_persist.json";
    private static readonly Debug DBG = new Debug(typeof(DataStore).FullName);
    /// <summary>
    /// One instance per persist file path, shared by every store on that path; the reference count
    /// tracks holders, and the last Dispose removes the entry from the registry and disposes the
    /// file lock.
    /// </summary>
    private class LockData : IDisposable {
        private static Dictionary<string, LockData> g_lockers = new Dictionary<string, LockData>();
        private static Locker g_lockersLock = new Locker("DataStoreLockers");
        private string _storeName = null;
        private int _refCount = 0;
        internal Locker FileLock { get; private set; }
        private LockData(string storeName) {
            this.FileLock = new Locker("DataStore " + storeName);
            this._storeName = storeName;
        }
        /// <summary>
        /// Example: two stores on one path take the count to 2; the first Dispose drops it to 1 and
        /// keeps the lock, and the second removes it.
        /// </summary>
        internal static LockData getLockData(string storeName) {
            LockData lockData;
            using (g_lockersLock.Acquire()) {
                if (!g_lockers.TryGetValue(storeName, out lockData)) {
                    lockData = new LockData(storeName);
                    g_lockers.Add(storeName, lockData);
                }
                lockData._refCount++;
            }
            return lockData;
        }
        public void Dispose() {
            bool released = false;
            using (g_lockersLock.Acquire()) {
                if (--this._refCount <= 0) {
                    released = true;
                    if (g_lockers.ContainsKey(this._storeName)) {
                        g_lockers.Remove(this._storeName);
                    }
                }
            }
            // The file lock is disposed outside the registry lock, after the entry has been
            // removed.
            if (released && this.FileLock != null) {
                this.FileLock.Dispose();
                this.FileLock = null;
            }
        }
    }
    /// <summary>
    /// Kept in the same dictionary as user keys, so it is enumerated and written with them, and
    /// every setter overwrites it, including a SetInt on this key.
    /// </summary>
    public static readonly string LAST_UPDATED = "LastUpdated";

    /// <summary>
    /// On an appliance, a relative path is placed under the persist folder. If only the
    /// old-location file exists, it is read from there once, and a write is scheduled so that the
    /// data is copied to the new location. On a server, the path is placed under user/JanusPersist.
    /// </summary>
    public DataStore(string databasePath) {
        string fullPath = databasePath;
        string finalPath = null;
        switch (CrestronEnvironment.DevicePlatform) {
            case eDevicePlatform.Appliance: {
                // A path that is empty or does not start with a backslash counts as relative; the
                // file name is appended directly, so a folder name needs its own trailing
                // separator.
                if (fullPath.Length == 0 || fullPath[0] != '\\') {
                    fullPath = JANUS_PERSIST_PATH + fullPath;
                    // Migration is only considered when no file exists at the new location.
                    if (!File.Exists(fullPath + JANUS_PERSIST_FILE)) {
                        if (File.Exists(JANUS_OLD_PERSIST_PATH + databasePath + JANUS_PERSIST_FILE)) {
                            finalPath = JANUS_OLD_PERSIST_PATH + databasePath + JANUS_PERSIST_FILE;
                            this._scheduleWrite();
                        }
                    }
                }
            } break;
            case eDevicePlatform.Server: {
                fullPath = Path.Combine(Directory.GetApplicationRootDirectory(), "user");
                fullPath = Path.Combine(fullPath, "JanusPersist");
                fullPath = Path.Combine(fullPath, databasePath);
            } break;
        }
        // On the server branch the path is placed under user/JanusPersist in the application root.
        this._persistFile = fullPath + JANUS_PERSIST_FILE;
        // The lock is keyed by the full file path, so stores opened on the same file share it.
        this._lockData = LockData.getLockData(this._persistFile);

        // Reads from the old location while migrating, otherwise from the new file.
        var filePath = finalPath != null ? finalPath : this._persistFile;

        this._writeTimer.Callback = this._doWrite;

        if (File.Exists(filePath)) {
            using (this._lockData.FileLock.Acquire()) {
                using (var str = File.OpenText(filePath)) {
                    try {
                        var json = JObject.Parse(str.ReadToEnd());
                        using (this._content.Acquire()) {
                            foreach (var kv in json) {
                                // Each JSON value is converted to a string, matching _doWrite,
                                // which stores every value as a string.
                                this._content.Add(kv.Key, kv.Value.Value<string>());
                            }
                        }
                        // Returns after a successful load; after a parse error the store keeps any
                        // keys added before the failure.
                        return;
                    } catch (Exception ex) {
                        DBG.e("Failed to read persistent store: " + ex?.ToString());
                    }
                }
            }
        } else {
            DBG.d("No persistent file to open");
        }
    }
    /// <summary>
    /// Returns 0 when the stamp was never set or cannot be parsed.
    /// </summary>
    public int LastUpdated() {
        int updated = 0;
        this.GetInt(LAST_UPDATED, out updated);
        return updated;
    }
    public delegate void DataStoreChangedEventHandler(string filePath);
    /// <summary>
    /// Static events fire for writes from every instance and pass the file path written.
    /// </summary>
    public static event DataStoreChangedEventHandler onDataStoreChanged;
    public static event DataStoreChangedEventHandler onDataStoreReplaced;
    /// <summary>
    /// Replaces the whole persist file with the given bytes and reloads the in-memory contents
    /// from it, so a pending or later write from this instance keeps the replacement.
    /// </summary>
    public bool ReplaceFile(byte[] byteArray) {
        bool returnVal = false;
        try {
            DBG.d("Persistent write locking file");
            using (this._lockData.FileLock.Acquire()) {
                DBG.d("Persistent write overwriting file");
                // FileMode.Create truncates any existing file before the new bytes are written.
                using (var str = new FileStream(this._persistFile, global::Crestron.SimplSharp.CrestronIO.FileMode.Create, global::Crestron.SimplSharp.CrestronIO.FileAccess.Write)) {
                    str.Write(byteArray, 0, byteArray.Length);
                    returnVal = true;
                }
                // The in-memory copy is reloaded from the new file, so the next write keeps it.
                using (var str = File.OpenText(this._persistFile)) {
                    var json = JObject.Parse(str.ReadToEnd());
                    using (this._content.Acquire()) {
                        this._content.Clear();
                        foreach (var kv in json) {
                            this._content.Add(kv.Key, kv.Value.Value<string>());
                        }
                    }
                }
            }
            DBG.d("Persistent write complete");
            // Raised only when both the write and the reload succeed; returnVal is already true
            // once the bytes are written, even if the reload then throws.
            if (DataStore.onDataStoreReplaced != null) {
                DataStore.onDataStoreReplaced(this._persistFile);
            }
        } catch (Exception ex) {
            DBG.e("Failed to write persistent data: " + ex?.ToString());
        }
        return returnVal;
    }
    /// <summary>
    /// Copies the file to a "_copy" sibling under the file lock, reads the bytes from that copy and
    /// deletes it; returns null when the file is missing or reading fails.
    /// </summary>
    public byte[] GetFile() {
        byte[] byteArray = default(byte[]);
        try {
            DBG.d("Persistent write locking file");
            using (this._lockData.FileLock.Acquire()) {
                if (File.Exists(this._persistFile)) {
                    try {
                        var fileToCopy = this._persistFile + "_copy";
                        File.Copy(this._persistFile, fileToCopy, true);
                        byteArray = new byte[new FileInfo(fileToCopy).Length];
                        using (var str = File.OpenRead(this._persistFile + "_copy")) {
                            str.Read(byteArray, 0, (int) str.Length);
                        }
                    } catch (Exception ex) {
                        DBG.e("Failed to get file bytes: " + ex?.ToString());
                    } finally {
                        File.Delete(this._persistFile + "_copy");
                    }
                } else {
                    DBG.d("No persistent file to read");
                }
            }
        } catch (Exception ex) {
            DBG.e("Failed to get file bytes: " + ex?.ToString());
        }

        return byteArray;
    }
    /// <summary>
    /// A pending write is flushed synchronously before the dictionary is disposed, so changes from
    /// the last two seconds reach the file.
    /// </summary>
    public void Dispose() {
        if (this._writeTimer.Running) {
            this._writeTimer.Stop();
            this._doWrite(this._writeTimer);
            this._writeTimer.Dispose();
        }
        if (this._content != null) {
            this._content.Dispose();
            this._content = null;
        }
        // Releases this store's reference to the shared file lock.
        this._lockData.Dispose();
    }
#region IEnumerator
    /// <summary>
    /// Walks the dictionary's keys; Current is null before the first MoveNext and keeps the last
    /// key after the end, and Reset is not supported.
    /// </summary>
    public struct DSEnumerator : IEnumerator<string> {
        private IEnumerator<string> _reader;
        private string _current;
        internal DSEnumerator(TSDictionary<string, string> conn) {
            using (var keys = conn.Keys) this._reader = keys.GetEnumerator();
            this._current = null;
        }

        public string Current => this._current;

        object IEnumerator.Current => this._current;

        public void Dispose() {
            this._reader.Dispose();
        }

        public bool MoveNext() {
            bool more = this._reader.MoveNext();
            if (more) {
                this._current = this._reader.Current;
            }
            return more;
        }

        public void Reset() {
            throw new NotSupportedException();
        }
    }

    public IEnumerator<string> GetEnumerator() {
        return new DSEnumerator(this._content);
    }

    IEnumerator IEnumerable.GetEnumerator() {
        return this.GetEnumerator();
    }
#endregion
#region "Data Store"
    private TSDictionary<string, string> _content = new TSDictionary<string, string>();
    private string _persistFile;
    private AsyncTimer _writeTimer = new AsyncTimer("DataStore");
    private LockData _lockData = null;

    /// <summary>
    /// Returns true only when there were entries, and schedules a write only then.
    /// </summary>
    public bool DeleteAll() {
        var isDirty = this._content.Count > 0;
        using (this._content.Acquire()) {
            this._content.Clear();
        }
        if (isDirty) {
            this._scheduleWrite();
        }
        return isDirty;
    }

    /// <summary>
    /// A missing key returns false and schedules no write.
    /// </summary>
    public bool DeleteValue(string name) {
        bool isDirty;
        using (this._content.Acquire()) {
            isDirty = this._content.ContainsKey(name);
            if (isDirty) {
                this._content.Remove(name);
            }
        }
        if (isDirty) {
            this._scheduleWrite();
        }
        return isDirty;
    }
    private delegate T _ParseValue<T>(string s);
    /// <summary>
    /// A missing key or a parser exception returns false and leaves value at the caller's default;
    /// for example, stored text "abc" read with GetInt gives false and 0.
    /// </summary>
    private bool _getValue<T>(string name,
                              ref T value,
                              _ParseValue<T> parser) {
        using (this._content.Acquire()) {
            if (!this._content.ContainsKey(name)) {
                return false;
            }

            try {
                value = parser(this._content[name]);
                return true;
            } catch (Exception) {
                return false;
            }
        }
    }
    /// <summary>
    /// Values are round-tripped through ToString and the type's Parse method, so text stored for
    /// one type may fail to parse as another.
    /// </summary>
    public bool GetBool(string name, out bool value) {
        value = default(bool);
        return this._getValue(name, ref value, bool.Parse);
    }
    public bool GetDouble(string name, out double value) {
        value = default(double);
        return this._getValue(name, ref value, double.Parse);
    }
    public bool GetInt(string name, out int value) {
        value = default;
        return this._getValue(name, ref value, int.Parse);
    }
    public bool GetLong(string name, out long value) {
        value = default;
        return this._getValue(name, ref value, long.Parse);
    }
    /// <summary>
    /// Identity parser, so strings come back exactly as stored.
    /// </summary>
    string _nullOp(string s) {
        return s;
    }
    public bool GetString(string name, out string value) {
        value = default;
        return this._getValue<string>(name, ref value, this._nullOp);
    }
    public bool GetUInt(string name, out uint value) {
        value = default;
        return this._getValue(name, ref value, uint.Parse);
    }
    public bool GetULong(string name, out ulong value) {
        value = default;
        return this._getValue(name, ref value, ulong.Parse);
    }
    /// <summary>
    /// Each set also refreshes LastUpdated to the current UTC time as whole seconds since 1970; a
    /// null value throws at ToString.
    /// </summary>
    private void _setValue<T>(string name, T value) {
        this._content[name] = value.ToString();
        this._content[LAST_UPDATED] = ((int) DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds).ToString();
        this._scheduleWrite();
    }
    /// <summary>
    /// The timer is not restarted while running, so the first change fixes the write time: changes
    /// at 0 ms and 1500 ms are both written at 2000 ms.
    /// </summary>
    private void _scheduleWrite() {
        if (!this._writeTimer.Running) {
            DBG.d("Scheduling persistent write");
            this._writeTimer.Start(2000);
        } else {
            DBG.v("Persistent write already scheduled");
        }
    }
    /// <summary>
    /// Takes a snapshot under the dictionary lock, then writes under the file lock, so setters are
    /// not blocked during file IO; a failed write is logged and no change event is raised.
    /// </summary>
    private void _doWrite(AsyncTimer timer) {
        var json = new JObject();

        DBG.d("Persistent write locking data");
        using (this._content.Acquire()) {
            foreach (var kvp in this._content) {
                json[kvp.Key] = kvp.Value;
            }
        }
        try {
            DBG.d("Persistent write locking file");
            using (this._lockData.FileLock.Acquire()) {
                // FileShare.None keeps other handles off the file while it is rewritten.
                using (var str = File.Open(this._persistFile, 
                                          global::Crestron.SimplSharp.CrestronIO.FileMode.Create, 
                                          global::Crestron.SimplSharp.CrestronIO.FileAccess.Write, 
                                          global::Crestron.SimplSharp.CrestronIO.FileShare.None)) {
                    using (var writer = new StreamWriter(str)) {
                        writer.Write(json.ToString());
                        writer.Close();
                    }
                    str.Close();
                }
            }
            DBG.d("Persistent write complete");
            if (DataStore.onDataStoreChanged != null) {
                DataStore.onDataStoreChanged(this._persistFile);
            }
        } catch (Exception ex) {
            DBG.e("Failed to write persistent data: " + ex?.ToString());
        }
    }
    public void SetBool(string name, bool value) {
        this._setValue(name, value);
    }
    public void SetDouble(string name, double value) {
        this._setValue(name, value);
    }
    public void SetInt(string name, int value) {
        this._setValue(name, value);
    }
    public void SetLong(string name, long value) {
        this._setValue(name, value);
    }
    public void SetString(string name, string value) {
        this._setValue(name, value);
    }
    public void SetUInt(string name, uint value) {
        this._setValue(name, value);
    }
    public void SetULong(string name, ulong value) {
        this._setValue(name, value);
    }
#endregion
}
}
