using System;
using System.Linq;
using System.Threading;
using BlazeAmp;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.SimplSharp;
using Janus.Crestron.Blaze.PowerZone;
using Janus.Crestron.CALLAVIA.NANONXAMP_MixInputs;
using Janus.Crestron.Integra.DSP_MixInputs;
using PlatformSolution;
using Xunit;

namespace Janus.Tests
{
	/// <summary>
	/// Crestron Home drivers: each test starts a driver's gateway as the host does, against the Blaze
	/// stand-in, and reads the mixer pages the stand-in host keeps.
	/// </summary>
	public class HomeTests : IDisposable
	{
		private BlazeAmplifier _amp;
		private AGateway _gateway;

		/// <summary>Starts the amplifier, then the driver's gateway on it, and waits for its two mixer pages.</summary>
		private AGateway Start(string driver, bool dante = true, int analogInputs = 8, params string[] registers)
		{
			// Dante and the analog input count set which inputs the amplifier reports, and so
			// which inputs the pages show.
			_amp = new BlazeAmplifier(dante, analogInputs);
			// Registers come as name, value pairs, for example "MIX-2.GAIN-102", "-20".
			for (int i = 0; i < registers.Length; i += 2) _amp.Set(registers[i], registers[i + 1]);
			_amp.Start(0);
			var address = IPAddress.Parse("127.0.0.1");
			// Any name other than "integra" selects the other gateway.
			if (driver == "integra") { var g = new Gateway_Integra_DSP_MixInputs_IP(); _gateway = g; g.Initialize(address, _amp.Port); }
			else { var g = new Gateway_CALLAVIA_NANONXAMP_MixInputs_IP(); _gateway = g; g.Initialize(address, _amp.Port); }
			// Waits for MixCount paired devices and for the second page to be connected.
			Assert.True(Until(() => _gateway.Protocol.Devices.Count() == BlazeAmplifier.MixCount && Page(2).Connected), "mixer pages");
			// Sent after the mix gains are read: the pages have loaded.
			Assert.True(_amp.WaitForReceived("SUBSCRIBE DYN 0.2", 5000));
			return _gateway;
		}

		public void Dispose()
		{
			// The gateway is disposed before the amplifier is stopped.
			if (_gateway != null) _gateway.Dispose();
			if (_amp != null) _amp.Stop();
		}

		private AExtensionDevice Page(int mixer)
		{
			// Pages are found by an id ending in the mixer number; an unpaired id gives null.
			return (AExtensionDevice)_gateway.Protocol.GetPairedDevice("Extension_Blaze_Mixer_" + mixer);
		}

		private object Value(int mixer, string property)
		{
			PropertyValue p;
			var page = Page(mixer);
			// Null for a missing page or property, so the Equals checks in Until stay false until
			// the value appears.
			return page != null && page.Properties.TryGetValue(property, out p) ? p.RawValue : null;
		}

		private static bool Until(Func<bool> condition, int ms = 5000)
		{
			// Checks the condition before the deadline each round and polls every 20 ms; the
			// result is false only once the deadline has passed.
			var deadline = DateTime.UtcNow.AddMilliseconds(ms);
			while (!condition())
			{
				if (DateTime.UtcNow > deadline) return false;
				Thread.Sleep(20);
			}
			return true;
		}

		[Theory]
		[InlineData("integra", typeof(Extension_Integra_DSP_MixInputs_IP))]
		[InlineData("callavia", typeof(Extention_CALLAVIA_NANONXAMP_MixInputs_IP))]
		public void GatewayPairsOnePagePerMixerAndTearsDown(string driver, Type page)
		{
			var gateway = Start(driver);

			var devices = gateway.Protocol.Devices.Cast<GatewayPairedDeviceInformation>().ToList();
			Assert.Equal(new[] { "Extension_Blaze_Mixer_1", "Extension_Blaze_Mixer_2" }, devices.Select(d => d.Id));
			Assert.Equal(new[] { "Mixer 1", "Mixer 2" }, devices.Select(d => d.Name));
			Assert.All(devices, d => Assert.IsType(page, gateway.Protocol.GetPairedDevice(d.Id)));
			Assert.True(Page(1).Connected);

			((PlatformProtocol)gateway.Protocol).Disconnect();
			Assert.True(Until(() => !Page(1).Connected && !Page(2).Connected && _amp.ClientCount == 0), "disconnected");

			gateway.Dispose();
			_gateway = null;
			// Disposing the gateway removes its host:port entry from the wrapper's instance table.
			Assert.False(BlazeWrapper._instances.ContainsKey("127.0.0.1:" + _amp.Port));
		}

		[Fact]
		public void PageShowsMixGainsAndHidesInputsTheAmplifierLacks()
		{
			// No Dante and 4 analog inputs; mix 2 analog 3 at -20 dB and mix 1 S/PDIF at -6 dB.
			Start("integra", false, 4, "MIX-2.GAIN-102", "-20", "MIX-1.GAIN-200", "-6");

			// -20 dB plus 60 gives slider 40; the wait also covers the Dante visibility flag.
			Assert.True(Until(() => Equals(Value(2, "analog3Gain"), 40) && Equals(Value(1, "dante1Visible"), false)), "page values");
			Assert.Equal("Mix 1 Input Adjustment", Value(1, "title"));
			Assert.Equal("Mix 2 Input Adjustment", Value(2, "title"));
			Assert.Equal(0, Value(1, "analog3Gain"));
			// -6 dB plus 60 gives 54, from register MIX-1.GAIN-200.
			Assert.Equal(54, Value(1, "spdifGain"));
			var visible = new[] { "analog1", "analog2", "analog3", "analog4", "analog5", "analog8", "spdif", "dante1", "dante4" }
				.Select(i => i + "=" + Value(2, i + "Visible"));
			// With 4 analog inputs, analog 5 and 8 are hidden; without Dante, Dante inputs and
			// their header are hidden.
			Assert.Equal("analog1=True analog2=True analog3=True analog4=True analog5=False analog8=False spdif=True dante1=False dante4=False",
				string.Join(" ", visible));
			Assert.Equal(false, Value(2, "danteHeaderVisible"));
		}

		[Fact]
		public void StereoPairHidesItsSecondInput()
		{
			Start("callavia", true, 8, "IN-100.STEREO", "1", "IN-104.STEREO", "1");
			// The driver reads the pairs on its poll, 30 s after it was set, while the amplifier streams meters.
			Assert.True(Until(() => Equals(Value(1, "analog2Visible"), false), 40000), "stereo pair read by the poll");
			var visible = Enumerable.Range(1, 8).Select(i => Value(1, "analog" + i + "Visible"));
			// IN-100 pairs analog 1 with 2 and IN-104 pairs analog 5 with 6, so inputs 2 and 6 are
			// hidden.
			Assert.Equal(new object[] { true, false, true, true, true, false, true, true }, visible);
		}

		[Fact]
		public void SliderSetFromHostSendsGainAndAmplifierChangeUpdatesSlider()
		{
			Start("callavia");

			// Slider 45 minus 60 gives the -15 dB sent for mix 2 analog 3.
			var result = Page(2).SetPropertyValue("analog3Gain", 45);
			Assert.Equal(OperationResultCode.Success, result.Code);
			Assert.True(_amp.WaitForReceived("SET MIX-2.GAIN-102 -15", 3000));

			// -10 dB plus 60 gives 50 on mix 2's Dante 2 slider; mix 1's stays 0.
			_amp.Set("MIX-2.GAIN-301", "-10");
			Assert.True(Until(() => Equals(Value(2, "dante2Gain"), 50)), "slider follows the amplifier");
			Assert.Equal(0, Value(1, "dante2Gain"));
		}

		[Fact]
		public void CommandOrPropertyThePageLacksIsAnErrorAndNotCommitted()
		{
			Start("integra");
			var page = Page(1);
			int commits = page.CommitCount;

			// Neither the command nor the property is on the page; both fail and CommitCount stays
			// the same.
			Assert.Equal(OperationResultCode.Error, page.ExecuteCommand("ExampleAction", new string[0]).Code);
			Assert.Equal(OperationResultCode.Error, page.SetPropertyValue("volume", 10).Code);
			Assert.Equal(commits, page.CommitCount);
		}
	}
}
