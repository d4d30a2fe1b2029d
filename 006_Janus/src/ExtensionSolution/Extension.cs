/*
 * Shows and adjusts the input gains of one Blaze mixer mix in a Crestron extension UI.
 * ExtensionProtocol turns each SetUserAttribute call into a UserAttributeChanged event.
 * Extension.Initialize creates that protocol, subscribes to feedback events on the BlazeWrapper
 * held in CoreDriver, and then binds the UI. OnUICreated looks up the header and slider elements,
 * keys the sliders by port id (100–107 analog, 200 SPDIF, 300–303 Dante) and sets their gain
 * range. OnUIBound attaches change handlers that send slider values to the core driver for MixId,
 * and then pushes the current visibility and levels. Any feedback for this mix refreshes every
 * slider from the core driver, and Dispose removes the subscriptions.
 */
using System;

using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Exceptions;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.Interfaces.ExternalDevice;
using Crestron.RAD.DeviceTypes.ExternalDevice;
using Crestron.RAD.DeviceTypes.Gateway;
using System.Collections.Generic;
using Janus.Crestron.Blaze.PowerZone;
using Janus.ExtensionUI;
using Janus.Debug;
using JanusUI = Janus.ExtensionUI;

namespace ExtensionSolution
{
	/// <summary>
	/// Extension device. Represents an instance of a device being added to a system
	/// </summary>
	public class ExtensionProtocol : ABaseDriverProtocol
	{
		/// <summary>
		/// Extension.Initialize subscribes to this immediately after it creates the protocol.
		/// </summary>
		public event EventHandler<UserAttributesEventArgs> UserAttributeChanged;

		/// <summary>
		/// ExtensionProtocol contructor. This is called when a sucessful connection is created
		/// with the communications device.
		/// </summary>
		/// <param name="transport">Communications transport (e.g. Ethernet, COM)</param>
		/// <param name="id">Driver Id of the device</param>
		public ExtensionProtocol(ISerialTransport transport, byte id)
			: base(transport, id)
		{
		}



		protected override void ConnectionChangedEvent(bool connection)
		{

		}

		protected override void ChooseDeconstructMethod(ValidatedRxData validatedData)
		{

		}

		/// <summary>
		/// Each overload fills only the value field that matches its parameter type and leaves the
		/// other value fields at their defaults.
		/// </summary>
		public override void SetUserAttribute(string attributeId, string attributeValue)
		{

			UserAttributesEventArgs e = new UserAttributesEventArgs();
			e.attributeId = attributeId;
			e.stringAttributeValue = attributeValue;

			UserAttributeChanged(this, e);
		}

		public override void SetUserAttribute(string attributeId, bool attributeValue)
		{

			UserAttributesEventArgs e = new UserAttributesEventArgs();
			e.attributeId = attributeId;
			e.boolAttributeValue = attributeValue;

			UserAttributeChanged(this, e);
		}

		public override void SetUserAttribute(string attributeId, ushort attributeValue)
		{

			UserAttributesEventArgs e = new UserAttributesEventArgs();
			e.attributeId = attributeId;
			// A ushort attribute value is carried in intAttributeValue.
			e.intAttributeValue = attributeValue;

			UserAttributeChanged(this, e);
		}
	}

	/// <summary>
	/// Each instance represents one mix, selected by MixId, and reads and writes gains through
	/// CoreDriver. Both are set through their properties before Initialize runs.
	/// </summary>
	public class Extension : EUIExtensionDevice, ICloudConnected, ISerial
	{
        protected static readonly Debug DBG = new Debug(typeof(Extension).FullName);

		// Used by Tools to create and add the device to a system
        public static readonly Type[] CONSTRUCTOR_SIGNATURE = new[] { typeof(string), typeof(string) };

		// Used to display the device on a cloud dealer
		public GatewayPairedDeviceInformation PairedDeviceInformation;

		/// <summary>
		/// Extension constructor. This is called when the device is created on a system. This
		/// is not called during a project load.
		/// </summary>
		/// <param name="id">For programming</param>
		/// <param name="name">For installation</param>
		public Extension(string id, string name)
		{
            DBG.d("Extension - new");
			// The description joins the manufacturer and base model, for example "Acme M1
			// Extension" when Manufacturer is "Acme" and BaseModel is "M1".
			String description = String.Format("{0} {1} Extension", Manufacturer, BaseModel);
			PairedDeviceInformation = new GatewayPairedDeviceInformation(id, name, description, Manufacturer, BaseModel, "Extension", "Extension");
		}

		#region User Interface management ============================================

        private EUIDefinition _ui;
		private EUILayout _homePage;
        private EUISubHeader _analogHeader;
        private EUISubHeader _spdifHeader;
        private EUISubHeader _danteHeader;
		

		/// <summary>
		/// This holds the last status passed to SetConnectionStatus, so OnUICreated can apply it
		/// once the UI exists.
		/// </summary>
		private bool _connected;
		/// <summary>
		/// This is set by OnUICreated or OnUIExists; until it is true, setTileProperties and
		/// setDeviceProperties return without touching any UI element.
		/// </summary>
		private bool _uiCreated;
		private bool _uiBound;
        private bool _added;

        private BlazeWrapper _coreDriver;
        /// <summary>
        /// Feedback for any other mix is ignored, and the value also appears in the page title.
        /// </summary>
        private ushort _mixId;

        public bool Added
        {
            get { return _added; }
            set { _added = value; }
        }

        public BlazeWrapper CoreDriver
        {
            get { return _coreDriver; }
            set { _coreDriver = value; }
        }


        public ushort MixId
        {
            get { return _mixId; }
            set { _mixId = value; }
        }

        #endregion

        #region Console
		public void ConsoleCommand(string cmd)
        {
			// The command is split on single spaces. Any first word that contains "debug" in any
			// letter case hands the whole array to the debug console, for example "Debug level 3".
			// An empty command yields one empty word, which does not match.
			string[] param = cmd.Split(' ');
			
            if (param[0].ToLower().Contains("debug"))
            	Janus.Debug.Debug.ConsoleCommand(param);
        }
        #endregion

        private Dictionary<string, string> _defaultTranslations = new Dictionary<string, string>();
        private Dictionary<string, string> _translations = new Dictionary<string, string>();
        /// <summary>
        /// The keys are the port ids that are also passed to the core driver as input ids.
        /// </summary>
        private Dictionary<int, EUISegmentedSlider<int>> _analogInputs = new Dictionary<int, EUISegmentedSlider<int>>();
        private Dictionary<int, EUISegmentedSlider<int>> _danteInputs = new Dictionary<int, EUISegmentedSlider<int>>();
        private Dictionary<int, EUISegmentedSlider<int>> _spdifInputs = new Dictionary<int, EUISegmentedSlider<int>>();
        private Dictionary<int, int> _inputGain = new Dictionary<int, int>();
        
		/// <summary>
		/// Sets up the driver protocol, subscribes to the core driver feedback
		/// and binds to the UI.
		/// </summary>
		public void Initialize()
		{
            DBG.i("Extension - Initialize");

			// Each call builds a new transport and protocol and makes it the DeviceProtocol.
			ConnectionTransport = new GenericTransport();
			ExtensionProtocol Driver = new ExtensionProtocol(ConnectionTransport, Id);
			DeviceProtocol = Driver;

			DeviceProtocol.Initialize(DriverData);
			Driver.UserAttributeChanged += new EventHandler<UserAttributesEventArgs>(onUserAttributeChanged);

            // Feedback is only subscribed if a core driver was assigned before Initialize. All
            // four stereo events share one handler because it refreshes the whole UI.
            if (_coreDriver != null)
            {
                _coreDriver.MixInputVolumeNativeChanged += _onMixInputVolumeFeedback;

                _coreDriver.AnalogIn12IsStereoChanged += _onAnalogIsStereroFeedback;
                _coreDriver.AnalogIn34IsStereoChanged += _onAnalogIsStereroFeedback;
                _coreDriver.AnalogIn56IsStereoChanged += _onAnalogIsStereroFeedback;
                _coreDriver.AnalogIn78IsStereoChanged += _onAnalogIsStereroFeedback;
            }

			// If the UI was created first, then bind to the UI
			if( _uiCreated )
			{
                OnUIExists();
            }
			// If the UI has not been created then bind to it when it is
			else
			{
				BindToUI();
			}
			
			Commit();
		}

		public void SetConnectionStatus(bool status)
        {
			// The status is always remembered, but Connected is reported as true only when the UI
			// exists and a core driver is set; otherwise it is reported as false.
			_connected = status;
             // If the UI has been created bind to the UI and update the connection
            // status indicator
			if( _uiCreated == true && _coreDriver != null )
			{
				Connected = _connected;
			}
			else
			{
				Connected = false;
			}

        }

        #region Prepare drivers for real-world devices

        private void setTileProperties()
		{
			// Cannot do anything related to UI if the UI has not been created
			if( !_uiCreated )
			{
				return;
			}

            // For example, a MixId of 2 gives "Mix 2 Input Adjustment".
            _homePage.Title = string.Format("Mix {0} Input Adjustment", MixId);
		}

		/// <summary>
		/// Visibility for every slider comes from GetInputVisible(port id). The level is read only
		/// for visible sliders, so hidden ones keep their last value. The analog and SPDIF headers
		/// are left alone, while the Dante header is recomputed on every call.
		/// </summary>
		private void setDeviceProperties()
        {
			// Cannot do anything related to UI if the UI has not been created
            if (!_uiCreated || _coreDriver == null)
            {
                return;
            }

            foreach (KeyValuePair<int, EUISegmentedSlider<int>> pair in _analogInputs)
            {
                // The int keys are cast to ushort; every id from 100 to 303 fits without change.
                ushort inputId = (ushort)pair.Key;
                EUISegmentedSlider<int> ui = pair.Value;

                ui.Visible = _coreDriver.GetInputVisible(inputId);

                if (ui.Visible)
                {
                    ui.Value = _coreDriver.GetMixInputVolumeNative(MixId, inputId);
                }
            }

            foreach (KeyValuePair<int, EUISegmentedSlider<int>> pair in _spdifInputs)
            {
                ushort inputId = (ushort)pair.Key;
                EUISegmentedSlider<int> ui = pair.Value;

                ui.Visible = _coreDriver.GetInputVisible(inputId);

                if (ui.Visible)
                {
                    ui.Value = _coreDriver.GetMixInputVolumeNative(MixId, inputId);
                }
            }

            // The Dante header is cleared first so that it ends up hidden when no Dante input is
            // visible.
            _danteHeader.Visible = false;
            foreach (KeyValuePair<int, EUISegmentedSlider<int>> pair in _danteInputs)
            {
                ushort inputId = (ushort)pair.Key;
                EUISegmentedSlider<int> ui = pair.Value;

                ui.Visible = _coreDriver.GetInputVisible(inputId);

                if (ui.Visible)
                {
                    // The Dante header shows while any Dante input does.
                    _danteHeader.Visible = true;
                    ui.Value = _coreDriver.GetMixInputVolumeNative(MixId, inputId);
                }
            }

            // This sends the visibility and value changes to the UI; every feedback event ends up
            // here.
            Commit();

        }
        #endregion

        #region UI Listeners

		// Tighouse UI architecture
		// This method is called before the UI has been initialized and
		// the Core driver has been created. So do NOT do anything dealing
		// with the core driver or the UI. We do need to save the ui definition.
		protected override void OnUICreated( EUIDefinition ui )
		{

            DBG.d("OnUICreated");
            _ui = ui;

            // These lookups use element ids from the UI definition and must match them exactly,
            // including case; because of "as", a missing element or one of a different type gives
            // null.
            _homePage = ui["homePage"] as EUILayout;
            _analogHeader = ui["analogHeader"] as EUISubHeader;
            _spdifHeader = ui["spdifHeader"] as EUISubHeader;
            _danteHeader = ui["DanteHeader"] as EUISubHeader;

            // these should match with IDs listed in PortList enum
            _analogInputs[100] = ui["analog1Input"] as EUISegmentedSlider<int>;
            _analogInputs[101] = ui["analog2Input"] as EUISegmentedSlider<int>;
            _analogInputs[102] = ui["analog3Input"] as EUISegmentedSlider<int>;
            _analogInputs[103] = ui["analog4Input"] as EUISegmentedSlider<int>;
            _analogInputs[104] = ui["analog5Input"] as EUISegmentedSlider<int>;
            _analogInputs[105] = ui["analog6Input"] as EUISegmentedSlider<int>;
            _analogInputs[106] = ui["analog7Input"] as EUISegmentedSlider<int>;
            _analogInputs[107] = ui["analog8Input"] as EUISegmentedSlider<int>;

            _spdifInputs[200] = ui["spdifInput"] as EUISegmentedSlider<int>;

            _danteInputs[300] = ui["dante1Input"] as EUISegmentedSlider<int>;
            _danteInputs[301] = ui["dante2Input"] as EUISegmentedSlider<int>;
            _danteInputs[302] = ui["dante3Input"] as EUISegmentedSlider<int>;
            _danteInputs[303] = ui["dante4Input"] as EUISegmentedSlider<int>;

            // Every slider is limited to the Blaze mix gain range from MIN_MIX_GAIN to
            // MAX_MIX_GAIN.
            _analogInputs[100].Value.SetMinMax(Blaze.MIN_MIX_GAIN, Blaze.MAX_MIX_GAIN);
            _analogInputs[101].Value.SetMinMax(Blaze.MIN_MIX_GAIN, Blaze.MAX_MIX_GAIN);
            _analogInputs[102].Value.SetMinMax(Blaze.MIN_MIX_GAIN, Blaze.MAX_MIX_GAIN);
            _analogInputs[103].Value.SetMinMax(Blaze.MIN_MIX_GAIN, Blaze.MAX_MIX_GAIN);
            _analogInputs[104].Value.SetMinMax(Blaze.MIN_MIX_GAIN, Blaze.MAX_MIX_GAIN);
            _analogInputs[105].Value.SetMinMax(Blaze.MIN_MIX_GAIN, Blaze.MAX_MIX_GAIN);
            _analogInputs[106].Value.SetMinMax(Blaze.MIN_MIX_GAIN, Blaze.MAX_MIX_GAIN);
            _analogInputs[107].Value.SetMinMax(Blaze.MIN_MIX_GAIN, Blaze.MAX_MIX_GAIN);
            _spdifInputs[200].Value.SetMinMax(Blaze.MIN_MIX_GAIN, Blaze.MAX_MIX_GAIN);
            _danteInputs[300].Value.SetMinMax(Blaze.MIN_MIX_GAIN, Blaze.MAX_MIX_GAIN);
            _danteInputs[301].Value.SetMinMax(Blaze.MIN_MIX_GAIN, Blaze.MAX_MIX_GAIN);
            _danteInputs[302].Value.SetMinMax(Blaze.MIN_MIX_GAIN, Blaze.MAX_MIX_GAIN);
            _danteInputs[303].Value.SetMinMax(Blaze.MIN_MIX_GAIN, Blaze.MAX_MIX_GAIN);

			// This flag is set only after every lookup and range is in place, so code that checks
			// it sees fully populated dictionaries.
			_uiCreated = true;
			
			// Set the connection status
            SetConnectionStatus( _connected );
			
		}

        /// <summary>
        /// channel is the port id, and gain is passed to the core driver unchanged for the current
        /// MixId. The call does nothing if no core driver is set.
        /// </summary>
        public void SetMixInputVolumeLevel( ushort channel, ushort gain )
        {
            DBG.i("SetMixInputVolumeLevel");
            if (_coreDriver == null)
            {
                return;
            }

            DBG.i( string.Format("SetMixInputVolumeLevel - Mix {0}, Input {1}, Gain {2}", MixId, channel, gain ) );

            _coreDriver.SetMixInputVolumeNativeLevel(MixId, channel, gain);
        }


		// Tighouse UI architecture
        // This method is called after the UI has been created and
        // and all the core driver(s) have been created. This method
        // should do the binding between the UI and the core drivers
        protected override void OnUIBound(EUIDefinition ui)
        {
            DBG.d("OnUIBound");


            // Each handler is tied to a fixed port id. The int slider value is cast to ushort
            // unchecked, so it must be non-negative; for example, -1 would be sent as 65535.
            _analogInputs[100].Value.OnChanged += delegate(object sender, EUIValueChangeEventArgs<int> e)
                { SetMixInputVolumeLevel(100, (ushort)e.Value); };
            _analogInputs[101].Value.OnChanged += delegate(object sender, EUIValueChangeEventArgs<int> e)
                { SetMixInputVolumeLevel(101, (ushort)e.Value); };
			_analogInputs[102].Value.OnChanged += delegate(object sender, EUIValueChangeEventArgs<int> e)
				{ SetMixInputVolumeLevel(102, (ushort)e.Value); };
            _analogInputs[103].Value.OnChanged += delegate(object sender, EUIValueChangeEventArgs<int> e)
                { SetMixInputVolumeLevel(103, (ushort)e.Value); };
            _analogInputs[104].Value.OnChanged += delegate(object sender, EUIValueChangeEventArgs<int> e)
                { SetMixInputVolumeLevel(104, (ushort)e.Value); };
            _analogInputs[105].Value.OnChanged += delegate(object sender, EUIValueChangeEventArgs<int> e)
                { SetMixInputVolumeLevel(105, (ushort)e.Value); };
            _analogInputs[106].Value.OnChanged += delegate(object sender, EUIValueChangeEventArgs<int> e)
                { SetMixInputVolumeLevel(106, (ushort)e.Value); };
            _analogInputs[107].Value.OnChanged += delegate(object sender, EUIValueChangeEventArgs<int> e)
                { SetMixInputVolumeLevel(107, (ushort)e.Value); };
            _spdifInputs[200].Value.OnChanged += delegate(object sender, EUIValueChangeEventArgs<int> e)
                { SetMixInputVolumeLevel(200, (ushort)e.Value); };
            _danteInputs[300].Value.OnChanged += delegate(object sender, EUIValueChangeEventArgs<int> e)
                { SetMixInputVolumeLevel(300, (ushort)e.Value); };
            _danteInputs[301].Value.OnChanged += delegate(object sender, EUIValueChangeEventArgs<int> e)
                { SetMixInputVolumeLevel(301, (ushort)e.Value); };
            _danteInputs[302].Value.OnChanged += delegate(object sender, EUIValueChangeEventArgs<int> e)
                { SetMixInputVolumeLevel(302, (ushort)e.Value); };
            _danteInputs[303].Value.OnChanged += delegate(object sender, EUIValueChangeEventArgs<int> e)
                { SetMixInputVolumeLevel(303, (ushort)e.Value); };

			// The title and current levels are pushed only after all handlers are attached, and
			// Commit then publishes them.
			setTileProperties();
			setDeviceProperties();
			_uiBound = true;

            Commit();

        }
        #endregion

        /// <summary>
        /// This path is used when the UI was created before Initialize ran; it sets the flags and
        /// pushes state without attaching slider handlers, and Initialize commits afterwards.
        /// </summary>
        private void OnUIExists()
        {
            _uiCreated = true;
            _uiBound = true;

            setTileProperties();
            setDeviceProperties();
        }

        #region Event callbacks

        private void _onMixInputVolumeFeedback(object sender, MixInputEventArgs args)
        {
            // Feedback for other mixes is dropped. For this mix, every slider is refreshed, not
            // only args.Input.
            if (args.Mix != MixId)
                return;

            DBG.d( string.Format("_onMixInputVolumeFeedback - Mix {0}, Input {1}, Gain {2}", args.Mix, args.Input, args.Value ) );

            setDeviceProperties();
        }

        private void _onAnalogIsStereroFeedback(object sender, IntegerEventArgs args)
        {
            DBG.d( string.Format("_onAnalogIsStereroFeedback - {0}", args.Value) );

            // A stereo change for any analog pair rereads the visibility and level of every
            // slider.
            setDeviceProperties();
        }
        #endregion
        private void onUserAttributeChanged(object sender, UserAttributesEventArgs e)
        {
			DBG.v( string.Format( "onUserAttributeChanged - attributeId : {0}", e.attributeId ) );
			// The switch has only a default branch, so every attribute id is logged as not
			// handled.
			switch( e.attributeId )
			{
				default:
					DBG.v( string.Format( "onUserAttributeChanged - attributeId : {0}, Not handled", e.attributeId ) );
					break;
			}
        }

		#region Cloud actions

		[ProgrammableEvent("Example Event")]
		public event EventHandler ExampleEvent;

		/// <summary>
		/// Nothing happens here except logging.
		/// </summary>
		[ProgrammableOperation]
		public void ExampleAction()
		{
			DBG.d( "ExampleAction" );
		}

		#endregion

		#region Unused implementations

		/// <summary>
		/// This removes the same handlers that Initialize added and clears the core driver
		/// reference, after which setDeviceProperties and SetMixInputVolumeLevel return early.
		/// </summary>
		public override void Dispose()
        {
            DBG.d("Dispose()");
            if (_coreDriver != null)
            {
                _coreDriver.MixInputVolumeNativeChanged -= _onMixInputVolumeFeedback;

                _coreDriver.AnalogIn12IsStereoChanged -= _onAnalogIsStereroFeedback;
                _coreDriver.AnalogIn34IsStereoChanged -= _onAnalogIsStereroFeedback;
                _coreDriver.AnalogIn56IsStereoChanged -= _onAnalogIsStereroFeedback;
                _coreDriver.AnalogIn78IsStereoChanged -= _onAnalogIsStereroFeedback;
                _coreDriver = null;

            }
            base.Dispose();
        }

		#endregion
	}
}
