/*
 * Checks J_SerialPort against two pseudo-terminals joined by socat: the port under test opens one
 * end, and a System.IO.Ports SerialPort on the other end plays the device. Status changes and
 * received chunks go into blocking collections, so the test thread can wait on each event in turn.
 * Bytes above 127 must cross both ways unchanged through BYTE_ENCODING.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using Janus.Comms;
using Xunit;

namespace Janus.Tests
{
	public class SerialPortTests
	{
		/// <summary>socat joins two pseudo-terminals; one end is the port, the other the device.</summary>
		sealed class PtyPair : IDisposable
		{
			readonly Process _socat;
			public readonly string Port, Device;

			public PtyPair()
			{
				// A random stem gives each pair its own link paths; socat creates both links
				// itself.
				string stem = Path.Combine(Path.GetTempPath(), "janus-tty-" + Guid.NewGuid().ToString("N")[..8]);
				Port = stem + "-a";
				Device = stem + "-b";
				_socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + Device)
				{ RedirectStandardError = true });
				var sw = Stopwatch.StartNew();
				while (!(File.Exists(Port) && File.Exists(Device)) && sw.ElapsedMilliseconds < Loop.WaitMs) System.Threading.Thread.Sleep(20);
				Assert.True(File.Exists(Port) && File.Exists(Device), "socat made no pseudo-terminals");
			}

			public void Dispose()
			{
				// Kill is called only while socat still runs, and the bounded WaitForExit keeps
				// disposal from waiting forever.
				if (!_socat.HasExited) _socat.Kill();
				_socat.WaitForExit(Loop.WaitMs);
				_socat.Dispose();
			}
		}

		[Fact]
		public void OpensSendsAndReceives()
		{
			using (var pty = new PtyPair())
			using (var device = new SerialPort(pty.Device, 9600) { ReadTimeout = Loop.WaitMs, Encoding = Comms.Comms.BYTE_ENCODING })
			{
				device.Open();
				var status = new BlockingCollection<bool>();
				var rx = new BlockingCollection<string>();
				var port = new J_SerialPort(pty.Port, 9600);
				port.onConnectionStatusChanged += s => status.Add(s);
				port.onReceivedFromNetwork += d => rx.Add(Comms.Comms.BYTE_ENCODING.GetString(d));
				port.Connect();
				Assert.True(status.Next());

				// 0xE9 checks that a byte above 127 reaches the device unchanged; ReadLine strips
				// the newline.
				port.SendData(new byte[] { (byte)'h', (byte)'i', 0xE9, (byte)'\n' });
				Assert.Equal("hi\u00E9", device.ReadLine());
				device.Write("ok\u00FF\n");
				string got = "";
				while (!got.EndsWith("\n")) got += rx.Next();
				Assert.Equal("ok\u00FF\n", got);

				port.Disconnect();
				Assert.False(status.Next());
				port.Dispose();
				// Disposed, the port is closed: nothing more is read from it.
				device.Write("late\n");
				Assert.True(rx.Quiet(500));
			}
		}
	}
}
