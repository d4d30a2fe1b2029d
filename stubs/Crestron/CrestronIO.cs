// Stand-in for the Crestron SDK (Crestron.SimplSharp.CrestronIO): System.IO under an application
// folder. The processor's rooted paths (\user\...) land under JANUS_APP_DIR (default: the folder
// "crestron" beside this assembly). Not the vendor's code.
using System;

namespace Crestron.SimplSharp.CrestronIO
{
	public enum FileMode { CreateNew = 1, Create = 2, Open = 3, OpenOrCreate = 4, Truncate = 5, Append = 6 }
	public enum FileAccess { Read = 1, Write = 2, ReadWrite = 3 }
	public enum FileShare { None = 0, Read = 1, Write = 2, ReadWrite = 3 }

	public static class Directory
	{
		public static string GetApplicationRootDirectory()
		{
			return Environment.GetEnvironmentVariable("JANUS_APP_DIR") ?? System.IO.Path.Combine(AppContext.BaseDirectory, "crestron");
		}

		/// <summary>Maps a processor path (backslashes, rooted at the processor's root) onto this machine.</summary>
		internal static string Map(string path)
		{
			var p = path.Replace('\\', '/');
			var root = GetApplicationRootDirectory();
			return p.StartsWith(root) ? p : System.IO.Path.Combine(root, p.TrimStart('/'));
		}
	}

	public static class Path
	{
		public static string Combine(string a, string b) { return System.IO.Path.Combine(a, b); }
	}

	public static class File
	{
		public static bool Exists(string path) { return System.IO.File.Exists(Directory.Map(path)); }
		public static StreamReader OpenText(string path) { return new StreamReader(OpenRead(path)); }
		public static FileStream OpenRead(string path) { return new FileStream(path, FileMode.Open, FileAccess.Read); }
		public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) { return new FileStream(path, mode, access, share); }
		public static void Copy(string from, string to, bool overwrite) { System.IO.File.Copy(Directory.Map(from), Directory.Map(to), overwrite); }
		public static void Delete(string path) { System.IO.File.Delete(Directory.Map(path)); }
	}

	public class FileInfo
	{
		private readonly System.IO.FileInfo _info;
		public FileInfo(string path) { _info = new System.IO.FileInfo(Directory.Map(path)); }
		public long Length { get { return _info.Length; } }
	}

	public class FileStream : System.IO.FileStream
	{
		public FileStream(string path, FileMode mode, FileAccess access) : this(path, mode, access, FileShare.Read) { }
		public FileStream(string path, FileMode mode, FileAccess access, FileShare share)
			: base(Prepare(path, access), (System.IO.FileMode)mode, (System.IO.FileAccess)access, (System.IO.FileShare)share) { }

		private static string Prepare(string path, FileAccess access)
		{
			var mapped = Directory.Map(path);
			if (access != FileAccess.Read) System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(mapped));
			return mapped;
		}
	}

	public class MemoryStream : System.IO.MemoryStream
	{
		public MemoryStream() { }
		public MemoryStream(byte[] buffer) : base(buffer) { }
	}

	public class StreamReader : System.IO.StreamReader
	{
		public StreamReader(System.IO.Stream stream) : base(stream) { }
	}

	public class StreamWriter : System.IO.StreamWriter
	{
		public StreamWriter(System.IO.Stream stream) : base(stream) { }
	}
}
