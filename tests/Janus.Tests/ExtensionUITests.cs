/*
 * Writes a UI definition into a temporary driver folder, builds a page from it and checks how the
 * library turns the XML into host property and class definitions and routes host commands and
 * property sets to control events. Values in braces become host properties, and a list button's
 * source becomes an object list once OnUICreated gives it a member type. Literal values that fit
 * no integer read as 0. The folder is deleted when the test class is disposed.
 */
using System;
using System.IO;
using System.Linq;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Janus.ExtensionUI;
using Xunit;

namespace Janus.Tests
{
	/// <summary>The Extension UI library as a driver author uses it: a page from XML, driven by the host.</summary>
	public class ExtensionUITests : IDisposable
	{
		/// <summary>
		/// Each braced value names a host property; title, power and items appear in that order in
		/// PropertyDefinitions below.
		/// </summary>
		private const string Xml = @"<uidefinition>
  <version ver=""1"" />
  <tile />
  <layouts>
    <layout id=""main"" title=""{title}"">
      <controls>
        <button id=""go"" label=""Go"" action=""command:press"" />
        <toggle id=""power"" label=""Power"" value=""{power}"" />
        <listbutton id=""list"" label=""Items"" source=""{items}"" />
        <toggleslider_uint id=""slide"" label=""Level"" slidervalue=""-3"" />
        <segmentedslider id=""seg"" label=""Trim"" value=""1.5"" />
      </controls>
    </layout>
  </layouts>
</uidefinition>";

		/// <summary>
		/// The public fields become the class definition's properties, as name:String and
		/// count:Int32.
		/// </summary>
		public class Item : EUIObject
		{
			public string name;
			public int count;
		}

		/// <summary>A driver page whose UI definition is the test's XML.</summary>
		private class Panel : EUIExtensionDevice
		{
			public EUIDefinition Definition { get { return UI; } }
			public void Build() { BindToUI(); }
			/// <summary>
			/// Giving the list its member type is what makes the items property carry Item's class
			/// definition.
			/// </summary>
			protected override void OnUICreated(EUIDefinition ui) { ((EUIListButton)ui["list"]).Source.SetMemberType(typeof(Item)); }
		}

		/// <summary>
		/// A new folder name per test instance, so runs never share files.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), "janus-eui-" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			// Recursive delete of the folder and the definition file the test wrote.
			Directory.Delete(_folder, true);
		}

		[Fact]
		public void XmlPageBuildsPropertiesAndDispatchesHostCalls()
		{
			Directory.CreateDirectory(_folder);
			// The page reads its definition from a file named uidefinitions in DriverPath.
			File.WriteAllText(Path.Combine(_folder, "uidefinitions"), Xml);
			var panel = new Panel { DriverPath = _folder };
			panel.Build();
			var ui = panel.Definition;

			var definitions = panel.PropertyDefinitions;
			// The toggle's braced value gives a Boolean property and the list button's source an
			// ObjectList.
			Assert.Equal(new[] { "title", "power", "items" }, definitions.Keys);
			Assert.Equal(DevicePropertyType.Boolean, definitions["power"].Type);
			Assert.Equal(DevicePropertyType.ObjectList, definitions["items"].Type);
			var item = Assert.Single(panel.ClassDefinitions);
			Assert.Same(item, definitions["items"].ClassDefinition);
			Assert.Equal(typeof(Item).FullName, item.ClassName);
			Assert.Equal("name:String count:Int32", string.Join(" ", item.Properties.Select(p => p.Key + ":" + p.Type)));

			((EUIListButton)ui["list"]).Source.AddObject(new Item { name = "one", count = 3 });
			var stored = Assert.Single(((ObjectList)panel.Properties["items"]).Objects);
			Assert.Equal("one", stored.GetValue<string>("name").Value);
			Assert.Equal(3, stored.GetValue<int>("count").Value);

			string[] pressed = null;
			((EUIButton)ui["go"]).Action.OnCommand += (s, e) => pressed = e.Parameters;
			// A command that succeeds adds one commit, checked below.
			int commits = panel.CommitCount;
			Assert.Equal(OperationResultCode.Success, panel.ExecuteCommand("press", new[] { "now" }).Code);
			Assert.Equal(new[] { "now" }, pressed);
			Assert.Equal(commits + 1, panel.CommitCount);

			bool? power = null;
			((EUIToggle)ui["power"]).Value.OnChanged += (s, e) => { power = e.Value; if (!e.Value) e.ErrorMessages.Add("stays on"); };
			Assert.Equal(OperationResultCode.Success, panel.SetPropertyValue("power", true).Code);
			Assert.True(power);
			var refused = panel.SetPropertyValue("power", false);
			Assert.Equal(OperationResultCode.Error, refused.Code);
			Assert.Equal("\nstays on", refused.Message);

			// An unknown id gives null from the definition rather than a result.
			Assert.Null(ui.DispatchCommand("nope", new string[0]));
			Assert.Null(ui.OnPropertySet("nope", 1));

			// Literals that fit no integer (negative unsigned, a fraction) give 0; a literal label keeps what is assigned.
			var slide = (EUIToggleSlider<uint>)ui["slide"];
			Assert.Equal(0u, (uint)slide.SliderValue);
			Assert.Equal(0, (int)((EUISegmentedSlider<int>)ui["seg"]).Value);
			slide.Label = "Volume";
			Assert.Equal("Volume", (string)slide.Label);
		}
	}
}
