using Newtonsoft.Json;

namespace VWProcessorSharp
{
	#region OneWSDK-STANDARD

	/// <summary>
	/// Defines an object that contains live data for a storyboard object.
	/// </summary>
	public class STORYBOARD
	{
		/// <summary>
		/// Gets or sets the window module identifier.
		/// </summary>
		/// <value>
		/// The window module identifier.
		/// </value>
		public string id { get; set; }

		/// <summary>
		/// Gets or sets the actual storyboard object
		/// </summary>
		/// <value>
		/// The sbvalue object
		/// </value>
		[JsonProperty("value")]
		public STORYBOARD_VALUE sb_value { get; set; }
	}

	/// <summary>
	/// Payload held under the "value" key of a STORYBOARD object. Names must match the JSON keys
	/// for deserialization to fill them.
	/// </summary>
	public class STORYBOARD_VALUE
	{
		public string Name { get; set; }
		public string Canvas { get; set; }
	}

	/// <summary>
	/// Defines an object that contains context information about a 1WAPI event.
	/// </summary>
	public class WS_EVENT
	{
		/// <summary>
		/// Gets or sets the target.
		/// </summary>
		/// <value>
		/// The target.
		/// </value>
		public string category { get; set; }

		/// <summary>
		/// Gets or sets the event name.
		/// </summary>
		/// <value>
		/// The event name.
		/// </value>
		[JsonProperty("event")]
		public string ws_event { get; set; }

		/// <summary>
		/// Gets or sets the event data.
		/// </summary>
		/// <value>
		/// The event data.
		/// </value>
		public WS_DATA data { get; set; }
	}

	/// <summary>
	/// Event payload. Members not sent for a given event stay null after deserialization.
	/// </summary>
	public class WS_DATA
	{
		public string canvas { get; set; }
		public string window { get; set; }
		public string propertyName { get; set; }
		public string value { get; set; }
		public string input { get; set; }
		public string stbd { get; set; }
	}

	/// <summary>
	/// Defines an object that contains live data for a canvas object.
	/// </summary>
	public class CANVAS
	{
		/// <summary>
		/// Gets the module identifier.
		/// </summary>
		public string id { get; set; }

		/// <summary>
		/// Gets the canvas live data.
		/// </summary>
		[JsonProperty("value")]
		public CANVAS_VALUE c_value { get; set; }
	}

	/// <summary>
	/// Defines an object that contains live data for a canvas object.
	/// </summary>
	public class CANVAS_VALUE
	{
		/// <summary>
		/// Gets the name of the full canvas.
		/// </summary>
		public string FullName { get; set; }

		/// <summary>
		/// Gets the canvas status.
		/// </summary>
		public string Status { get; set; }

		/// <summary>
		/// Gets the canvas alias.
		/// </summary>
		public string Alias { get; set; }

		/// <summary>
		/// Gets the canvas window list.
		/// </summary>
		public string WindowList { get; set; }

		/// <summary>
		/// Gets the canvas layout list.
		/// </summary>
		public string LayoutList { get; set; }

		/// <summary>
		/// JSON keys map to these names. A missing key leaves a string null, AudioVolume at 0 and
		/// AudioMute false, indistinguishable from values actually sent.
		/// </summary>
		public string StbdCurrent { get; set; }
		public string AudioMode { get; set; }
		public string AudioSource { get; set; }
		public string AudioFollowWindow { get; set; }
		public int AudioVolume { get; set; }
		public bool AudioMute { get; set; }
	}

	/// <summary>
	/// Defines an object that contains live data for a window object.
	/// </summary>

	public class WINDOWS
	{
		/// <summary>
		/// Gets the module identifier.
		/// </summary>
		public string id { get; set; }

		/// <summary>
		/// Gets the window live data.
		/// </summary>
		[JsonProperty("value")]
		public WINDOW_VALUE w_value { get; set; }
	}

	/// <summary>
	/// Defines an object that contains live data for a window object.
	/// </summary>
	public class WINDOW_VALUE
	{
		/// <summary>
		/// Gets the name of the full window.
		/// </summary>
		public string FullName { get; set; }

		/// <summary>
		/// Gets the window status.
		/// </summary>
		public string Status { get; set; }

		/// <summary>
		/// Gets the window alias.
		/// </summary>
		public string Alias { get; set; }

		/// <summary>
		/// Gets the window input.
		/// </summary>
		public string Input { get; set; }

		/// <summary>
		/// Gets the canvas.
		/// </summary>
		public string Canvas { get; set; }

		/// <summary>
		/// A missing key leaves Type null.
		/// </summary>
		public string Type { get; set; }

		/// <summary>
		/// Crop values default to 0 when absent, the same as an explicit zero crop.
		/// </summary>
		public int SourceCropLeft { get; set; }
		public int SourceCropRight { get; set; }
		public int SourceCropTop { get; set; }
		public int SourceCropBottom { get; set; }
	}

	#endregion

}
