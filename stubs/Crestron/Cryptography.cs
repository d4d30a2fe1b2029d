// Stand-in for the Crestron SDK (Crestron.SimplSharp.Cryptography): System.Security.Cryptography
// underneath. Not the vendor's code.
using System;
using SysCrypto = System.Security.Cryptography;

namespace Crestron.SimplSharp.Cryptography
{
	public enum CryptoStreamMode { Read, Write }

	public interface ICryptoTransform : SysCrypto.ICryptoTransform { }

	internal class CryptoTransform : ICryptoTransform
	{
		private readonly SysCrypto.ICryptoTransform _inner;
		internal CryptoTransform(SysCrypto.ICryptoTransform inner) { _inner = inner; }
		public bool CanReuseTransform { get { return _inner.CanReuseTransform; } }
		public bool CanTransformMultipleBlocks { get { return _inner.CanTransformMultipleBlocks; } }
		public int InputBlockSize { get { return _inner.InputBlockSize; } }
		public int OutputBlockSize { get { return _inner.OutputBlockSize; } }
		public int TransformBlock(byte[] i, int io, int ic, byte[] o, int oo) { return _inner.TransformBlock(i, io, ic, o, oo); }
		public byte[] TransformFinalBlock(byte[] i, int io, int ic) { return _inner.TransformFinalBlock(i, io, ic); }
		public void Dispose() { _inner.Dispose(); }
	}

	/// <summary>Rijndael with a 128-bit block, i.e. AES.</summary>
	public class RijndaelManaged : IDisposable
	{
		private readonly SysCrypto.Aes _aes = SysCrypto.Aes.Create();
		public byte[] Key { get { return _aes.Key; } set { _aes.Key = value; } }
		public byte[] IV { get { return _aes.IV; } set { _aes.IV = value; } }
		public void GenerateKey() { _aes.GenerateKey(); }
		public void GenerateIV() { _aes.GenerateIV(); }
		public ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) { return new CryptoTransform(_aes.CreateEncryptor(key, iv)); }
		public ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) { return new CryptoTransform(_aes.CreateDecryptor(key, iv)); }
		public void Dispose() { _aes.Dispose(); }
	}

	public class CryptoStream : SysCrypto.CryptoStream
	{
		public CryptoStream(System.IO.Stream stream, ICryptoTransform transform, CryptoStreamMode mode)
			: base(stream, transform, mode == CryptoStreamMode.Read ? SysCrypto.CryptoStreamMode.Read : SysCrypto.CryptoStreamMode.Write) { }
	}
}

namespace Crestron.SimplSharp.Cryptography.X509Certificates
{
	/// <summary>Placeholder: the namespace is imported and nothing in it is used.</summary>
	public class NamespacePlaceholder { }
}
