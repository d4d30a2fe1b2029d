using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.Attributes;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.RAD.ProgrammingInterfaces.CloudGateway;
using Janus.Crestron.Blaze.PowerZone;
using Janus.ExtensionUI;
using Janus.Debug;
using Janus.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExtensionSolution
{
    /// <summary>
    /// Touch-panel page for one mix of a Blaze amplifier; slider keys are the amplifier input
    /// numbers (100-107 analog, 200 S/PDIF, 300-303 Dante).
    /// </summary>
    public class Extension : EUIExtensionDevice, ICloudConnected, ISerial
    {
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Extension).FullName);

        /// <summary>
        /// Must match the (id, name) constructor below.
        /// </summary>
        public static readonly Type[] CONSTRUCTOR_SIGNATURE = { typeof(string), typeof(string) };

        public GatewayPairedDeviceInformation PairedDeviceInformation;

        private EUIDefinition _ui;
        private EUILayout _homePage;
        private EUISubHeader _analogHeader;
        private EUISubHeader _spdifHeader;
        private EUISubHeader _danteHeader;

        private bool _connected;
        private bool _uiCreated;
        private bool _uiBound;
        
		private bool _added;
		public bool Added
		{
			get { return _added; }
			set { _added = value; }
		}
		
		/// <summary>
		/// This input is used to specify the Blaze driver whose mix is to be adjusted
		/// </summary>
		private BlazeWrapper _coreDriver;
		public BlazeWrapper CoreDriver
		{
			get { return _coreDriver; }
			set { _coreDriver = value; }
		}
		/// <summary>
		/// This input is used to specify the CoreMix that is to be adjusted
		/// </summary>
		private ushort _mixId;
		public ushort MixId
		{
			get { return _mixId; }
			set { _mixId = value; }
		}
		
		/// <summary>
		/// Handles a console command; debug commands are passed on to the debug logger
		/// </summary>
		public void ConsoleCommand(string cmd) {
			// Split on single spaces, so repeated spaces give empty entries; only the first word
			// is checked for "debug".
			string[] cmds = cmd.Split(' ');

			if (cmds[0].ToLower().Contains("debug")) {
				Debug.ConsoleCommand(cmds);

			}
		}

        private Dictionary<string, string> _defaultTranslations = new Dictionary<string, string>();
        private Dictionary<string, string> _translations = new Dictionary<string, string>();

        private Dictionary<int, EUISegmentedSlider<int>> _analogInputs = new Dictionary<int, EUISegmentedSlider<int>>();
        private Dictionary<int, EUISegmentedSlider<int>> _danteInputs = new Dictionary<int, EUISegmentedSlider<int>>();
        private Dictionary<int, EUISegmentedSlider<int>> _spdifInputs = new Dictionary<int, EUISegmentedSlider<int>>();
        /// <summary>
        /// Keyed by input number.
        /// </summary>
        private Dictionary<int, int> _inputGain = new Dictionary<int, int>();

		/// <summary>
		/// This is the class constructor; it sets up the paired device information.
		/// </summary>
        public Extension(string id, string name)
        {
            DBG.d("Extension - new");

            // Manufacturer and BaseModel come from the base class and must already be set when the
            // constructor runs.
            string model = string.Format("{0} {1} Extension", this.Manufacturer, this.BaseModel);

            this.PairedDeviceInformation = new GatewayPairedDeviceInformation(id, name, model, this.Manufacturer, this.BaseModel, "Extension", "Extension");
        }

		/// <summary>
		/// This function is automatically called once the program has successfully compiled and run.
		/// </summary>
        public void Initialize()
        {
            DBG.i("Extension - Initialize");

			// ConnectionTransport is required on this device
            this.ConnectionTransport = new GenericTransport();
            // The protocol is built on the transport just created, so the transport must be
            // assigned first.
            var protocol = new ExtensionSolution.ExtensionProtocol(this.ConnectionTransport, this.Id);
            this.DeviceProtocol = protocol;
            this.DeviceProtocol.Initialize(this.DriverData);

            //Hook to protocol events fired when it needs to update the user attributes
            protocol.UserAttributeChanged += new EventHandler<UserAttributesEventArgs>(onUserAttributeChanged);
			
            // CoreDriver must be set before Initialize, otherwise no feedback handlers are
            // attached and the page stays disconnected.
            if (_coreDriver != null) {
                _coreDriver.MixInputVolumeNativeChanged += new MixInputHandler(_onMixInputVolumeFeedback);
				//triggered when IsStereo changes state for the analog input pairs
                _coreDriver.AnalogIn12IsStereoChanged += new IntegerHandler(_onAnalogIsStereroFeedback);
                _coreDriver.AnalogIn34IsStereoChanged += new IntegerHandler(_onAnalogIsStereroFeedback);
                _coreDriver.AnalogIn56IsStereoChanged += new IntegerHandler(_onAnalogIsStereroFeedback);
                _coreDriver.AnalogIn78IsStereoChanged += new IntegerHandler(_onAnalogIsStereroFeedback);
            }

            // When the UI already exists, the page is refreshed directly instead of being bound
            // again.
            if(_uiCreated) {
                OnUIExists();
            }
            else {
                // Call Base Class to Activate the device UI. Do not remove this call.
                this.BindToUI();
            }
			
			//this function is used to let the SIMPL program know when changes have been made to certain inputs and outputs
            this.Commit();
        }

		/// <summary>
		/// This function is used to set the connection status of this Extension
		/// </summary>
		public void SetConnectionStatus(bool status)
        {
            _connected = status;

            // The page reports connected only once the UI exists and a driver is set; the
            // requested status is kept in _connected and applied again from OnUICreated.
            if (!_uiCreated || (_coreDriver == null)) {
                this.Connected = false;
                return;
            }

            this.Connected = _connected;
        }

		/// <summary>
		/// This function is used to communicate to the Extension User Interface front end
		/// about the title of the User Interface itself.
		/// </summary>
        private void setTileProperties()
        {
            if(!_uiCreated) { return; }

            // Example: MixId 3 gives "Mix 3 Input Adjustment".
            _homePage.Title = string.Format("Mix {0} Input Adjustment", this.MixId);
        }
		
		/// <summary>
		/// This function is used to communicate to the Extension User Interface various things such as device status/state
		/// </summary>
        private void setDeviceProperties()
        {
			// Feedback can arrive before the UI exists or after Dispose cleared the driver; both
			// cases return here.
			if(!_uiCreated || (_coreDriver == null)) { return; }
			
            foreach(KeyValuePair<int, EUISegmentedSlider<int>> kvp in _analogInputs) {
				ushort i = (ushort)kvp.Key;
				EUISegmentedSlider<int> slider = kvp.Value;
				
                // Hidden inputs keep their last slider value, which is not refreshed until they
                // show again.
                slider.Visible = _coreDriver.GetInputVisible(i);
                if(slider.Visible) {
                    slider.Value = _coreDriver.GetMixInputVolumeNative(this.MixId, i);
                }
            }

            foreach(KeyValuePair<int, EUISegmentedSlider<int>> kvp in _spdifInputs) {
                ushort i = (ushort)kvp.Key;
                EUISegmentedSlider<int> slider = kvp.Value;
				
                slider.Visible = _coreDriver.GetInputVisible(i);
                if(slider.Visible) {
                    slider.Value = _coreDriver.GetMixInputVolumeNative(this.MixId, i);
                }
            }
            foreach(KeyValuePair<int, EUISegmentedSlider<int>> kvp in _danteInputs) {
                ushort i = (ushort)kvp.Key;
                EUISegmentedSlider<int> slider = kvp.Value;

                slider.Visible = _coreDriver.GetInputVisible(i);
                if(slider.Visible) {
                    // The Dante header is shown when any Dante input is visible, but it is never
                    // hidden again here.
                    _danteHeader.Visible = true;
                    slider.Value = _coreDriver.GetMixInputVolumeNative(this.MixId, i);
                }
            }
            // Publishes the changed visibility and values.
            this.Commit();
        }

		/// <summary>
		/// Initializes on creation of the UI
		/// </summary>
        protected override void OnUICreated(EUIDefinition ui)
        {
            DBG.d("OnUICreated");

            _ui = ui;
			
			//retrieve the controls from the front end User Interface definition and set the range of each slider
            _homePage = ui["homePage"] as EUILayout;
            _analogHeader = (ui["analogHeader"] as EUISubHeader);
            _spdifHeader = (ui["spdifHeader"] as EUISubHeader);
            // This key starts with a capital letter, unlike the other control names, and must
            // match the UI definition exactly.
            _danteHeader = (ui["DanteHeader"] as EUISubHeader);
            // Each "as" cast gives null if the control is missing or of another type, and the
            // SetMinMax calls below would then throw.
            _analogInputs[100] = (ui["analog1Input"] as EUISegmentedSlider<int>);
            _analogInputs[101] = (ui["analog2Input"] as EUISegmentedSlider<int>);
            _analogInputs[102] = (ui["analog3Input"] as EUISegmentedSlider<int>);
            _analogInputs[103] = (ui["analog4Input"] as EUISegmentedSlider<int>);
            _analogInputs[104] = (ui["analog5Input"] as EUISegmentedSlider<int>);
            _analogInputs[105] = (ui["analog6Input"] as EUISegmentedSlider<int>);
            _analogInputs[106] = (ui["analog7Input"] as EUISegmentedSlider<int>);
            _analogInputs[107] = (ui["analog8Input"] as EUISegmentedSlider<int>);
            _spdifInputs[200] = (ui["spdifInput"] as EUISegmentedSlider<int>);
            _danteInputs[300] = (ui["dante1Input"] as EUISegmentedSlider<int>);
            _danteInputs[301] = (ui["dante2Input"] as EUISegmentedSlider<int>);
            _danteInputs[302] = (ui["dante3Input"] as EUISegmentedSlider<int>);
            _danteInputs[303] = (ui["dante4Input"] as EUISegmentedSlider<int>);

            // All sliders share the 0 to 60 range; a slider value goes to the amplifier unchanged
            // as the native gain.
            _analogInputs[100].Value.SetMinMax(0, 60);
            _analogInputs[101].Value.SetMinMax(0, 60);
            _analogInputs[102].Value.SetMinMax(0, 60);
            _analogInputs[103].Value.SetMinMax(0, 60);
            _analogInputs[104].Value.SetMinMax(0, 60);
            _analogInputs[105].Value.SetMinMax(0, 60);
            _analogInputs[106].Value.SetMinMax(0, 60);
            _analogInputs[107].Value.SetMinMax(0, 60);
            _spdifInputs[200].Value.SetMinMax(0, 60);
            _danteInputs[300].Value.SetMinMax(0, 60);
            _danteInputs[301].Value.SetMinMax(0, 60);
            _danteInputs[302].Value.SetMinMax(0, 60);
            _danteInputs[303].Value.SetMinMax(0, 60);
			
            // Set only after every control is found, so the refresh code never sees a half-filled
            // set of dictionaries.
            _uiCreated = true;
			
			//applies the connection status again now that the UI exists
            this.SetConnectionStatus(_connected); // Check connection again.
        }
		
		/// <summary>
		/// This function is used to set the input gain for a specific input
		/// </summary>
		public void SetMixInputVolumeLevel(ushort channel, ushort gain) {
			DBG.i("SetMixInputVolumeLevel");
			// Slider moves made before CoreDriver is set, or after Dispose, are dropped.
			if(_coreDriver == null) { return; }

			DBG.i($"SetMixInputVolumeLevel - Mix {this.MixId}, Input {channel}, Gain {gain}");
			_coreDriver.SetMixInputVolumeNativeLevel(this.MixId, channel, gain);
		}
		
		/// <summary>
		/// Action Bind to the UI surface
		/// </summary>
        protected override void OnUIBound(EUIDefinition ui)
        {
            DBG.d("OnUIBound");

            // Each handler passes its own fixed input number; it must match the dictionary key so
            // that feedback and commands refer to the same input.
            _analogInputs[100].Value.OnChanged += new EventHandler<EUIValueChangeEventArgs<int>>((sender, e) => { SetMixInputVolumeLevel(100, (ushort)e.Value); });
            _analogInputs[101].Value.OnChanged += new EventHandler<EUIValueChangeEventArgs<int>>((sender, e) => { SetMixInputVolumeLevel(101, (ushort)e.Value); });
            _analogInputs[102].Value.OnChanged += new EventHandler<EUIValueChangeEventArgs<int>>((sender, e) => { SetMixInputVolumeLevel(102, (ushort)e.Value); });
            _analogInputs[103].Value.OnChanged += new EventHandler<EUIValueChangeEventArgs<int>>((sender, e) => { SetMixInputVolumeLevel(103, (ushort)e.Value); });
            _analogInputs[104].Value.OnChanged += new EventHandler<EUIValueChangeEventArgs<int>>((sender, e) => { SetMixInputVolumeLevel(104, (ushort)e.Value); });
            _analogInputs[105].Value.OnChanged += new EventHandler<EUIValueChangeEventArgs<int>>((sender, e) => { SetMixInputVolumeLevel(105, (ushort)e.Value); });
            _analogInputs[106].Value.OnChanged += new EventHandler<EUIValueChangeEventArgs<int>>((sender, e) => { SetMixInputVolumeLevel(106, (ushort)e.Value); });
            _analogInputs[107].Value.OnChanged += new EventHandler<EUIValueChangeEventArgs<int>>((sender, e) => { SetMixInputVolumeLevel(107, (ushort)e.Value); });
            _spdifInputs[200].Value.OnChanged += new EventHandler<EUIValueChangeEventArgs<int>>((sender, e) => { SetMixInputVolumeLevel(200, (ushort)e.Value); });
            _danteInputs[300].Value.OnChanged += new EventHandler<EUIValueChangeEventArgs<int>>((sender, e) => { SetMixInputVolumeLevel(300, (ushort)e.Value); });
            _danteInputs[301].Value.OnChanged += new EventHandler<EUIValueChangeEventArgs<int>>((sender, e) => { SetMixInputVolumeLevel(301, (ushort)e.Value); });
            _danteInputs[302].Value.OnChanged += new EventHandler<EUIValueChangeEventArgs<int>>((sender, e) => { SetMixInputVolumeLevel(302, (ushort)e.Value); });
            _danteInputs[303].Value.OnChanged += new EventHandler<EUIValueChangeEventArgs<int>>((sender, e) => { SetMixInputVolumeLevel(303, (ushort)e.Value); });

            // Title and values are filled before _uiBound is set, so the page shows current levels
            // as soon as it is bound.
            setTileProperties();
            setDeviceProperties();
		
            _uiBound = true;

			//this function is used to let the SIMPL program know when changes have been made to certain inputs and outputs
            this.Commit();
        }
		/// <summary>
		/// Initializes the UI so when it has changed, it can update accordingly
		/// </summary>
        private void OnUIExists()
        {
            _uiCreated = true;
            _uiBound = true;

            setTileProperties();
            setDeviceProperties();
        }

		//trigger point for when change has been made to the input
        private void _onMixInputVolumeFeedback(object sender, MixInputEventArgs args) {
            // The driver reports changes for every mix, so those for other mixes are ignored. Any
            // matching change refreshes all sliders, not only the changed input.
            if(args.Mix != this.MixId) { return; }
            DBG.d($"_onMixInputVolumeFeedback - Mix {args.Mix}, Input {args.Input}, Gain {args.Value}");
            setDeviceProperties();
        }

        private void _onAnalogIsStereroFeedback(object sender, IntegerEventArgs args) {
            DBG.d($"_onAnalogIsStereroFeedback - {args.Value}");
            setDeviceProperties();
        }
		
        private void onUserAttributeChanged(object sender, UserAttributesEventArgs e)
        {
            DBG.v ("onUserAttributeChanged - attributeId : " + e.attributeId);
            
            DBG.v ("onUserAttributeChanged - attributeId : " + e.attributeId + ", Not handled");
        }
		
		/// <summary>
		/// Name: Example Event - prgramming commands used for logic construction
		/// </summary>
		[ProgrammableEvent("Example Event")]
		public event EventHandler ExampleEvent;
		/// <summary>
		/// Example programmable action
		/// </summary>
		[ProgrammableOperation]
		public void ExampleAction()
		{
			DBG.d ("ExampleAction");
		}

		/// <summary>
		/// This function is automatically called when the program is stopped or if this Extension is manually removed from the configuration
		/// </summary>
        public override void Dispose()
        {
			DBG.d ("Dispose()");
            // Handlers are removed with new delegates for the same methods, which matches the ones
            // added in Initialize because delegate equality compares target and method.
            if(_coreDriver != null) {
                _coreDriver.MixInputVolumeNativeChanged -= new MixInputHandler(_onMixInputVolumeFeedback);
                _coreDriver.AnalogIn12IsStereoChanged -= new IntegerHandler(_onAnalogIsStereroFeedback);
                _coreDriver.AnalogIn34IsStereoChanged -= new IntegerHandler(_onAnalogIsStereroFeedback);
                _coreDriver.AnalogIn56IsStereoChanged -= new IntegerHandler(_onAnalogIsStereroFeedback);
                _coreDriver.AnalogIn78IsStereoChanged -= new IntegerHandler(_onAnalogIsStereroFeedback);
                // Clearing the driver makes any later feedback or slider change return early.
                _coreDriver = null;
            }
            base.Dispose();
        }
    }
}
