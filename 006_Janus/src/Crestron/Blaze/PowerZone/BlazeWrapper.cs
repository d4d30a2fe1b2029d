using System;

using Crestron.SimplSharp;

using Janus.Debug;
using Janus.ThreadSafe;

namespace Janus.Crestron.Blaze.PowerZone
{
    /// <summary>
    /// Crestron Symbol wrapper. Contains all the callbacks and methods.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class BlazeWrapper : IDisposable
    {
        /// <summary>
        /// Shared by every wrapper in the program, so log output from all wrappers comes from one
        /// source named after this type.
        /// </summary>
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(BlazeWrapper).FullName);

        /// <summary>
        /// maps key IP:port to appropriate Blaze instance
        /// </summary>
        public static TSDictionary<string, Blaze> _instances = new TSDictionary<string, Blaze>();

        /// <summary>
        /// Counts live wrappers per "IP:port" key. Dispose reads it to decide whether it is the
        /// last user and should dispose the shared Blaze. Entries are decremented but never
        /// removed, so a key can remain at zero.
        /// </summary>
        public static TSDictionary<string, int> _wrapperCount = new TSDictionary<string, int>();

        /// <summary>
        /// Set only by Initialize. Until then, _instanceId is null and Dispose leaves both static
        /// tables untouched.
        /// </summary>
        private string _ipAddress;
        private ushort _port;
        private string _instanceId;

        /// <summary>
        /// Null until Initialize runs, and null again after the last user disposes. Every
        /// forwarding member below checks for null and returns a default instead of throwing.
        /// </summary>
        private Blaze _instance;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event ConnectionStatusHandler ConnectionStatusChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event IntegerHandler AnalogIn12IsStereoChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event IntegerHandler AnalogIn34IsStereoChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event IntegerHandler AnalogIn56IsStereoChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event IntegerHandler AnalogIn78IsStereoChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event IntegerHandler ZoneABIsStereoChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event IntegerHandler ZoneCDIsStereoChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event IntegerHandler ZoneEFIsStereoChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event IntegerHandler ZoneGHIsStereoChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event StringHandler PowerStatusChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event StringHandler SignalInStatusChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event StringHandler SignalOutStatusChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event OutputHandler AudioSwitchChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event OutputHandler VolumeNativeChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event OutputHandler VolumeAnalogChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event OutputHandler VolumePercentageChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event IntegerHandler MixCountChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event MixInputHandler MixInputVolumeNativeChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event MixInputHandler MixInputVolumeAnalogChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event MixInputHandler MixInputVolumePercentageChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event OutputHandler DuckingModeChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event OutputHandler MuteChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event InputHandler InputSignalChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event OutputHandler ZoneSignalChanged;

        /// <summary>
        /// event to subscribe to, to receive status updates
        /// </summary>
        public event InputHandler InputClipChanged;

        /// <summary>
        /// Creates an instance, allows crestron to instantiate the class
        /// </summary>
        public BlazeWrapper()
        {
            // The parameterless constructor does no setup. The wrapper stays inert until
            // Initialize supplies an address.
            DBG.i("new BlazeWrapper");
        }

        /// <summary>
        /// Gets or sets the IntegrationID
        /// </summary>
        public string IntegrationID
        {
            // Before Initialize, the getter returns the fixed text "BlazeWrapper" instead of null,
            // so callers always get a usable identifier.
            get
            {
                if (_instance == null)
                {
                    return "BlazeWrapper";
                }
                return _instance.IntegrationID;
            }
            set
            {
                // A value set before Initialize is discarded rather than stored for later. Set
                // this only after Initialize.
                if (_instance == null)
                {
                    return;
                }
                _instance.IntegrationID = value;
            }
        }

        /// <summary>
        /// Gets the Connected
        /// </summary>
        public bool Connected
        {
            get
            {
                // Reports false both when there is no shared instance and when the shared instance
                // is not connected.
                if (_instance == null)
                {
                    return false;
                }
                return _instance.Connected;
            }
        }

        /// <summary>
        /// This overload accepts the layout counts for signature compatibility but ignores them.
        /// Only the address and port are used.
        /// </summary>
        public void Initialize(SimplSharpString ipAddress, ushort port, ushort zones, ushort AnalogInputs, ushort SpDifInputs, ushort danteInputs, ushort MixerInputs)
        {
            // The zone, input and mixer counts go nowhere, so changing them has no effect on the
            // shared instance.
            Initialize(ipAddress, port);
        }


        /// <summary>
        /// Initializes the IpAddress and port of the device. Sets up the Address, Port and registers IP table callback
        /// </summary>
        /// <param name="ipAddress">device IP Address</param>
        /// <param name="port">device TCP control port</param>
        public void Initialize(SimplSharpString ipAddress, ushort port)
        {
            _ipAddress = ipAddress.ToString();
            _port = port;
            _instanceId = string.Format("{0}:{1}", _ipAddress, _port);

            DBG.d(string.Format("BlazeWrapper Initialize - {0}", _instanceId));

            // The count goes up only when this wrapper has no instance yet. Calling Initialize
            // again on the same wrapper does not count it twice, so one Dispose still balances one
            // wrapper.
            if (_instance == null)
            {
                using (_wrapperCount.Acquire())
                {
                    // The first wrapper for a key finds no entry and stores 0 + 1 = 1. The second
                    // stores 2, and so on.
                    _wrapperCount[_instanceId] = (_wrapperCount.ContainsKey(_instanceId) ? _wrapperCount[_instanceId] : 0) + 1;
                }
            }

            // Lookup, creation and insertion all happen under one lock. Two wrappers initializing
            // the same key at the same time therefore cannot both create a Blaze and both connect.
            using (_instances.Acquire())
            {
                // True only for the first wrapper of this key. It decides below whether to open
                // the connection or only request a status refresh.
                var createdInstance = !_instances.ContainsKey(_instanceId);
                if (!createdInstance)
                {
                    DBG.d(string.Format("BlazeWrapper Instance {0} already exists", _instanceId));
                    _instance = _instances[_instanceId];
                }
                else
                {
                    DBG.d(string.Format("BlazeWrapper Creating instance {0}", _instanceId));
                    _instance = new Blaze();
                    _instances.Add(_instanceId, _instance);
                }

                DBG.d(string.Format("BlazeWrapper Adding event listeners - {0}", _instanceId));

                // Each wrapper adds its own handlers to the shared instance. One device event
                // therefore reaches every wrapper sharing the key, and each wrapper re-raises it
                // with itself as sender.
                _instance.ConnectionStatusChanged += new ConnectionStatusHandler(onConnectionStatusChanged);
                _instance.AnalogIn12IsStereoChanged += new IntegerHandler(onAnalogIn12IsStereoChanged);
                _instance.AnalogIn34IsStereoChanged += new IntegerHandler(onAnalogIn34IsStereoChanged);
                _instance.AnalogIn56IsStereoChanged += new IntegerHandler(onAnalogIn56IsStereoChanged);
                _instance.AnalogIn78IsStereoChanged += new IntegerHandler(onAnalogIn78IsStereoChanged);
                _instance.ZoneABIsStereoChanged += new IntegerHandler(onZoneABIsStereoChanged);
                _instance.ZoneCDIsStereoChanged += new IntegerHandler(onZoneCDIsStereoChanged);
                _instance.ZoneEFIsStereoChanged += new IntegerHandler(onZoneEFIsStereoChanged);
                _instance.ZoneGHIsStereoChanged += new IntegerHandler(onZoneGHIsStereoChanged);
                _instance.PowerStatusChanged += new StringHandler(onPowerStatusChanged);
                _instance.SignalInStatusChanged += new StringHandler(onSignalInStatusChanged);
                _instance.SignalOutStatusChanged += new StringHandler(onSignalOutStatusChanged);
                _instance.AudioSwitchChanged += new OutputHandler(onAudioSwitchChanged);
                _instance.VolumeNativeChanged += new OutputHandler(onVolumeNativeChanged);
                _instance.VolumeAnalogChanged += new OutputHandler(onVolumeAnalogChanged);
                _instance.VolumePercentageChanged += new OutputHandler(onVolumePercentageChanged);
                _instance.MixCountChanged += new IntegerHandler(onMixCountChanged);
                _instance.MixInputVolumeNativeChanged += new MixInputHandler(onMixInputVolumeNativeChanged);
                _instance.MixInputVolumeAnalogChanged += new MixInputHandler(onMixInputVolumeAnalogChanged);
                _instance.MixInputVolumePercentageChanged += new MixInputHandler(onMixInputVolumePercentageChanged);
                _instance.DuckingModeChanged += new OutputHandler(onDuckingModeChanged);
                _instance.MuteChanged += new OutputHandler(onMuteChanged);
                _instance.InputSignalChanged += new InputHandler(onInputSignalChanged);
                _instance.ZoneSignalChanged += new OutputHandler(onZoneSignalChanged);
                _instance.InputClipChanged += new InputHandler(onInputClipChanged);

                // Listeners are attached before connecting. Status events raised while the first
                // connection is being made are then already delivered to this wrapper.
                if (createdInstance)
                {
                    DBG.d(string.Format("BlazeWrapper Connecting to {0}", _instanceId));
                    // Only the wrapper that created the instance opens the connection. Later
                    // wrappers reuse it, so one device gets one connection however many modules
                    // point at it.
                    _instance.Initialize(_ipAddress, port);
                }
                else
                {
                    // A later wrapper joins an already connected instance and missed the earlier
                    // status events. Requesting the full state makes the device report it again,
                    // and since all wrappers are subscribed, the others receive the same updates
                    // too.
                    _instance.SendGetState();
                }
            }
        }

        public void ConsoleCommand(SimplSharpString cmdString)
        {
            // With an instance, the whole command string is passed to it. Without one, only the
            // debug commands below are handled.
            if (_instance != null)
            {
                _instance.ConsoleCommand(cmdString);
            }
            else
            {
                // Commands are separated by ';', and each command's fields are separated by single
                // spaces. For example, "debug on; debug level 3" gives two commands, and each is
                // handled on its own.
                var cmds = cmdString.ToString().Split(';');
                foreach (var cmd in cmds)
                {
                    var fields = cmd.Trim().Split(' ');
                    // Matching is case-insensitive and uses Contains, so any first word containing
                    // "debug", such as "setdebug", is routed to the debug console.
                    if (fields[0].ToLower().Contains("debug"))
                    {
                        Janus.Debug.Debug.ConsoleCommand(fields);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the ducking mode for an output
        /// </summary>
        public void SetOutputDucking(int output, int duckingMode)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.SetOutputDucking(output, duckingMode);
        }

        /// <summary>
        /// Sets the input for an audio output
        /// </summary>
        public void SetOutputToInput(int output, int input)
        {
            // This is logged before the null check, so a request made before Initialize still
            // leaves a trace, followed by the message below.
            DBG.i($"SetOutputToInput  output {output} <- input {input}");
            if (_instance == null)
            {
                DBG.i($"SetOutputToInput _instance null");
                return;
            }
            _instance.SetOutputToInput(output, input);
        }

        /// <summary>
        /// Sets the native volume level for an audio output
        /// </summary>
        public void SetVolumeNativeLevel(ushort output, ushort value)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.SetVolumeNativeLevel(output, value);
        }

        /// <summary>
        /// Sets the percentage volume level for an audio output
        /// </summary>
        public void SetVolumePercentageLevel(ushort output, ushort value)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.SetVolumePercentageLevel(output, value);
        }

        /// <summary>
        /// Sets the analog volume level for an audio output
        /// </summary>
        public void SetVolumeAnalogLevel(ushort output, ushort value)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.SetVolumeAnalogLevel(output, value);
        }

        /// <summary>
        /// Raises the volume level for an audio output
        /// </summary>
        public void VolumeUp(ushort output)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.VolumeUp(output);
        }

        /// <summary>
        /// Lowers the volume level for an audio output
        /// </summary>
        public void VolumeDown(ushort output)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.VolumeDown(output);
        }

        /// <summary>
        /// Stops the volume change level for an audio output
        /// </summary>
        public void VolumeStop(ushort output)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.VolumeStop(output);
        }

        /// <summary>
        /// Sets the mute state for an audio output to on
        /// </summary>
        public void MuteOn(ushort output)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.MuteOn(output);
        }

        /// <summary>
        /// Sets the mute state for an audio output to off
        /// </summary>
        public void MuteOff(ushort output)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.MuteOff(output);
        }

        /// <summary>
        /// Toggles the mute state for an audio output
        /// </summary>
        public void MuteToggle(ushort output)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.MuteToggle(output);
        }

        /// <summary>
        /// Sets the power state
        /// </summary>
        public void SetPower(ushort state)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.SetPower(state);
        }

        /// <summary>
        /// Aligns the power on all Blazes
        /// </summary>
        public void AlignPower()
        {
            // This acts on the shared instance, so it affects every wrapper using the same address
            // and port.
            if (_instance == null)
            {
                return;
            }
            _instance.AlignPower();
        }

        /// <summary>
        /// Sets the native volume level for a DSP mix input
        /// </summary>
        public void SetMixInputVolumeNativeLevel(ushort mix, ushort channel, ushort value)
        {
            if (_instance == null)
            {
                return;
            }
            // The mix input level goes through the Crestron Home variant of the native-level
            // setter, unlike the percentage and analog setters below.
            _instance.SetMixInputVolumeNativeLevelForCrestronHome(mix, channel, value);
        }

        /// <summary>
        /// Sets the percentage volume level for a DSP mix input
        /// </summary>
        public void SetMixInputVolumePercentageLevel(ushort mix, ushort input, ushort value)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.SetMixInputVolumePercentageLevel(mix, input, value);
        }

        /// <summary>
        /// Sets the analog volume level for a DSP mix input
        /// </summary>
        public void SetMixInputVolumeAnalogLevel(ushort mix, ushort input, ushort value)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.SetMixInputVolumeAnalogLevel(mix, input, value);
        }

        /// <summary>
        /// Sets the unit identify state
        /// </summary>
        public void IdentifyUnit(ushort state)
        {
            if (_instance == null)
            {
                return;
            }
            _instance.IdentifyUnit(state);
        }

        /// <summary>
        /// Initiates a connection. Typically not needed in production (unless after several
        /// failed attempts to connect.)
        /// </summary>
        public void Connect()
        {
            if (_instance == null)
            {
                return;
            }
            // Connect, Disconnect and Reconnect act on the shared connection. Disconnecting from
            // one wrapper also cuts off every other wrapper on the same key.
            _instance.Connect();
        }

        /// <summary>
        /// Disconnect  Disconnects current connection (if any).
        /// </summary>
        public void Disconnect()
        {
            if (_instance == null)
            {
                return;
            }
            _instance.Disconnect();
        }

        /// <summary>
        /// Reconnect  Disconnects, and waits ReconnectInterval, then reconnects. Used internally when
        /// unexpected disconnect.
        /// </summary>
        public void Reconnect()
        {
            if (_instance == null)
            {
                return;
            }
            _instance.Reconnect();
        }

        /// <summary>
        /// Gets the native volume level for a DSP mix input
        /// </summary>
        public ushort GetMixInputVolumeNative(ushort mixId, ushort inputId)
        {
            if (_instance == null)
            {
                // Before Initialize, the getters return 0 or false. Callers cannot tell these
                // apart from a real level of 0 or a hidden input.
                return 0;
            }
            return _instance.GetMixInputVolumeNative(mixId, inputId);
        }

        /// <summary>
        /// Gets the volume level for an audio output
        /// </summary>
        public ushort GetVolumeNative(ushort outputId)
        {
            if (_instance == null)
            {
                return 0;
            }
            return _instance.GetVolumeNative(outputId);
        }

        /// <summary>
        /// Gets the visibility state for an audio input
        /// </summary>
        public bool GetInputVisible(ushort inputId)
        {
            if (_instance == null)
            {
                return false;
            }
            return _instance.GetInputVisible(inputId);
        }

        /// <summary>
        /// Gets the mixer count
        /// </summary>
        public ushort MixerCount
        {
            get
            {
                if (_instance == null)
                {
                    return 0;
                }
                return _instance.MixerCount;
            }
        }

        /// <summary>
        /// onConnectionStatusChanged  handles the connection status change events
        /// </summary>
        private void onConnectionStatusChanged(object sender, ConnectionStatusEventArgs args)
        {
            // Handlers are optional. The null check skips raising when no one has subscribed,
            // since raising an event with no handlers would throw.
            if (ConnectionStatusChanged != null)
            {
                // The sender is this wrapper, not the shared Blaze, so subscribers can tell which
                // module the update came through.
                ConnectionStatusChanged(this, args);
            }
        }

        /// <summary>
        /// onAnalogIn12IsStereoChanged  handles the analogIn12IsStereo change events
        /// </summary>
        private void onAnalogIn12IsStereoChanged(object sender, IntegerEventArgs args)
        {
            if (AnalogIn12IsStereoChanged != null)
            {
                AnalogIn12IsStereoChanged(this, args);
            }
        }

        /// <summary>
        /// onAnalogIn34IsStereoChanged  handles the analogIn34IsStereo change events
        /// </summary>
        private void onAnalogIn34IsStereoChanged(object sender, IntegerEventArgs args)
        {
            if (AnalogIn34IsStereoChanged != null)
            {
                AnalogIn34IsStereoChanged(this, args);
            }
        }

        /// <summary>
        /// onAnalogIn56IsStereoChanged  handles the analogIn56IsStereo change events
        /// </summary>
        private void onAnalogIn56IsStereoChanged(object sender, IntegerEventArgs args)
        {
            if (AnalogIn56IsStereoChanged != null)
            {
                AnalogIn56IsStereoChanged(this, args);
            }
        }

        /// <summary>
        /// onAnalogIn78IsStereoChanged  handles the analogIn78IsStereo change events
        /// </summary>
        private void onAnalogIn78IsStereoChanged(object sender, IntegerEventArgs args)
        {
            if (AnalogIn78IsStereoChanged != null)
            {
                AnalogIn78IsStereoChanged(this, args);
            }
        }

        /// <summary>
        /// onZoneABIsStereoChanged  handles the zoneABIsStereo change events
        /// </summary>
        private void onZoneABIsStereoChanged(object sender, IntegerEventArgs args)
        {
            if (ZoneABIsStereoChanged != null)
            {
                ZoneABIsStereoChanged(this, args);
            }
        }

        /// <summary>
        /// onZoneCDIsStereoChanged  handles the zoneCDIsStereo change events
        /// </summary>
        private void onZoneCDIsStereoChanged(object sender, IntegerEventArgs args)
        {
            if (ZoneCDIsStereoChanged != null)
            {
                ZoneCDIsStereoChanged(this, args);
            }
        }

        /// <summary>
        /// onZoneEFIsStereoChanged  handles the zoneEFIsStereo change events
        /// </summary>
        private void onZoneEFIsStereoChanged(object sender, IntegerEventArgs args)
        {
            if (ZoneEFIsStereoChanged != null)
            {
                ZoneEFIsStereoChanged(this, args);
            }
        }

        /// <summary>
        /// onZoneGHIsStereoChanged  handles the zoneGHIsStereo change events
        /// </summary>
        private void onZoneGHIsStereoChanged(object sender, IntegerEventArgs args)
        {
            if (ZoneGHIsStereoChanged != null)
            {
                ZoneGHIsStereoChanged(this, args);
            }
        }

        /// <summary>
        /// onPowerStatusChanged  handles the powerStatus change events
        /// </summary>
        private void onPowerStatusChanged(object sender, StringEventArgs args)
        {
            if (PowerStatusChanged != null)
            {
                PowerStatusChanged(this, args);
            }
        }

        /// <summary>
        /// onSignalInStatusChanged  handles the signalInStatus change events
        /// </summary>
        private void onSignalInStatusChanged(object sender, StringEventArgs args)
        {
            if (SignalInStatusChanged != null)
            {
                SignalInStatusChanged(this, args);
            }
        }

        /// <summary>
        /// onSignalOutStatusChanged  handles the signalOutStatus change events
        /// </summary>
        private void onSignalOutStatusChanged(object sender, StringEventArgs args)
        {
            if (SignalOutStatusChanged != null)
            {
                SignalOutStatusChanged(this, args);
            }
        }

        /// <summary>
        /// onAudioSwitchChanged  handles the audioSwitch change events
        /// </summary>
        private void onAudioSwitchChanged(object sender, OutputEventArgs args)
        {
            if (AudioSwitchChanged != null)
            {
                AudioSwitchChanged(this, args);
            }
        }

        /// <summary>
        /// onVolumeNativeChanged  handles the volumeNative change events
        /// </summary>
        private void onVolumeNativeChanged(object sender, OutputEventArgs args)
        {
            if (VolumeNativeChanged != null)
            {
                VolumeNativeChanged(this, args);
            }
        }

        /// <summary>
        /// onVolumeAnalogChanged  handles the volumeAnalog change events
        /// </summary>
        private void onVolumeAnalogChanged(object sender, OutputEventArgs args)
        {
            if (VolumeAnalogChanged != null)
            {
                VolumeAnalogChanged(this, args);
            }
        }

        /// <summary>
        /// onVolumePercentageChanged  handles the volumePercentage change events
        /// </summary>
        private void onVolumePercentageChanged(object sender, OutputEventArgs args)
        {
            if (VolumePercentageChanged != null)
            {
                VolumePercentageChanged(this, args);
            }
        }

        /// <summary>
        /// onMixCountChanged  handles the mixCount change events
        /// </summary>
        private void onMixCountChanged(object sender, IntegerEventArgs args)
        {
            if (MixCountChanged != null)
            {
                MixCountChanged(this, args);
            }
        }

        /// <summary>
        /// onMixInputVolumeNativeChanged  handles the mixInputVolumeNative change events
        /// </summary>
        private void onMixInputVolumeNativeChanged(object sender, MixInputEventArgs args)
        {
            if (MixInputVolumeNativeChanged != null)
            {
                MixInputVolumeNativeChanged(this, args);
            }
        }

        /// <summary>
        /// onMixInputVolumeAnalogChanged  handles the mixInputVolumeAnalog change events
        /// </summary>
        private void onMixInputVolumeAnalogChanged(object sender, MixInputEventArgs args)
        {
            if (MixInputVolumeAnalogChanged != null)
            {
                MixInputVolumeAnalogChanged(this, args);
            }
        }

        /// <summary>
        /// onMixInputVolumePercentageChanged  handles the mixInputVolumePercentage change events
        /// </summary>
        private void onMixInputVolumePercentageChanged(object sender, MixInputEventArgs args)
        {
            if (MixInputVolumePercentageChanged != null)
            {
                MixInputVolumePercentageChanged(this, args);
            }
        }

        /// <summary>
        /// onDuckingModeChanged  handles the duckingMode change events
        /// </summary>
        private void onDuckingModeChanged(object sender, OutputEventArgs args)
        {
            if (DuckingModeChanged != null)
            {
                DuckingModeChanged(this, args);
            }
        }

        /// <summary>
        /// onMuteChanged  handles the mute change events
        /// </summary>
        private void onMuteChanged(object sender, OutputEventArgs args)
        {
            if (MuteChanged != null)
            {
                MuteChanged(this, args);
            }
        }

        /// <summary>
        /// onInputSignalChanged  handles the inputSignal change events
        /// </summary>
        private void onInputSignalChanged(object sender, InputEventArgs args)
        {
            if (InputSignalChanged != null)
            {
                InputSignalChanged(this, args);
            }
        }

        /// <summary>
        /// onZoneSignalChanged  handles the zoneSignal change events
        /// </summary>
        private void onZoneSignalChanged(object sender, OutputEventArgs args)
        {
            if (ZoneSignalChanged != null)
            {
                ZoneSignalChanged(this, args);
            }
        }

        /// <summary>
        /// onInputClipChanged  handles the inputClip change events
        /// </summary>
        private void onInputClipChanged(object sender, InputEventArgs args)
        {
            if (InputClipChanged != null)
            {
                InputClipChanged(this, args);
            }
        }

        #region IDisposable Implemented Methods

        /// <summary>
        /// Dispose  disposes of this object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose  disposes of this object
        /// </summary>
        /// <param name="disposing">true if called from Dispose(), otherwise false</param>
        protected virtual void Dispose(bool disposing)
        {
            // Finalizer calls do nothing. Unsubscribing and changing the shared tables are only
            // safe from an explicit Dispose.
            if (!disposing)
            {
                return;
            }

            DBG.d(string.Format("BlazeWrapper Dispose - {0}", _instanceId));

            // This wrapper is the last user when its key is missing from the count or its count is
            // at most 1. For example, with two wrappers on a key, the first Dispose sees 2 and
            // keeps the instance, and the second sees 1 and disposes it. The count stays locked
            // until it is decremented below, so no other Dispose or Initialize reads it between.
            using var countLock = _wrapperCount.Acquire();
            var disposeInstance = _instanceId != null && (!_wrapperCount.ContainsKey(_instanceId) || _wrapperCount[_instanceId] <= 1);

            if (_instance != null)
            {
                // Removing these handlers stops the shared instance from calling into a disposed
                // wrapper. A fresh delegate removes an equal one, because delegates compare by
                // target and method.
                _instance.ConnectionStatusChanged -= new ConnectionStatusHandler(onConnectionStatusChanged);
                _instance.AnalogIn12IsStereoChanged -= new IntegerHandler(onAnalogIn12IsStereoChanged);
                _instance.AnalogIn34IsStereoChanged -= new IntegerHandler(onAnalogIn34IsStereoChanged);
                _instance.AnalogIn56IsStereoChanged -= new IntegerHandler(onAnalogIn56IsStereoChanged);
                _instance.AnalogIn78IsStereoChanged -= new IntegerHandler(onAnalogIn78IsStereoChanged);
                _instance.ZoneABIsStereoChanged -= new IntegerHandler(onZoneABIsStereoChanged);
                _instance.ZoneCDIsStereoChanged -= new IntegerHandler(onZoneCDIsStereoChanged);
                _instance.ZoneEFIsStereoChanged -= new IntegerHandler(onZoneEFIsStereoChanged);
                _instance.ZoneGHIsStereoChanged -= new IntegerHandler(onZoneGHIsStereoChanged);
                _instance.PowerStatusChanged -= new StringHandler(onPowerStatusChanged);
                _instance.SignalInStatusChanged -= new StringHandler(onSignalInStatusChanged);
                _instance.SignalOutStatusChanged -= new StringHandler(onSignalOutStatusChanged);
                _instance.AudioSwitchChanged -= new OutputHandler(onAudioSwitchChanged);
                _instance.VolumeNativeChanged -= new OutputHandler(onVolumeNativeChanged);
                _instance.VolumeAnalogChanged -= new OutputHandler(onVolumeAnalogChanged);
                _instance.VolumePercentageChanged -= new OutputHandler(onVolumePercentageChanged);
                _instance.MixCountChanged -= new IntegerHandler(onMixCountChanged);
                _instance.MixInputVolumeNativeChanged -= new MixInputHandler(onMixInputVolumeNativeChanged);
                _instance.MixInputVolumeAnalogChanged -= new MixInputHandler(onMixInputVolumeAnalogChanged);
                _instance.MixInputVolumePercentageChanged -= new MixInputHandler(onMixInputVolumePercentageChanged);
                _instance.DuckingModeChanged -= new OutputHandler(onDuckingModeChanged);
                _instance.MuteChanged -= new OutputHandler(onMuteChanged);
                _instance.InputSignalChanged -= new InputHandler(onInputSignalChanged);
                _instance.ZoneSignalChanged -= new OutputHandler(onZoneSignalChanged);
                _instance.InputClipChanged -= new InputHandler(onInputClipChanged);

                // Only the last user disposes the instance. Other wrappers still hold it and keep
                // their connection.
                if (disposeInstance)
                {
                    _instance.Dispose();
                    _instance = null;
                }
            }

            // The table entry is removed only for the last user. The next Initialize with the same
            // key then creates a new instance and connects again.
            using (_instances.Acquire())
            {
                if (disposeInstance)
                {
                    _instances.Remove(_instanceId);
                }
            }

            // The decrement runs even when the instance was kept. A missing key is stored as 0 - 1
            // = -1.
            using (_wrapperCount.Acquire())
            {
                // Skipped when Initialize never ran, because there is no key to decrement.
                if (_instanceId != null)
                {
                    _wrapperCount[_instanceId] = (_wrapperCount.ContainsKey(_instanceId) ? _wrapperCount[_instanceId] : 0) - 1;
                }
            }
        }

        #endregion
    }
}
