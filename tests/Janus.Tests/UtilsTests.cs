/*
 * Pins the behaviour of the library's small helpers (maths, address checks, parsing, text, ranges,
 * encryption, XML, network and byte utilities) through direct calls compared with literal
 * expectations. The InlineData rows serve as the record of edge cases: null input, values out of
 * range, reversed or open ranges, duplicates and missing elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using AVSwitchSharp;
using Janus.Crestron;
using Janus.Utils;
using Janus.Xml;
using Xunit;
using JBool = Janus.Utils.Boolean;
using JUInt16 = Janus.Utils.UInt16;

namespace Janus.Tests
{
	public class UtilsTests
	{
		/// <summary>
		/// Raw 10 on 0..100 mapped onto -80..0 dB gives -40.0; the second row uses a non-zero
		/// rawMin. Each result is converted back and must match raw to three decimal places, so the
		/// two functions have to invert each other.
		/// </summary>
		[Theory]
		[InlineData(10f, 0f, 100f, -80f, 0f, -40.0)]
		[InlineData(10f, 1f, 100f, 0f, 10f, 5.187)]
		public void DecibelScaleConvertsAndInverts(float raw, float rawMin, float rawMax, float dbMin, float dbMax, double db)
		{
			double scaled = Maths.ConvertToLogarithmicDecibelScale(raw, rawMin, rawMax, dbMin, dbMax);
			Assert.Equal(db, scaled, 3);
			Assert.Equal(raw, Maths.ConvertFromLogarithmicDecibelScale(scaled, rawMin, rawMax, dbMin, dbMax), 3);
		}

		[Fact]
		public void DecibelScaleRejectsRawOutsideItsRange()
		{
			// 101 is just above the rawMax of 100.
			Assert.Throws<ArgumentOutOfRangeException>(() => Maths.ConvertToLogarithmicDecibelScale(101, 0, 100, -80, 0));
		}

		/// <summary>
		/// An octet over 255, too few octets and null all give false rather than throwing.
		/// </summary>
		[Theory]
		[InlineData("192.168.1.10", true)]
		[InlineData("256.1.1.1", false)]
		[InlineData("1.2.3", false)]
		[InlineData(null, false)]
		public void ValidatesIPv4(string address, bool valid)
		{
			Assert.Equal(valid, IP.validateIPv4Address(address));
		}

		/// <summary>
		/// Separators may be mixed or absent, and the output uses upper case with colons. A
		/// five-byte address fails validation but is returned as it is, and null stays null.
		/// </summary>
		[Theory]
		[InlineData("001a2b3c4d5e", true, "00:1A:2B:3C:4D:5E")]
		[InlineData("00-1a:2b3c-4d5e", true, "00:1A:2B:3C:4D:5E")]
		[InlineData("00:1A:2B:3C:4D", false, "00:1A:2B:3C:4D")]
		[InlineData(null, false, null)]
		public void ValidatesAndNormalisesMacAddresses(string mac, bool valid, string normalised)
		{
			Assert.Equal(valid, IP.validateMacAddress(mac));
			Assert.Equal(normalised, IP.normaliseMacAddress(mac));
		}

		[Theory]
		[InlineData("255.255.192.0", true)]
		[InlineData("255.192.192.0", false)]
		[InlineData("255.250.0.0", false)]
		[InlineData("255.255.0", false)]
		public void ValidatesNetMasks(string mask, bool valid)
		{
			Assert.Equal(valid, IP.validateNetMask(mask));
		}

		[Theory]
		[InlineData("10.1.2.3", "255.0.0.0", "255.0.0.0")]
		[InlineData("172.16.0.1", "255.255.0.0", "255.255.0.0")]
		[InlineData("192.168.1.1", "255.255.255.0", "255.255.255.0")]
		[InlineData("224.0.0.1", "255.255.255.0", "0.0.0.0")]
		[InlineData("junk", null, null)]
		public void DefaultSubnets(string address, string ipDefault, string processorDefault)
		{
			Assert.Equal(ipDefault, IP.defaultSubnet(address));
			if (processorDefault != null) Assert.Equal(processorDefault, Processor.ReturnSubnetmask(address));
		}

		/// <summary>
		/// Every row goes through all three parsers. 4294967296 (2^32) fits a long but not an int,
		/// 20 digits overflow even a long, a leading '+' is rejected, and -7 has no ushort form.
		/// Null text gives null, not an exception.
		/// </summary>
		[Theory]
		[InlineData("42", 42L, 42, (ushort)42)]
		[InlineData("-7", -7L, -7, null)]
		[InlineData("4294967296", 4294967296L, null, null)]
		[InlineData("99999999999999999999", null, null, null)]
		[InlineData("+5", null, null, null)]
		[InlineData(null, null, null, null)]
		public void NumbersParseOrNull(string text, long? asLong, int? asInt, ushort? asUShort)
		{
			Assert.Equal(asLong, Long.ParseOrNull(text));
			Assert.Equal(asInt, Int.ParseOrNull(text));
			Assert.Equal(asUShort, JUInt16.ParseOrNull(text));
		}

		/// <summary>
		/// Case is ignored, but surrounding whitespace is not.
		/// </summary>
		[Theory]
		[InlineData("FALSE", false)]
		[InlineData(" true", null)]
		[InlineData(null, null)]
		public void BooleanParseOrNull(string text, bool? value)
		{
			Assert.Equal(value, JBool.ParseOrNull(text));
		}

		/// <summary>
		/// Under an hour, minutes are not padded: 125 s gives 2:05. 90000 s is 25 hours and shows
		/// as 1:00:00, so whole days drop out of the hour field.
		/// </summary>
		[Theory]
		[InlineData(125, "2:05")]
		[InlineData(90000, "1:00:00")]
		public void FormatsSeconds(long seconds, string text)
		{
			Assert.Equal(text, JStrings.FormatSecondsAsHMMSS(seconds));
		}

		[Fact]
		public void CapitalisesAndEscapes()
		{
			Assert.Equal("Hello Big\tWorld", JStrings.Capitalise("hello big\tworld"));
			Assert.Null(JStrings.Capitalise(null));
			// An &amp; that is already escaped is escaped again, giving &amp;amp;.
			Assert.Equal("a &lt;b&gt; &amp;amp;", JStrings.EscapeForHTML("a <b> &amp;"));
		}

		/// <summary>
		/// Ranges expand inclusively, and a reversed range (5-3) or an open one (-2) adds nothing.
		/// Single values are added even when repeated (4,4), but a range adds only values not yet
		/// listed, so 4,4,2-4 gives 4,2,3. An empty string gives an empty list.
		/// </summary>
		[Theory]
		[InlineData("1-3,5", new[] { 1, 2, 3, 5 })]
		[InlineData("7", new[] { 7 })]
		[InlineData("2-4", new[] { 2, 3, 4 })]
		[InlineData("5-3,1", new[] { 1 })]
		[InlineData("-2,4", new[] { 4 })]
		[InlineData("4,4", new[] { 4, 4 })]
		[InlineData("4,4,2-4", new[] { 4, 2, 3 })]
		[InlineData("", new int[0])]
		public void RangesExpandToLists(string text, int[] values)
		{
			Assert.Equal(values, StringHelpers.RangeToList(text));
		}

		[Fact]
		public void RangeWithJunkThrows()
		{
			// A non-numeric item throws FormatException rather than being skipped.
			Assert.Throws<FormatException>(() => StringHelpers.RangeToList("1,x"));
		}

		/// <summary>
		/// A '+' tag, upper case and a multi-level domain all pass; a host with no dot and a space
		/// in the local part both fail.
		/// </summary>
		[Theory]
		[InlineData("First+tag@mail.example.co.uk", true)]
		[InlineData("a@localhost", false)]
		[InlineData("a b@example.com", false)]
		public void ValidatesEmail(string address, bool valid)
		{
			Assert.Equal(valid, Email.validateEmail(address));
		}

		[Fact]
		public void RijndaelRoundTrips()
		{
			// The text mixes non-ASCII characters and spans several 16-byte blocks, which tests
			// padding and UTF-8 handling together.
			var text = "héllo ✓ more than one block of text, more than one block";
			var key = RandomNumberGenerator.GetBytes(32);
			var iv = CryptoRijndaelManaged.GenerateIV();
			var cipher = CryptoRijndaelManaged.EncryptStringToBytes(text, key, iv);
			// The cipher is a whole number of 16-byte blocks.
			Assert.Equal(0, cipher.Length % 16);
			Assert.DoesNotContain(text, Encoding.UTF8.GetString(cipher));
			Assert.Equal(text, CryptoRijndaelManaged.DecryptStringFromBytes(cipher, key, iv));
		}

		[Fact]
		public void RijndaelRejectsMissingInputs()
		{
			var key = new byte[32];
			var iv = new byte[16];
			// Empty plaintext counts as missing, just like a null key; on decryption, an empty
			// cipher or an empty IV does too.
			Assert.Throws<ArgumentNullException>(() => CryptoRijndaelManaged.EncryptStringToBytes("", key, iv));
			Assert.Throws<ArgumentNullException>(() => CryptoRijndaelManaged.EncryptStringToBytes("x", null, iv));
			Assert.Throws<ArgumentNullException>(() => CryptoRijndaelManaged.DecryptStringFromBytes(new byte[0], key, iv));
			Assert.Throws<ArgumentNullException>(() => CryptoRijndaelManaged.DecryptStringFromBytes(new byte[16], key, new byte[0]));
		}

		[Fact]
		public void XmlElementReadsNamespacedDescription()
		{
			// The default namespace sits on the root, yet GetElement still finds children by their
			// plain local names.
			var root = Element.Parse(
				"<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><friendlyName>Amp</friendlyName>" +
				"<port n=\"70000\" on=\"TRUE\" bad=\"x\">8080</port></device></root>");
			var device = root.GetElement("device");
			Assert.Equal("Amp", device.GetElement("friendlyName").GetValueAsString());
			// A dotted path walks down one level per segment.
			var port = root.GetElement("device.port");
			Assert.Equal(8080, port.GetValueAsInt());
			// 70000 comes back whole as an int, and "x" gives null instead of throwing.
			Assert.Equal(70000, port.GetAttributeAsInt("n"));
			Assert.True(port.GetAttributeAsBool("on"));
			Assert.Null(port.GetAttributeAsInt("bad"));
			Assert.Null(port.GetAttribute("absent"));
			// Text that is not a number gives null from GetValueAsLong.
			Assert.Null(device.GetElement("friendlyName").GetValueAsLong());
			Assert.Equal("Amp", Assert.Single(device.GetElementList("friendlyName")).GetValueAsString());

			// A missing path yields an Element for which IsNull is true, not null, so later calls
			// on it return null or empty instead of throwing.
			var missing = root.GetElement("device.nothing.deeper");
			Assert.True(missing.IsNull());
			Assert.Null(missing.GetValueAsString());
			Assert.Null(missing.GetValueAsInt());
			Assert.Null(missing.GetAttribute("n"));
			Assert.True(missing.GetElement("x").IsNull());
			Assert.Empty(missing.GetElementList("x"));
			Assert.Empty(missing.GetElementList());
		}

		[Fact]
		public void XmlElementBuildsAndParsesBack()
		{
			// 65536 is one past the UInt16 maximum, so GetValueAsUInt16 returns null for it later;
			// the Element built from true reads back through GetValueAsBoolean.
			var built = new Element("config", new List<Element> { new Element("level", "65536"), new Element("mute", true), new Element("name", "a") });
			built.SetAttribute("id", "7");
			// Setting an attribute a second time replaces its value.
			built.SetAttribute("id", "8");
			// Add appends a second "name" child after the first, so the list reads a, then b.
			built.Add(new Element("name", "b"));

			var back = Element.Parse(built.ToString());
			Assert.Equal("config", back.Name);
			Assert.Equal(8, back.GetAttributeAsInt("id"));
			Assert.Null(back.GetElement("level").GetValueAsUInt16());
			Assert.Equal(true, back.GetElement("mute").GetValueAsBoolean());
			Assert.Equal(new[] { "a", "b" }, back.GetElementList("name").Select(e => e.GetValueAsString()));
			// There are four children: level, mute and two names.
			Assert.Equal(4, back.GetElementList().Count);
		}

		[Fact]
		public void ProcessorReportsThisMachinesIP()
		{
			// The expected set holds the IPv4 unicast addresses of interfaces that are up and not
			// loopback.
			var ips = NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up)
				.SelectMany(n => n.GetIPProperties().UnicastAddresses)
				.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString());

			Assert.Contains(Processor.IAddress, ips);
		}

		[Fact]
		public void ProcessorBroadcastAddress()
		{
			var ip = global::Crestron.SimplSharp.IPAddress.Parse("192.168.1.10");
			Assert.Equal("192.168.1.255", Processor.GetBroadcastAddress(ip, global::Crestron.SimplSharp.IPAddress.Parse("255.255.255.0")).ToString());
			Assert.Equal("192.168.1.15", Processor.GetBroadcastAddress(ip, global::Crestron.SimplSharp.IPAddress.Parse("255.255.255.248")).ToString());
			Assert.Throws<ArgumentException>(() => Processor.GetBroadcastAddress(ip, global::Crestron.SimplSharp.IPAddress.Parse("ffff::")));
		}

		/// <summary>
		/// Chunks are joined until CRLF, and each message is delivered with its CRLF. A CR and LF
		/// split across chunks still end a message, and text with no CRLF is held rather than
		/// delivered.
		/// </summary>
		[Theory]
		[InlineData(new[] { "ABC\r\nDE", "F\r\n" }, new[] { "ABC\r\n", "DEF\r\n" })]
		[InlineData(new[] { "A\r", "\nB\r\nC\r\n" }, new[] { "A\r\n", "B\r\n", "C\r\n" })]
		[InlineData(new[] { "no end" }, new string[0])]
		public void RxDataHandlerDeliversWholeMessages(string[] chunks, string[] messages)
		{
			var got = new List<string>();
			var handler = new RxDataHandler();
			handler.CompleteMessageReceived += got.Add;
			foreach (var chunk in chunks) handler.RxData(Encoding.ASCII.GetBytes(chunk));
			Assert.Equal(messages, got);
		}

		[Fact]
		public void RxDataHandlerClearDropsPartText()
		{
			var got = new List<string>();
			var handler = new RxDataHandler();
			handler.CompleteMessageReceived += got.Add;
			handler.RxData(Encoding.ASCII.GetBytes("AB"));
			// ClearDataBuffer drops the held "AB", so it does not prefix the next message.
			handler.ClearDataBuffer();
			handler.RxData(Encoding.ASCII.GetBytes("CD\r\n"));
			Assert.Equal(new[] { "CD\r\n" }, got);
		}

		[Fact]
		public void UtilityConvertsAndCutsBytes()
		{
			// Two bytes are read low byte first, and a three-byte array gives 0.
			Assert.Equal(0x1234, Utility.FormattedBytesToUInt16(new byte[] { 0x34, 0x12 }));
			Assert.Equal(0, Utility.FormattedBytesToUInt16(new byte[] { 0x34, 0x12, 0x00 }));
			Assert.Equal(new byte[] { 0xBB, 0xAA }, Utility.UInt16ToFormattedString(0xAABB));
			Assert.Equal(0xAABB, Utility.FormattedBytesToUInt16(Utility.UInt16ToFormattedString(0xAABB)));

			var buffer = new byte[] { 1, 2, 3, 4, 5 };
			// ByteSubstring takes a start index and an optional length. Start 5 equals the length
			// and gives an empty array; start 4 with length 2 runs past the end and throws.
			Assert.Equal(new byte[] { 3, 4, 5 }, Utility.ByteSubstring(buffer, 2));
			Assert.Equal(new byte[] { 2, 3 }, Utility.ByteSubstring(buffer, 1, 2));
			Assert.Empty(Utility.ByteSubstring(buffer, 5));
			Assert.Throws<ArgumentException>(() => Utility.ByteSubstring(buffer, 4, 2));
		}
	}
}
