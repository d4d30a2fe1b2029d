/*
 * Drives a zone audio amplifier with a built-in mixer over a line-based text protocol on a TCP
 * socket. It exposes zone switching, gain, mute, ducking, mixer gain, power and metering as
 * methods and events. Initialize sizes the per-zone arrays from the configured counts, builds a
 * table of regex patterns mapped to feedback parsers and one LevelHandler per zone and per mixer
 * input, then opens the link through an AVSwitchMsgHandler. Once the link reports OPERATIONAL, a
 * batch of GET queries and SUBSCRIBE requests is queued, and replies and unsolicited "+..." lines
 * flow through the on* parsers, which update the shared arrays and raise events. Setters check
 * 1-based indices, translate them to zone letters and device channel numbers, and send SET
 * commands; an acknowledged SET is replayed into the same parser as feedback. Most members index
 * arrays that Initialize builds, so it has to run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using Crestron.SimplSharp;
using Crestron.SimplSharp.WebScripting;

using Janus.Debug;
using Janus.Comms;
using Janus.CWS;
using Janus.Components;
using Janus.MessageHandler;

// IMPORTANT: must increment AssemblyVersion with each new build since assemblies are share globally and cached
[assembly: AssemblyVersion("1.0.0.0")]
namespace Janus.Crestron.Blaze.PowerZone
{
    /// <summary>
    /// Public indices are 1-based (output, mix, input) while the state arrays are 0-based, so every
    /// accessor subtracts one after its own range check.
    /// </summary>
    [ComVisibleAttribute(true)]
    public class Blaze : IDisposable, IJanusCws
    {
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Blaze).FullName);

        //Janus Device Handler spec
        public event ConnectionStatusHandler ConnectionStatusChanged = default(ConnectionStatusHandler);
        /// <summary>
        /// Raised from the IN-*.STEREO reply with 1 when an analog pair (channels 100/101, 102/103,
        /// 104/105, 106/107) is linked as stereo, else 0. The same flags hide the pair's second
        /// channel in GetInputVisible.
        /// </summary>
        public event IntegerHandler AnalogIn12IsStereoChanged = default(IntegerHandler);
        public event IntegerHandler AnalogIn34IsStereoChanged = default(IntegerHandler);
        public event IntegerHandler AnalogIn56IsStereoChanged = default(IntegerHandler);
        public event IntegerHandler AnalogIn78IsStereoChanged = default(IntegerHandler);

        /// <summary>
        /// Raised from the ZONE-*.STEREO reply for the pairs A/B, C/D, E/F and G/H. Only the first
        /// letter of each pair is reported, and no state is kept for these.
        /// </summary>
        public event IntegerHandler ZoneABIsStereoChanged = default(IntegerHandler);
        public event IntegerHandler ZoneCDIsStereoChanged = default(IntegerHandler);
        public event IntegerHandler ZoneEFIsStereoChanged = default(IntegerHandler);
        public event IntegerHandler ZoneGHIsStereoChanged = default(IntegerHandler);

        /// <summary>
        /// PowerStatusChanged carries the SYSTEM.STATUS.STATE text with surrounding double quotes
        /// removed. The two signal events carry the SIGNAL_IN and SIGNAL_OUT text in the same form.
        /// </summary>
        public event StringHandler PowerStatusChanged = default(StringHandler);
        public event StringHandler SignalInStatusChanged = default(StringHandler);
        public event StringHandler SignalOutStatusChanged = default(StringHandler);
        /// <summary>
        /// Reports a zone's source as a 1-based input number, with 0 for no source, translated from
        /// the device channel by getInputFromChannel.
        /// </summary>
        public event OutputHandler AudioSwitchChanged = default(OutputHandler);
        /// <summary>
        /// The three volume events fire together from a zone's LevelHandler feedback. Native is the
        /// 0..80 level with its dB value as text, and the other two use the handler's percent and
        /// analog scalings.
        /// </summary>
        public event OutputHandler VolumeNativeChanged = default(OutputHandler);
        public event OutputHandler VolumeAnalogChanged = default(OutputHandler);
        public event OutputHandler VolumePercentageChanged = default(OutputHandler);
        /// <summary>
        /// Carries the mixer count parsed from the MIX.COUNT reply.
        /// </summary>
        public event IntegerHandler MixCountChanged = default(IntegerHandler);
        /// <summary>
        /// Same three scalings as the zone volume events, keyed by mixer and 1-based input, with
        /// native levels of 0..60.
        /// </summary>
        public event MixInputHandler MixInputVolumeNativeChanged = default(MixInputHandler);
        public event MixInputHandler MixInputVolumeAnalogChanged = default(MixInputHandler);
        public event MixInputHandler MixInputVolumePercentageChanged = default(MixInputHandler);
        /// <summary>
        /// Carries the DuckingMode value as a number; UNKNOWN (-1) arrives as 65535 after the
        /// ushort cast in onZoneDuckingMode.
        /// </summary>
        public event OutputHandler DuckingModeChanged = default(OutputHandler);
        public event OutputHandler MuteChanged = default(OutputHandler);
        /// <summary>
        /// Metering events come from the DYN feedback: signal levels are rounded to whole numbers,
        /// and clip is a single-digit flag. Lines whose input channel or zone letter maps to
        /// nothing are dropped.
        /// </summary>
        public event InputHandler InputSignalChanged = default(InputHandler);
        public event OutputHandler ZoneSignalChanged = default(OutputHandler);
        public event InputHandler InputClipChanged = default(InputHandler);

        /// <summary>
        /// Zone levels 0..80 map to device gain -80..0 dB by subtracting MAX_ZONE_GAIN, e.g. level
        /// 60 is sent as -20 dB and feedback of -20 dB becomes level 60.
        /// </summary>
        public const int MIN_ZONE_GAIN = 0;
        public const int MAX_ZONE_GAIN = 80;
        /// <summary>
        /// Mixer input levels 0..60 map to -60..0 dB the same way, except level 0, which
        /// setMixInputVolume sends as MUTE_MIX_GAIN.
        /// </summary>
        public const int MIN_MIX_GAIN = 0;
        public const int MAX_MIX_GAIN = 60;
        private const int MUTE_MIX_GAIN = -144; //we'll handle muting differently since the current class only knows about -60 to +20, while 50tl has -40 to +20

        /// <summary>
        /// Queues commands and routes each reply to the callback given with SendMessage. Every
        /// Initialize call replaces it with a new instance bound to a fresh socket.
        /// </summary>
        private AVSwitchMsgHandler _msgHandler;
        /// <summary>
        /// Shared web-scripting server; the route returned when this instance registers is kept in
        /// _cwsPath.
        /// </summary>
        private JanusCwsServer _jcws;
        private string _cwsPath;
        private bool _disposed = false;

        /// <summary>
        /// One LevelHandler per zone, indexed by output-1. Its output callback sends gain to the
        /// device, and its feedback callback raises the volume events.
        /// </summary>
        private LevelHandler[] _zoneVolume;
        /// <summary>
        /// Indexed [mix-1, input-1] and sized mixCount by INPUT_COUNT when Initialize runs; later
        /// count changes do not resize it.
        /// </summary>
        private LevelHandler[,] _mixInputVolume;
        /// <summary>
        /// Last known mute per zone. MuteOn and MuteOff set it before the device answers, and mute
        /// feedback overwrites it.
        /// </summary>
        private bool[] _zoneMute;
        /// <summary>
        /// Current source per zone as a 1-based input, with 0 meaning none. AlignPower treats any
        /// nonzero entry as a reason to keep power on.
        /// </summary>
        private int[] _zoneInputs;
        private DuckingMode[] _outputDuckingMode;
        /// <summary>
        /// Follows SYSTEM.STATUS.STATE feedback and is true only for "ON"; AlignPower compares
        /// against it to avoid redundant power commands.
        /// </summary>
        private bool _powerState = false;
        /// <summary>
        /// Set from the IN-*.STEREO reply for channels 100, 102, 104 and 106 in that order; each
        /// one hides the following channel in GetInputVisible.
        /// </summary>
        private bool _analogIn2IsStereo = false;
        private bool _analogIn4IsStereo = false;
        private bool _analogIn6IsStereo = false;
        private bool _analogIn8IsStereo = false;
        /// <summary>
        /// Stays zero until the MIX.COUNT reply arrives, so every mixer setter is rejected before
        /// then.
        /// </summary>
        private ushort _mixerCount = 0;

        public string SelectedSite { get { return _selectedSite; } }
        public string IntegrationID { get; set; }

        private string _selectedSite = "";
        /// <summary>
        /// Null until the first state report, so a non-OPERATIONAL state seen before any connection
        /// raises no DISCONNECTED event.
        /// </summary>
        private bool? _connected = null;

        public bool Connected { get { return _connected == null ? false : (bool)_connected; } }

        /// <summary>
        /// Device channel numbers per source block: analog from 100, S/PDIF from 200, Dante from
        /// 300, mixers from 500. The 400 base is declared but not used by the mapping methods.
        /// </summary>
        private const int INPUT_BASE_ANALOG = 100;
        private const int INPUT_BASE_SPDIF = 200;
        private const int INPUT_BASE_DANTE = 300;
        private const int INPUT_BASE_NOISE = 400;
        private const int INPUT_BASE_MIX = 500;

        // Defaults - these can be changed in the CS! with SetNumberOf
        // The totals set the size of the array for level handlers so need them here to initialize
        private const int INPUT_MAX_ANALOG = 8;
        /// <summary>
        /// These maxima also bound the ranges GetInputVisible can hide, e.g. with INPUT_MAX_DANTE 4
        /// only channels 300..303 can be hidden.
        /// </summary>
        private const int INPUT_MAX_SPDIF = 1;
        private const int INPUT_MAX_DANTE = 4;

        /// <summary>
        /// Sizes the per-zone arrays when Initialize runs. A later ZONE.COUNT reply changes the
        /// value that the range checks use but leaves the arrays as they are.
        /// </summary>
        private int ZONE_COUNT = 8;

        /// <summary>
        /// Read on every channel mapping, so a change renumbers inputs at once; e.g. dropping
        /// analogCount from 8 to 4 moves S/PDIF from input 9 to input 5. The IN-107 and IN-300
        /// probes on connect change these too.
        /// </summary>
        private ushort analogCount = INPUT_MAX_ANALOG;
        private ushort spDifCount = INPUT_MAX_SPDIF;
        private ushort danteCount = INPUT_MAX_DANTE;
        private ushort mixCount = 8;


        /// <summary>
        /// With the defaults this is 8 + 1 + 4 + 8 = 21 inputs, numbered analog first, then S/PDIF,
        /// Dante and mixers; it sets the second dimension of _mixInputVolume.
        /// </summary>
        private int INPUT_COUNT => analogCount + spDifCount + danteCount + mixCount; // works out the amount of input points. Needed for level handling

        public ushort MixerCount => _mixerCount;
        public ushort AnalogCount => analogCount;
        public ushort SPDIFCount => spDifCount;
        public ushort DanteCount => danteCount;
        /// <summary>
        /// Fixed upper bound for SetOutputToInput, equal to the default INPUT_COUNT of 21; it is
        /// not recomputed when the counts change.
        /// </summary>
        private ushort MaxInputs = 21;
        // Constructor
        public Blaze()
        {
            // Gives the field a value from the start so the Connect and Dispose paths can test it.
            // Initialize replaces it with one bound to a socket.
            _msgHandler = new AVSwitchMsgHandler(this);

            IntegrationID = "Blaze";

            DBG.i($"new Blaze");
            //register for CWS interface
            _jcws = JanusCwsServer.Get;
            // Registers this instance so HandleCwsContext receives web requests under CwsRoute.
            _cwsPath = _jcws.RegisterCws(this);

        }

        // Use this to override analog count
        public void setNumberofAnalogInputs(ushort count)
        {
            // Counts set before Initialize also size _mixInputVolume through INPUT_COUNT; counts
            // set afterwards change only the channel mapping.
            analogCount = count;
        }
        public void setNumberofSpDifInputs(ushort count)
        {
            spDifCount = count;
        }
        public void setNumberofDanteInputs(ushort count)
        {
            danteCount = count;
        }
        public void setNumberofMixers(ushort count)
        {
            mixCount = count;
        }

        // The async handlers match device feedback response text and link our processing methods (below)
        Dictionary<string, Action<string>> _asyncHandlers;
        
        private void initAsyncHandlers()
        {
            // Each key is a regex tried against every unsolicited line, and the matching handler
            // gets the whole line. The zone keys accept \w+, but the per-zone parsers map only the
            // letters A..H.
            _asyncHandlers = new Dictionary<string, Action<string>>
            {
                {@"^\+SYSTEM\.STATUS\.STATE", onSystemStatusState},
                {@"^\+SYSTEM\.STATUS\.SIGNAL_IN", onSystemStatusSignalIn},
                {@"^\+SYSTEM\.STATUS\.SIGNAL_OUT", onSystemStatusSignalOut},
                {@"^\+ZONE-\w+\.PRIMARY_SRC", onZonePrimarySrc},
                {@"^\+ZONE-\w+\.GAIN", onZoneGain},
                {@"^\+ZONE-\w+\.MUTE", onZoneMute},
                {@"^\+ZONE-\w+\.DUCK.MODE", onZoneDuckingMode},
                {@"^\+IN-\d+\.DYN\.SIGNAL", onInDynSignal},
                {@"^\+ZONE-\w\.DYN\.SIGNAL", onZoneDynSignal},
                {@"^\+IN-\d+\.DYN\.CLIP", onInDynClip},
                {@"^\+MIX-\d+\.GAIN-\d+", onMixInputGain}
            };
        }

        private void initLevelHandlers()
        {
            // The length comes from ZONE_COUNT as it stood when Initialize allocated the array.
            for (ushort o = 1; o <= _zoneVolume.Count(); ++o)
            {
                // Copied into a per-iteration local because all closures share a for-loop
                // variable; without the copy every callback would use the value left after the
                // loop.
                ushort output = o;

                _zoneVolume[output - 1] = new LevelHandler(MIN_ZONE_GAIN, MAX_ZONE_GAIN);

                // Forwards levels requested through the handler to the device as a SET ZONE gain
                // command via setVolume.
                _zoneVolume[output - 1].onOutputLevelChange = (level) =>
                {
                    DBG.d("_volume.onOutputLevelChange " + level);
                    setVolume(output, (ushort)level);
                };

                // The native text is the dB gain, e.g. level 60 gives "-20"; percent and analog
                // come from the handler's own conversions.
                _zoneVolume[output - 1].onFeedbackLevelChange = (level) =>
                {
                    DBG.d("_volume.onFeedbackLevelChange " + level);

                    if (VolumeNativeChanged != null)
                    {
                        ushort volNative = (ushort)(level);
                        VolumeNativeChanged(this, new OutputEventArgs(output, volNative, (volNative - MAX_ZONE_GAIN).ToString()));
                    }
                    if (VolumePercentageChanged != null)
                    {
                        ushort volPercentage = (ushort)_zoneVolume[output - 1].PercentLevel;
                        VolumePercentageChanged(this, new OutputEventArgs(output, volPercentage, volPercentage.ToString()));
                    }
                    if (VolumeAnalogChanged != null)
                    {
                        ushort volAnalog = (ushort)_zoneVolume[output - 1].AnalogLevel;
                        VolumeAnalogChanged(this, new OutputEventArgs(output, volAnalog, volAnalog.ToString()));
                    }
                };
            }

            // Allocated here rather than in the constructor so it reflects mixCount and the input
            // counts passed to Initialize.
            _mixInputVolume = new LevelHandler[mixCount, INPUT_COUNT];

            for (ushort m = 1; m <= mixCount; ++m)
            {
                // Per-iteration copies for both mix and input, for the same closure reason as the
                // zone loop.
                ushort mix = m;
                for (ushort i = 1; i <= INPUT_COUNT; ++i)
                {
                    ushort input = i;

                    _mixInputVolume[mix - 1, input - 1] = new LevelHandler(MIN_MIX_GAIN, MAX_MIX_GAIN);

                    // Forwards requested levels to setMixInputVolume, which converts 0..60 to dB
                    // and the 1-based input to a device channel.
                    _mixInputVolume[mix - 1, input - 1].onOutputLevelChange = (level) =>
                    {
                        DBG.d("_mixInputVolume.onOutputLevelChange " + level);
                        setMixInputVolume(mix, input, (ushort)level);
                    };

                    // The native text is the level minus 60 dB, e.g. level 45 gives "-15".
                    _mixInputVolume[mix - 1, input - 1].onFeedbackLevelChange = (level) =>
                    {
                        DBG.d("_mixInputVolume.onFeedbackLevelChange " + level);

                        if (MixInputVolumeNativeChanged != null)
                        {
                            ushort volNative = (ushort)(level);
                            MixInputVolumeNativeChanged(this, new MixInputEventArgs(mix, input, volNative, (volNative - MAX_MIX_GAIN).ToString()));
                        }
                        if (MixInputVolumePercentageChanged != null)
                        {
                            ushort volPercentage = (ushort)_mixInputVolume[mix - 1, input - 1].PercentLevel;
                            MixInputVolumePercentageChanged(this, new MixInputEventArgs(mix, input, volPercentage, volPercentage.ToString()));
                        }
                        if (MixInputVolumeAnalogChanged != null)
                        {
                            ushort volAnalog = (ushort)_mixInputVolume[mix - 1, input - 1].AnalogLevel;
                            MixInputVolumeAnalogChanged(this, new MixInputEventArgs(mix, input, volAnalog, volAnalog.ToString()));
                        }
                    };
                }
            }
        }
        // Required Methods
        private void SendConnStatus(SimplSharpString connStatus, ushort connState)
        {
            // Copies the delegate to a local so an unsubscribe between the null check and the call
            // cannot leave it null.
            var handler = ConnectionStatusChanged;
            if (handler != null)
                handler(this, new ConnectionStatusEventArgs(connState, connStatus));
        }

        /// <summary>
        /// Refreshes the stereo links and the power state. Replies go to the same parsers used by
        /// the queries queued on connect.
        /// </summary>
        public void OnSendPoll()
        {
            DBG.d("Poll");

            _msgHandler.SendMessage("GET IN-*.STEREO", "STATUS_IN_STEREO", onGetInputStereoResponse);
            _msgHandler.SendMessage("GET ZONE-*.STEREO", "STATUS_ZONE_STEREO", onGetZoneStereoResponse);
            _msgHandler.SendMessage("GET SYSTEM.STATUS.STATE", "SYSTEM_STATUS", onGetSystemStatusResponse);
            
        }

        /// <summary>
        /// Re-reads the stereo links, all zone gains and all zone mutes.
        /// </summary>
        public void SendGetState()
        {
            DBG.d("SendGetState");

            _msgHandler.SendMessage("GET IN-*.STEREO", "STATUS_IN_STEREO", onGetInputStereoResponse);
            _msgHandler.SendMessage("GET ZONE-*GAIN", "STATUS_GAIN", onGetGainStatusResponse);
            _msgHandler.SendMessage("GET ZONE-*MUTE", "STATUS_MUTE", onGetMuteStatusResponse);
        }

        /// <summary>
        /// Every pattern is tried instead of stopping at the first match, so a line that matches
        /// several keys is handled several times.
        /// </summary>
        public void OnAsyncMessage(string message)
        {
            DBG.d("OnAsyncMessage " + message);
            foreach (var pair in _asyncHandlers)
            {
                Match match = Regex.Match(message, pair.Key);

                if (match.Success)
                {
                    DBG.d("handler: " + pair.Key);
                    pair.Value.Invoke(message);
                }
            }
        }

        /// <summary>
        /// Walks the blocks in order: analog, S/PDIF, Dante, mixer. With the default counts 1→100,
        /// 8→107, 9→200, 10→300, 13→303, 14→500 and 21→507. Zero, negative or too-large inputs give
        /// 0, which PRIMARY_SRC receives as no source.
        /// </summary>
        private int getChannelFromInput(int input)
        {
            if (input < 1)
            {
                return 0;
            }

            if (input <= analogCount)
            {
                return input - 1 + INPUT_BASE_ANALOG;
            }

            if (input <= (analogCount + spDifCount))
            {
                return input - (1 + analogCount) + INPUT_BASE_SPDIF;
            }

            if (input <= (analogCount + spDifCount + danteCount))
            {
                return input - (1 + analogCount + spDifCount) + INPUT_BASE_DANTE;
            }

            if (input <= (analogCount + spDifCount + danteCount + mixCount))
            {
                return input - (1 + analogCount + spDifCount + danteCount) + INPUT_BASE_MIX;
            }

            return 0;
        }


        /// <summary>
        /// Inverse of getChannelFromInput; with the defaults 107→8, 200→9, 303→13 and 500→14. A
        /// channel outside every populated block, or text that does not parse, gives -1.
        /// </summary>
        private int getInputFromChannel(string channelString)
        {
            try
            {
                int channel = Int32.Parse(channelString);

                // A zone with no source reports channel 0, which maps to input 0 rather than -1 so
                // it still updates _zoneInputs.
                if (channel == 0) {
                    return 0;
                }

                DBG.d("getInputFromChannel channel: " + channel + " analogCount " + analogCount);
                if (channel >= INPUT_BASE_ANALOG && channel < (INPUT_BASE_ANALOG + analogCount))
                {
                    return channel - INPUT_BASE_ANALOG + 1;
                }

                if (channel >= INPUT_BASE_SPDIF && channel < (INPUT_BASE_SPDIF + spDifCount))
                {
                    return channel - INPUT_BASE_SPDIF + 1 + analogCount;
                }

                if (channel >= INPUT_BASE_DANTE && channel < (INPUT_BASE_DANTE + danteCount))
                {
                    return channel - INPUT_BASE_DANTE + 1 + analogCount + spDifCount;
                }
                if (channel >= INPUT_BASE_MIX && channel < (INPUT_BASE_MIX + mixCount))
                {
                    return channel - INPUT_BASE_MIX + 1 + analogCount + spDifCount + danteCount;
                }
            }
            catch (Exception)
            {
                DBG.e("Error parsing input channel");
            }

            return -1;
        }

        /// <summary>
        /// Zones are letters: 64 + 1 is 65, 'A', so output 8 gives 'H'. There is no range check
        /// here; callers check first.
        /// </summary>
        private char getZoneFromOutput(int output)
        {
            return (char)(64 + output);
        }

        /// <summary>
        /// 'C' - 64 gives 3; any character outside A..H gives -1.
        /// </summary>
        private int getOutputFromZone(char zone)
        {
            int output = -1;
            if (zone >= 'A' && zone <= 'H')
            {
                output = zone - 64;
            }
            return output;
        }

        /// <summary>
        /// iDuckingMode must be a defined DuckingMode value, which includes UNKNOWN (-1). The enum
        /// is formatted by name, e.g. output 1 with mode 1 sends "SET ZONE-A.DUCK.MODE DUCKER".
        /// </summary>
        public void SetOutputDucking(int output, int iDuckingMode)
        {
            if (output == 0 ||
                output > ZONE_COUNT ||
                !Enum.IsDefined(typeof(DuckingMode), iDuckingMode))
            {
                DBG.w(string.Format("SetOutputDucking Out Of Range - output: {0} duckingMode: {1}",
                    output.ToString(),
                    iDuckingMode.ToString()));
                return;
            }

            DBG.d(string.Format("SetOutputDucking: output: {0} duckingMode: {1}",
                output.ToString(),
                iDuckingMode.ToString()));
            char zone = getZoneFromOutput(output);
            DuckingMode eDuckingMode = (DuckingMode)iDuckingMode;

            string msg = string.Format("SET ZONE-{0}.DUCK.MODE {1}", zone, eDuckingMode);
            string key = string.Format("DUCKMODE-{0}", zone);
            _msgHandler.SendMessage(msg, key, onSetDuckingModeResponse);
        }

        /// <summary>
        /// Input 0 passes the check and maps to channel 0. The acknowledgement is replayed through
        /// onZonePrimarySrc and raises AudioSwitchChanged.
        /// </summary>
        public void SetOutputToInput(int output, int input)
        {
            DBG.d(string.Format("SetOutputToInput: output: {0} input: {1} MaxInputs: {2} ZONE_COUNT: {3}", output.ToString(), input.ToString(), MaxInputs.ToString(), ZONE_COUNT.ToString()));
            if (output == 0 || output > ZONE_COUNT || input < 0 || input > MaxInputs)
            // input = 0 is paniced mute so we allow that through
            {
                DBG.w(string.Format("SetOutputToInput Out Of Range - output: {0} input: {1} ZONE_COUNT{2} ZONE_COUNT{3}", output.ToString(), input.ToString(), ZONE_COUNT.ToString(), INPUT_COUNT.ToString()));

                return;
            }

            // Stored before sending so AlignPower sees the new route right away.
            _zoneInputs[output - 1] = input;

            char zone = getZoneFromOutput(output);
            int channel = getChannelFromInput(input);

            string msg = string.Format("SET ZONE-{0}.PRIMARY_SRC {1}", zone, channel);
            string key = string.Format("SWITCH-{0}", zone);
            _msgHandler.SendMessage(msg, key, onSetSwitchResponse);
        }

        /// <summary>
        /// Sets the 0..80 level on the zone's LevelHandler, whose output callback sends gain
        /// through setVolume.
        /// </summary>
        public void SetVolumeNativeLevel(ushort output, ushort value)
        {
            if (output == 0 || output > _zoneVolume.Count())
            {
                DBG.w(string.Format("SetVolumeNativeLevel Out Of Range - zone: {0} value: {1}", output.ToString(), value.ToString()));
                return;
            }

            DBG.d(string.Format("SetVolumeNativeLevel: output: {0} value: {1}", output.ToString(), value.ToString()));

            _zoneVolume[output - 1].Level = value;
        }

        /// <summary>
        /// Same as the native setter but in the handler's percent scale.
        /// </summary>
        public void SetVolumePercentageLevel(ushort output, ushort value)
        {
            if (output == 0 || output > _zoneVolume.Count())
            {
                DBG.w(string.Format("SetVolumePercentageLevel Out Of Range - zone: {0} value: {1}", output.ToString(), value.ToString()));
                return;
            }

            DBG.d(string.Format("SetVolumePercentageLevel: output: {0} value: {1}", output.ToString(), value.ToString()));

            _zoneVolume[output - 1].SetPercentLevel = value;
        }

        public void SetVolumeAnalogLevel(ushort output, ushort value)
        {
            if (output == 0 || output > _zoneVolume.Count())
            {
                DBG.w(string.Format("SetVolumeAnalogLevel Out Of Range - zone: {0} value: {1}", output.ToString(), value.ToString()));
                return;
            }

            DBG.d(string.Format("SetVolumeAnalogLevel: output: {0} value: {1}", output.ToString(), value.ToString()));

            _zoneVolume[output - 1].SetAnalogLevel = value;
        }

        /// <summary>
        /// The gain is value - 80, e.g. output 3 with value 60 sends "SET ZONE-C.GAIN -20". Values
        /// above 80 are rejected; a ushort can never be below MIN_ZONE_GAIN.
        /// </summary>
        private void setVolume(ushort output, ushort value)
        {
            if (output == 0 || value < MIN_ZONE_GAIN || value > MAX_ZONE_GAIN)
            {
                DBG.w(string.Format("setVolume Out Of Range - zone: {0} value: {1}", output.ToString(), value.ToString()));
                return;
            }

            int iGain = (value - MAX_ZONE_GAIN);
            DBG.d(string.Format("setVolume: zone: {0} gain: {1}dB", output.ToString(), iGain.ToString()));

            char zone = getZoneFromOutput(output);

            string msg = string.Format("SET ZONE-{0}.GAIN {1}", zone, iGain.ToString());
            string key = string.Format("SETVOL-{0}", zone);
            _msgHandler.SendMessage(msg, key, onSetGainResponse);
        }

        /// <summary>
        /// Starts a ramp on the zone's LevelHandler, which VolumeStop ends. Levels from the ramp
        /// reach the device through the output callback.
        /// </summary>
        public void VolumeUp(ushort output)
        {
            if (output == 0 || output > _zoneVolume.Count())
            {
                DBG.w(string.Format("VolumeUp Out Of Range - output: {0}", output.ToString()));
                return;
            }

            DBG.d("VolumeUp()");

            _zoneVolume[output - 1].RampUp();
        }

        public void VolumeDown(ushort output)
        {
            if (output == 0 || output > _zoneVolume.Count())
            {
                DBG.w(string.Format("VolumeDown Out Of Range - output: {0}", output.ToString()));
                return;
            }

            DBG.d("VolumeDown");

            _zoneVolume[output - 1].RampDown();
        }

        public void VolumeStop(ushort output)
        {
            if (output == 0 || output > _zoneVolume.Count())
            {
                DBG.w(string.Format("VolumeStop Out Of Range - output: {0}", output.ToString()));
                return;
            }

            DBG.d("VolumeStop");
            _zoneVolume[output - 1].StopRamp();
        }

        /// <summary>
        /// Skips the send when the stored flag already says muted. The flag is set before the
        /// reply, and the acknowledgement replays the command through onZoneMute.
        /// </summary>
        public void MuteOn(ushort output)
        {
            if (output == 0 || output > _zoneMute.Count())
            {
                DBG.w(string.Format("MuteOn Out Of Range - output: {0}", output.ToString()));
                return;
            }

            if (_zoneMute[output - 1])
            {
                DBG.d(string.Format("MuteOn already muted - output: {0}", output.ToString()));
                return;
            }

            DBG.d(string.Format("MuteOn {0} of {1}", output, ZONE_COUNT));
            char zone = getZoneFromOutput(output);
            _zoneMute[output - 1] = true;

            string msg = string.Format("SET ZONE-{0}.MUTE 1", zone);
            string key = string.Format("MUTE-{0}", zone);
            _msgHandler.SendMessage(msg, key, onSetMuteResponse);
        }

        /// <summary>
        /// Mirror of MuteOn: it sends nothing if the zone is already stored as unmuted.
        /// </summary>
        public void MuteOff(ushort output)
        {
            if (output == 0 || output > _zoneMute.Count())
            {
                DBG.w(string.Format("MuteOff Out Of Range - output: {0}", output.ToString()));
                return;
            }

            if (!_zoneMute[output - 1])
            {
                DBG.d(string.Format("MuteOff already umuted - output: {0}", output.ToString()));
                return;
            }

            DBG.d(string.Format("MuteOff {0} of {1}", output, ZONE_COUNT));
            char zone = getZoneFromOutput(output);
            _zoneMute[output - 1] = false;

            string msg = string.Format("SET ZONE-{0}.MUTE 0", zone);
            string key = string.Format("MUTE-{0}", zone);
            _msgHandler.SendMessage(msg, key, onSetMuteResponse);
        }

        /// <summary>
        /// Guarded by ZONE_COUNT, then dispatches on the stored flag, so MuteOn or MuteOff runs its
        /// own checks again.
        /// </summary>
        public void MuteToggle(ushort output)
        {
            if (output == 0 || output > ZONE_COUNT)
            {
                DBG.w(string.Format("MuteToggle Out Of Range - output: {0}", output.ToString()));
                return;
            }

            DBG.d("MuteToggle");

            if (_zoneMute[output - 1])
            {
                MuteOff(output);
            }
            else
            {
                MuteOn(output);
            }
        }

        /// <summary>
        /// Sends a bare POWER_ON or POWER_OFF line with no reply callback; the power state is
        /// learned only from SYSTEM.STATUS.STATE feedback.
        /// </summary>
        private void setPowerState(ushort state)
        {
            DBG.d("Power" + state);

            string msg = state > 0 ? "POWER_ON" : "POWER_OFF";
            string key = "POWER";

            _msgHandler.SendMessage(msg, key); // no response handler for power on/off
        }

        public void SetPower(ushort state)
        {
            setPowerState(state);
        }

        /// <summary>
        /// Wants power on when any zone has a source and off when none does, and sends nothing if
        /// _powerState already agrees. E.g. all _zoneInputs 0 while the device reports ON sends
        /// POWER_OFF.
        /// </summary>
        public void AlignPower()
        {
            bool shouldBeOn = _zoneInputs.Any(item => item != 0);
            if (shouldBeOn == _powerState)
            {
                return;
            }

            DBG.d(string.Format("AlignPower - let's turn {0}", shouldBeOn ? "ON" : "OFF"));
            SetPower(shouldBeOn ? (ushort)1 : (ushort)0);
        }

        /// <summary>
        /// Takes a device channel number rather than an input, e.g. channel 200 resolves to input 9
        /// with the default counts, then sets the level on that mixer's handler.
        /// </summary>
        public void SetMixInputVolumeNativeLevelForCrestronHome(ushort mix, ushort channel, ushort value)
        {
            DBG.d(string.Format("SetMixInputVolumeNativeLevelForCrestronHome: _mixerCount: {0}", _mixerCount));
            if (mix == 0 || mix > _mixerCount)
            {
                DBG.w(string.Format("SetMixInputVolumeNativeLevel Out Of Range - mix: {0} channel: {1} value: {2}", mix.ToString(), channel, value.ToString()));
                return;
            }
            int input = getInputFromChannel((channel.ToString()));

            DBG.d(string.Format("SetMixInputVolumeNativeLevel: mix: {0} input: {1} value: {2}", mix.ToString(), input.ToString(), value.ToString()));

            _mixInputVolume[mix - 1, input - 1].Level = value;
        }
        /// <summary>
        /// Here input is already 1-based and indexes the array directly.
        /// </summary>
        public void SetMixInputVolumeNativeLevel(ushort mix, ushort input, ushort value)
        {
            if (mix == 0 || mix > _mixerCount)
            {
                DBG.w(string.Format("SetMixInputVolumeNativeLevel Out Of Range - mix: {0} input: {1} value: {2}", mix.ToString(), input.ToString(), value.ToString()));
                return;
            }

            DBG.d(string.Format("SetMixInputVolumeNativeLevel: mix: {0} input: {1} value: {2}", mix.ToString(), input.ToString(), value.ToString()));

            _mixInputVolume[mix - 1, input - 1].Level = value;
        }

        public void SetMixInputVolumePercentageLevel(ushort mix, ushort input, ushort value)
        {
            if (mix == 0 || mix > _mixerCount)
            {
                DBG.w(string.Format("SetMixInputVolumePercentageLevel Out Of Range - mix: {0} input: {1} value: {2}", mix.ToString(), input.ToString(), value.ToString()));
                return;
            }

            DBG.d(string.Format("SetMixInputVolumePercentageLevel: mix: {0} input: {1} value: {2}", mix.ToString(), input.ToString(), value.ToString()));

            _mixInputVolume[mix - 1, input - 1].SetPercentLevel = value;
        }

        public void SetMixInputVolumeAnalogLevel(ushort mix, ushort input, ushort value)
        {
            if (mix == 0 || mix > _mixerCount)
            {
                DBG.w(string.Format("SetMixInputVolumeAnalogLevel Out Of Range - mix: {0} input: {1} value: {2}", mix.ToString(), input.ToString(), value.ToString()));
                return;
            }

            DBG.d(string.Format("SetMixInputVolumeAnalogLevel: mix: {0} input: {1} value: {2}", mix.ToString(), input.ToString(), value.ToString()));

            _mixInputVolume[mix - 1, input - 1].SetAnalogLevel = value;
        }

        /// <summary>
        /// Level 0 is sent as MUTE_MIX_GAIN; any other level gives gain = value - 60. E.g. mixer 2,
        /// input 9 and value 45 send "SET MIX-2.GAIN-200 -15".
        /// </summary>
        private void setMixInputVolume(ushort mix, ushort input, ushort value)
        {
            if (mix == 0 || mix > _mixerCount || value < MIN_MIX_GAIN || value > MAX_MIX_GAIN)
            {
                DBG.w(string.Format("SetMixInputVolume Out Of Range - mix: {0} input: {1} value: {2}", mix.ToString(), input.ToString(), value.ToString()));
                return;
            }

            int gain = (value == 0 ? MUTE_MIX_GAIN : (value - MAX_MIX_GAIN));
            DBG.d(string.Format("setMixInputVolume: mix: {0} input: {1} gain: {2}dB", mix.ToString(), input.ToString(), gain.ToString()));

            int channel = getChannelFromInput(input);

            string msg = string.Format("SET MIX-{0}.GAIN-{1} {2}", mix, channel, gain);
            string key = string.Format("SETMIX-{0}-{1}", mix, channel);
            _msgHandler.SendMessage(msg, key, onSetMixInputGainResponse);
        }

        /// <summary>
        /// Powers the unit on before starting the locate indication; stopping it leaves power
        /// unchanged.
        /// </summary>
        public void IdentifyUnit(ushort state)
        {
            DBG.d("Identify" + state);
            if (state > 0)
            {
                DBG.v("start identifying");
                setPowerState(1);

                _msgHandler.SendMessage("SET SETUP.SYSTEM.LOCATING 1", "IDENTIFY");
            }
            else
            {
                _msgHandler.SendMessage("SET SETUP.SYSTEM.LOCATING 0", "IDENTIFY");
            }
        }

        /// <summary>
        /// Id 0, an id past the array, or a call before Initialize throws inside the try and
        /// returns 0.
        /// </summary>
        public ushort GetVolumeNative(ushort outputId) // for volume slider
        {
            try
            {
                return (ushort)(_zoneVolume[outputId - 1]).Level;
            }
            catch (Exception e)
            {
                DBG.w("GetVolumeNative - caught exception " + e.ToString());
                return 0;
            }
        }

        /// <summary>
        /// channelId is a device channel. One that maps to input -1 indexes out of range, and the
        /// catch returns 0.
        /// </summary>
        public ushort GetMixInputVolumeNative(ushort mixId, ushort channelId) // for volume slider
        {
            int input = getInputFromChannel(channelId.ToString());
            try
            {
                return (ushort)(_mixInputVolume[mixId - 1, input - 1]).Level;
            }
            catch (Exception e)
            {
                DBG.w("GetMixInputGain - caught exception " + e.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Hides channels beyond the configured counts in each block. For example, with 4 analog
        /// inputs, 104..107 are hidden. The second input of a stereo analog pair is hidden too.
        /// Channels outside the analog, S/PDIF and Dante blocks are always visible.
        /// </summary>
        public bool GetInputVisible(ushort channelId)
        { 
            DBG.i($"GetInputVisible- channelId: {channelId} analogCount: {analogCount} spDifCount: {spDifCount} danteCount {danteCount}");

            // The sums are int, so analogCount 0 gives a lower bound of 99 and hides all of
            // 100..107; spDifCount 0 likewise hides channel 200.
            if (channelId > INPUT_BASE_ANALOG + analogCount - 1 && channelId < INPUT_BASE_ANALOG + INPUT_MAX_ANALOG)
            {
                return false;
            }
            if (channelId > INPUT_BASE_SPDIF + spDifCount - 1 && channelId < INPUT_BASE_SPDIF + INPUT_MAX_SPDIF)
            {
                return false;
            }
            if (channelId > INPUT_BASE_DANTE + danteCount - 1 && channelId < INPUT_BASE_DANTE + INPUT_MAX_DANTE)
            {
                return false;
            }

            // A stereo pair is reported on its first channel, so here the partner 101, 103, 105 or
            // 107 is hidden.
            if (channelId == INPUT_BASE_ANALOG + 1 && _analogIn2IsStereo)
            {
                return false;
            }
            if (channelId == INPUT_BASE_ANALOG + 3 && _analogIn4IsStereo)
            {
                return false;
            }
            if (channelId == INPUT_BASE_ANALOG + 5 && _analogIn6IsStereo)
            {
                return false;
            }
            if (channelId == INPUT_BASE_ANALOG + 7 && _analogIn8IsStereo)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The message handler reports a connected link as OPERATIONAL. Any other state counts
        /// as disconnected.
        /// </summary>
        private void ConnectionStateChanged(int newState, int oldState)
        {
            // Acts only on changes of state: a repeated OPERATIONAL report, or a repeated
            // disconnected one, does nothing.
            if (newState == MessageHandlerBase.OPERATIONAL)
            {
                DBG.v("CONNECTED");
                if (_connected == null || !(bool)_connected)
                {
                    _connected = true;
                    SendConnStatus("CONNECTED", 1);

                    // get initial values
                    _msgHandler.SendMessage("GET ZONE.COUNT", "zoneCount", onGetZoneCountResponse);
                    _msgHandler.SendMessage("GET SYSTEM.STATUS.STATE", "SYSTEM_STATUS", onGetSystemStatusResponse);
                    _msgHandler.SendMessage("GET ZONE-*GAIN", "STATUS_GAIN", onGetGainStatusResponse);
                    _msgHandler.SendMessage("GET ZONE-*MUTE", "STATUS_MUTE", onGetMuteStatusResponse);
                    _msgHandler.SendMessage("GET ZONE-*PRIMARY_SRC", "STATUS_PRIMARY_SRC", onGetPrimarySrcStatusResponse);
                    _msgHandler.SendMessage("GET ZONE-*DUCK.MODE", "DUCKING_MODE", onGetOutputDuckingModeResponse);
                    _msgHandler.SendMessage("GET MIX.COUNT", "mixCount", onGetMixCountResponse);
                    _msgHandler.SendMessage("GET IN-300.NAME", "HasDante", onHasDanteResponse);
                    _msgHandler.SendMessage("GET IN-107.NAME", "Has8Analogs", onHas8AnalogResponse);
                    _msgHandler.SendMessage("GET MIX-*GAIN-*", "STATUS_MIX_GAIN", onGetMixInputGainStatusResponse);
                    _msgHandler.SendMessage("SUBSCRIBE REG", "SUBSCRIBE", onSubscribeResponse);
                    _msgHandler.SendMessage("SUBSCRIBE DYN 0.2", "SUBSCRIBE_DYN", onSubscribeResponse);
                }
            }
            else
            {
                DBG.v("DISCONNECTED");
                if (_connected != null && (bool)_connected)
                {
                    _connected = false;
                    SendConnStatus("DISCONNECTED", 0);
                }
            }
        }

        /// <summary>
        /// Subscribe replies carry nothing that is used; they are only logged.
        /// </summary>
        private void onSubscribeResponse(string body, string err, string lastSent)
        {
            DBG.d("OnSubscribeResponse");
        }

        /// <summary>
        /// An error returns without a replay, so a rejected SET raises no feedback event. Otherwise
        /// the replay through onZoneDuckingMode stores the mode and raises DuckingModeChanged.
        /// </summary>
        internal void onSetDuckingModeResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to " + lastSent + ": " + err);
                return;
            }

            DBG.d("onSetDuckingModeResponse");
            handleLastSent(lastSent, onZoneDuckingMode);
        }

        internal void onSetSwitchResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to " + lastSent + ": " + err);
                return;
            }

            DBG.d("OnSetSwitchResponse");
            handleLastSent(lastSent, onZonePrimarySrc);
        }

        /// <summary>
        /// The replayed line looks like "+ZONE-A.GAIN -20\n", which onZoneGain turns back into
        /// level 60 on zone A's handler.
        /// </summary>
        internal void onSetGainResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to " + lastSent + ": " + err);
                return;
            }

            DBG.d("OnSetGainResponse");
            handleLastSent(lastSent, onZoneGain);
        }

        /// <summary>
        /// The replay confirms the flag set in MuteOn or MuteOff and raises MuteChanged.
        /// </summary>
        internal void onSetMuteResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to " + lastSent + ": " + err);
                return;
            }

            DBG.d("onSetMuteResponse " + body);
            handleLastSent(lastSent, onZoneMute);
        }

        /// <summary>
        /// The replay turns e.g. "SET MIX-2.GAIN-200 -15" into feedback that onMixInputGain stores
        /// as level 45 for mixer 2, input 9.
        /// </summary>
        internal void onSetMixInputGainResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to " + lastSent + ": " + err);
                return;
            }

            DBG.d("onSetMixInputGainResponse");
            handleLastSent(lastSent, onMixInputGain);
        }

        /// <summary>
        /// The whole body is treated as one status line.
        /// </summary>
        internal void onGetSystemStatusResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to GET SYSTEM.STATUS.STATE: " + err);
                return;
            }

            DBG.d("onSystemStatusResponse " + body);
            onSystemStatusState(body);
        }

        internal void onGetGainStatusResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to GET ZONE-*.GAIN: " + err);
                return;
            }

            DBG.d("onGetGainStatusResponse: " + body);

            // Each reply line is matched on its own, trailing newline included, because
            // onZoneGain's pattern needs that newline; a final line without one is skipped.
            string zoneGainPattern = @"\+ZONE-\w+\.GAIN\s+.*\n";

            for (Match match = Regex.Match(body, zoneGainPattern); match.Success; match = match.NextMatch())
            {
                DBG.d("onGetGainStatusResponse zone: " + match.Value);
                onZoneGain(match.Value);
            }
        }

        internal void onGetMuteStatusResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to GET ZONE-*.MUTE: " + err);
                return;
            }

            DBG.d("onGetMuteStatusResponse: " + body);

            string zoneMutePattern = @"\+ZONE-\w+\.MUTE\s+.*\n";

            for (Match match = Regex.Match(body, zoneMutePattern); match.Success; match = match.NextMatch())
            {
                DBG.d("onGetMuteStatusResponse zone: " + match.Value);
                onZoneMute(match.Value);
            }
        }

        internal void onGetPrimarySrcStatusResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to GET ZONE-*.PRIMARY_SRC: " + err);
                return;
            }

            DBG.d("onGetPrimarySrcStatusResponse: " + body);

            string primarySrcPattern = @"\+ZONE-\w+\.PRIMARY_SRC\s+.*\n";

            for (Match match = Regex.Match(body, primarySrcPattern); match.Success; match = match.NextMatch())
            {
                DBG.d("onGetPrimarySrcStatusResponse zone: " + match.Value);
                onZonePrimarySrc(match.Value);
            }
        }

        /// <summary>
        /// Only channels 100, 102, 104 and 106 carry flags. A line needs a single digit followed by
        /// a newline to count.
        /// </summary>
        internal void onGetInputStereoResponse(string body, string err, string lastSent)
        {
            try{
                if (!string.IsNullOrEmpty(err))
                {
                    DBG.w("Error response to GET IN-*.STEREO: " + err);
                    return;
                }

                DBG.d("onGetInputStereoResponse: " + body);

                //+IN-100.STEREO 0

                string inputStereoPattern = @"IN-(\d+)\.STEREO\s+(\d)\n";

                for (Match match = Regex.Match(body, inputStereoPattern); match.Success; match = match.NextMatch())
                {
                    string input = match.Groups[1].ToString();
                    int stereo = Int32.Parse(match.Groups[2].ToString());
                    DBG.d("onGetInputStereo input: " + input + " stereo " + stereo);
                    if (input == "100")
                    {
                        _analogIn2IsStereo = stereo == 1;
                        if (AnalogIn12IsStereoChanged != null)
                        {
                            AnalogIn12IsStereoChanged(this, new IntegerEventArgs((ushort)stereo));
                        }
                    }
                    else if (input == "102")
                    {
                        _analogIn4IsStereo = stereo == 1;
                        if (AnalogIn34IsStereoChanged != null)
                        {
                            AnalogIn34IsStereoChanged(this, new IntegerEventArgs((ushort)stereo));
                        }
                    }
                    else if (input == "104")
                    {
                        _analogIn6IsStereo = stereo == 1;
                        if (AnalogIn56IsStereoChanged != null)
                        {
                            AnalogIn56IsStereoChanged(this, new IntegerEventArgs((ushort)stereo));
                        }
                    }
                    else if (input == "106")
                    {
                        _analogIn8IsStereo = stereo == 1;
                        if (AnalogIn78IsStereoChanged != null)
                        {
                            AnalogIn78IsStereoChanged(this, new IntegerEventArgs((ushort)stereo));
                        }
                    }
                }
            }catch(Exception e) {
                DBG.e("Caught exception! " + e.ToString());
            }
        }

        internal void onGetZoneStereoResponse(string body, string err, string lastSent)
        {
            try
            {
                // Unlike the other readers, an error is only logged and the body is still parsed.
                if (!string.IsNullOrEmpty(err))
                {
                    DBG.w("Error response to GET ZONE-*.STEREO: " + err);
                }

                DBG.d("onGetZoneStereoResponse: " + body);


                string zoneStereoPattern = @"ZONE-([ACEG])\.STEREO\s+(\d)\n";

                for (Match match = Regex.Match(body, zoneStereoPattern); match.Success; match = match.NextMatch())
                {
                    string zone = match.Groups[1].ToString();
                    int stereo = Int32.Parse(match.Groups[2].ToString());
                    DBG.d("onGetZoneStereo zone: " + zone + " stereo " + stereo);
                    if (zone == "A")
                    {
                        if (ZoneABIsStereoChanged != null)
                        {
                            ZoneABIsStereoChanged(this, new IntegerEventArgs((ushort)stereo));
                        }
                    }
                    else if (zone == "C")
                    {
                        if (ZoneCDIsStereoChanged != null)
                        {
                            ZoneCDIsStereoChanged(this, new IntegerEventArgs((ushort)stereo));
                        }
                    }
                    else if (zone == "E")
                    {
                        if (ZoneEFIsStereoChanged != null)
                        {
                            ZoneEFIsStereoChanged(this, new IntegerEventArgs((ushort)stereo));
                        }
                    }
                    else if (zone == "G")
                    {
                        if (ZoneGHIsStereoChanged != null)
                        {
                            ZoneGHIsStereoChanged(this, new IntegerEventArgs((ushort)stereo));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DBG.e("Caught exception! " + e.ToString());
            }
        }

        internal void onGetZoneCountResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to GET MIX.COUNT: " + err);
                return;
            }

            // Captures a single digit after ZONE.COUNT.
            string zoneCountPattern = @"ZONE.COUNT\s+(\d)";

            Match match = Regex.Match(body, zoneCountPattern);

            if (!match.Success)
            {
                DBG.w("Error response to GET ZONE.COUNT: " + body);
                return;
            }

            DBG.d("onGetZoneCountResponse: " + body);
            DBG.d("onGetZoneCountResponse: " + match.Groups[1].ToString());
            // Updates only the range checks that read ZONE_COUNT; the arrays keep their Initialize
            // size.
            ZONE_COUNT = UInt16.Parse(match.Groups[1].ToString());
        }

        internal void onGetMixCountResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to GET MIX.COUNT: " + err);
                return;
            }

            string mixCountPattern = @"MIX.COUNT\s+(\d)";

            Match match = Regex.Match(body, mixCountPattern);

            if (!match.Success)
            {
                DBG.w("Error response to GET MIX.COUNT: " + body);
                return;
            }

            DBG.d("onGetMixCountResponse: " + body);
            DBG.d("onGetMixCountResponse: " + match.Groups[1].ToString());
            // Both fields receive the count. _mixerCount bounds the mixer setters, and mixCount
            // extends INPUT_COUNT and the mixer channel block.
            _mixerCount = UInt16.Parse(match.Groups[1].ToString());
            mixCount= UInt16.Parse(match.Groups[1].ToString());
            if (MixCountChanged != null)
            {
                MixCountChanged(this, new IntegerEventArgs(_mixerCount));
            }
        }
        internal void onHas8AnalogResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to GET IN-108.NAME: " + err);
                // An error reply to the IN-107 probe counts as a four-input model
                // (INPUT_MAX_ANALOG / 2); any other reply keeps eight.
                analogCount = INPUT_MAX_ANALOG/2;
                return;
            }
            else
            { 
                DBG.d("onHas8AnalogResponse: " + body);
                analogCount = INPUT_MAX_ANALOG;
            }
        }
        internal void onHasDanteResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to GET IN-300.NAME: " + err);
                // An error reply to the IN-300 probe means no Dante channels, which shifts the
                // mixer inputs down by four; any other reply restores four.
                danteCount = 0;
                return;
            }

            DBG.d("onGetMixCountResponse: " + body);

            danteCount = INPUT_MAX_DANTE;
        }

        internal void onGetMixInputGainStatusResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to GET MIX-*.GAIN-*: " + err);
                return;
            }

            DBG.d("onGetMixInputGainStatusResponse: " + body);

            // As with the zone readers, each line needs its trailing newline to match
            // onMixInputGain's pattern.
            string mixInputGainPattern = @"\+MIX-\d+\.GAIN-\d+\s+.*\n";

            for (Match match = Regex.Match(body, mixInputGainPattern); match.Success; match = match.NextMatch())
            {
                DBG.d("onGetMixInputGainStatusResponse zone: " + match.Value);
                onMixInputGain(match.Value);
            }
        }

        internal void onGetOutputDuckingModeResponse(string body, string err, string lastSent)
        {
            if (!string.IsNullOrEmpty(err))
            {
                DBG.w("Error response to GET ZONE-*.DUCK.MODE: " + err);
                return;
            }

            DBG.d("onGetOutputDuckingModeResponse: " + body);

            // Each matched line is handed to onZoneDuckingMode, which needs the trailing newline
            // captured here.
            string duckModePattern = @"\+ZONE-\w+\.DUCK.MODE\s+.*\n";

            for (Match match = Regex.Match(body, duckModePattern); match.Success; match = match.NextMatch())
            {
                DBG.d("onGetOutputDuckingModeResponse zone: " + match.Value);
                onZoneDuckingMode(match.Value);
            }
        }

        /// <summary>
        /// Rewrites the acknowledged command into feedback form, e.g. "SET ZONE-A.MUTE 1" becomes
        /// "+ZONE-A.MUTE 1\n". State therefore changes only after the device accepts, through the
        /// same parser as unsolicited lines.
        /// </summary>
        private void handleLastSent(string lastSent, Action<string> handler)
        {
            string msg = lastSent.Replace("SET ", "+") + "\n";
            handler(msg);
        }

        internal void onSystemStatusState(string msg)
        {
            string pattern = @"SYSTEM\.STATUS\.STATE\s+(.+)";

            Match match = Regex.Match(msg, pattern);

            if (match.Success)
            {
                // Surrounding double quotes are removed before the comparison; any state other
                // than ON counts as off.
                string state = match.Groups[1].ToString().Trim(new char[]{'"'});

                if (state == "ON")
                {
                    _powerState = true;
                }
                else
                {
                    _powerState = false;
                }

                DBG.d("standby state: " + state);

                if (PowerStatusChanged != null)
                {
                    PowerStatusChanged(this, new StringEventArgs(state));
                }
            }
        }

        internal void onSystemStatusSignalIn(string msg)
        {
            string pattern = @"SYSTEM\.STATUS\.SIGNAL_IN\s+(.+)";

            Match match = Regex.Match(msg, pattern);

            if (match.Success)
            {
                string state = match.Groups[1].ToString().Trim(new char[] { '"' });

                DBG.d("signal in state: " + state);

                if (SignalInStatusChanged != null)
                {
                    SignalInStatusChanged(this, new StringEventArgs(state));
                }
            }
        }

        internal void onSystemStatusSignalOut(string msg)
        {
            string pattern = @"SYSTEM\.STATUS\.SIGNAL_OUT\s+(.+)";

            Match match = Regex.Match(msg, pattern);

            if (match.Success)
            {
                string state = match.Groups[1].ToString().Trim(new char[] { '"' });

                DBG.d("signal out state: " + state);

                if (SignalOutStatusChanged != null)
                {
                    SignalOutStatusChanged(this, new StringEventArgs(state));
                }
            }
        }

        internal void onZoneDuckingMode(string msg)
        {
            string pattern = @"ZONE-(\w+)\.DUCK.MODE\s+(.*)\n";

            Match match = Regex.Match(msg, pattern);

            if (!match.Success)
            {
                return;
            }

            DBG.d("onZoneDuckingMode zone: " + match.Groups[1] + " mode" + match.Groups[2]);

            // The first character of the zone text picks the output.
            int output = getOutputFromZone(match.Groups[1].ToString().ToCharArray()[0]);
            string sMode = match.Groups[2].ToString().Trim(new char[] { '"' });
            DuckingMode duckingMode = DuckingMode.UNKNOWN;
            try
            {
                // Parsed by name, ignoring case, so "ducker" works. A failure leaves UNKNOWN,
                // which is still stored and reported.
                duckingMode = (DuckingMode)Enum.Parse(typeof(DuckingMode), sMode, true);
            }
            catch (Exception e)
            {
                DBG.e("onZoneDuckingMode - Caught exception! " + e.ToString());
            }
            if (output > _outputDuckingMode.Count())
            {
                return;
            }

            _outputDuckingMode[output - 1] = duckingMode;

            if (DuckingModeChanged != null)
            {
                DuckingModeChanged(this, new OutputEventArgs((ushort)output, (ushort)duckingMode));
            }
        }

        internal void onZonePrimarySrc(string msg)
        {
            string pattern = @"ZONE-(\w+)\.PRIMARY_SRC\s+(.*)\n";

            Match match = Regex.Match(msg, pattern);

            if (!match.Success)
            {
                return;
            }

            DBG.d("onZonePrimarySrc zone: " + match.Groups[1] + " src " + match.Groups[2]);

            string zone = match.Groups[1].ToString();
            string channel = match.Groups[2].ToString();

            int output = getOutputFromZone(zone[0]);
            int input = getInputFromChannel(channel);

            // Unknown zone letters, unmapped channels and zones beyond the array are ignored
            // without an event.
            if (output == -1 ||
                input == -1 ||
                output > _zoneInputs.Length)
            {
                return;
            }

            DBG.d("onZonePrimarySrc zone: " + output + " input " + input);

            _zoneInputs[output - 1] = input;

            if (AudioSwitchChanged != null)
            {
                AudioSwitchChanged(this, new OutputEventArgs((ushort)output, (ushort)input));
            }
        }

        internal void onZoneGain(string msg)
        {
            string pattern = @"\+ZONE-(\w+)\.GAIN\s+(.*)\n";

            Match match = Regex.Match(msg, pattern);

            if (!match.Success)
            {
                return;
            }

            DBG.d("onZoneGain zone: " + match.Groups[1] + " gain " + match.Groups[2]);

            string zone = match.Groups[1].ToString();
            string gainString = match.Groups[2].ToString();

            int output = getOutputFromZone(zone[0]);
           
            if (output > _zoneVolume.Length)
            {
                return;
            }
            

            try
            {
                // Device gain can be fractional. Math.Round on a decimal rounds halves to even, so
                // -20.5 becomes -20 and is stored as level 60.
                decimal gainFloat = decimal.Parse(gainString);
                
                int gainInt = (int)Math.Round(gainFloat);

                // Feedback is given to the handler in the 0..80 scale, which triggers the volume
                // events through onFeedbackLevelChange.
                _zoneVolume[output - 1].UpdateLevelToActualValue(gainInt + MAX_ZONE_GAIN);
                
            } catch(Exception e) {
                DBG.e("Caught exception! " + e.ToString());
            }
        }
        
        internal void onZoneMute(string msg)
        {
            DBG.d("onZoneMute msg: " + msg);
            string pattern = @"ZONE-(\w+)\.MUTE\s+(.*)\n";

            Match match = Regex.Match(msg, pattern);

            if (!match.Success)
            {
                return;
            }

            DBG.d("onZoneMute zone: " + match.Groups[1] + " mute " + match.Groups[2]);

            string zone = match.Groups[1].ToString();
            string muteString = match.Groups[2].ToString();

            int output = getOutputFromZone(zone[0]);
            if (output > _zoneMute.Length)
            {
                return;
            }

            try
            {
                // Only 1 counts as muted; any other integer stores false but is still reported as
                // is in MuteChanged.
                int mute = Int32.Parse(muteString);

                _zoneMute[output - 1] = mute == 1;
                DBG.d("onZoneMute zone: " + output + " store mute " + _zoneMute[output - 1]);
                if (MuteChanged != null)
                {
                    MuteChanged(this, new OutputEventArgs((ushort)output, (ushort)mute));
                }
            }
            catch (Exception e) {
                DBG.e("Caught exception! "+e.ToString());
            }
            
        }

        internal void onInDynSignal(string msg)
        {
            string pattern = @"^\+IN-(\d+)\.DYN\.SIGNAL\s+(.+)\n";

            Match match = Regex.Match(msg, pattern);

            if (!match.Success)
            {
                return;
            }

            try
            {
                DBG.d("onInDynSignal input: " + match.Groups[1] + " signal " + match.Groups[2]);

                string inputString = match.Groups[1].ToString();
                string signalString = match.Groups[2].ToString();

                int input = getInputFromChannel(inputString);

                // The signal value is parsed as a decimal and rounded to a whole number before it
                // is reported.
                int signal = (int)Math.Round(Decimal.Parse(signalString));

                DBG.d("onInDynSignal input: " + input + " signal " + signal);

                if (input != -1)
                {
                    if (InputSignalChanged != null)
                    {
                        InputSignalChanged(this, new InputEventArgs((ushort)input, (ushort)signal));
                    }
                }
            }
            catch (Exception e)
            {
                DBG.e("onInDynSignal Caught exception! " + e.ToString());
            }
        }

        internal void onZoneDynSignal(string msg)
        {
            // Only a single zone letter is accepted here, unlike the \w+ used for gain and mute.
            string pattern = @"^\+ZONE-(\w)\.DYN\.SIGNAL\s+(.+)\n";

            Match match = Regex.Match(msg, pattern);

            if (!match.Success)
            {
                return;
            }

            try
            {
                DBG.d("onZoneDynSignal zone: " + match.Groups[1] + " signal " + match.Groups[2]);

                string zoneString = match.Groups[1].ToString();
                string signalString = match.Groups[2].ToString();

                int output = getOutputFromZone(zoneString[0]);

                int signal = (int)Math.Round(Decimal.Parse(signalString));

                DBG.d("onZoneDynSignal output: " + output + " signal " + signal);

                if (output != -1)
                {
                    if (ZoneSignalChanged != null)
                    {
                        ZoneSignalChanged(this, new OutputEventArgs((ushort)output, (ushort)signal));
                    }
                }
            }
            catch (Exception e)
            {
                DBG.e("onZoneDynSignal Caught exception! " + e.ToString());
            }
        }

        internal void onInDynClip(string msg)
        {
            // Clip feedback must be a single digit followed by a newline.
            string pattern = @"^\+IN-(\d+)\.DYN\.CLIP\s+(\d)\n";

            Match match = Regex.Match(msg, pattern);

            if (!match.Success)
            {
                return;
            }

            try
            {
                DBG.d("onInDynClip input: " + match.Groups[1] + " clip " + match.Groups[2]);

                string inputString = match.Groups[1].ToString();
                string clipString = match.Groups[2].ToString();

                int input = getInputFromChannel(inputString);

                int clip = Int32.Parse(clipString);

                DBG.d("onInDynClip input: " + input + " clip " + clip);

                if (input != -1)
                {
                    if (InputClipChanged != null)
                    {
                        InputClipChanged(this, new InputEventArgs((ushort)input, (ushort)clip));
                    }
                }
            }
            catch (Exception e)
            {
                DBG.e("onInDynClip Caught exception! " + e.ToString());
            }
        }

        internal void onMixInputGain(string msg)
        {
            string pattern = @"\+MIX-(\d+)\.GAIN-(\d+)\s+(.*)\n";

            Match match = Regex.Match(msg, pattern);

            if (!match.Success)
            {
                return;
            }
            try
            {
                DBG.d("onMixInputGain mix: " + match.Groups[1] + " input " + match.Groups[2] + " gain " + match.Groups[3]);

                // The mixer number is used directly as a 1-based index. E.g. "+MIX-2.GAIN-200
                // -15\n" gives mixer 2, input 9 and level 45.
                int mix = int.Parse(match.Groups[1].ToString());

                int input = getInputFromChannel(match.Groups[2].ToString());

                DBG.d("onMixInputGain  input " + input);

                decimal gain = decimal.Parse(match.Groups[3].ToString());

                // A muted input reports -144, which gives -84 and is clamped to 0, matching how
                // setMixInputVolume sends level 0.
                int roundGain = (int)Math.Round(gain) + MAX_MIX_GAIN;

                _mixInputVolume[mix - 1, input - 1].UpdateLevelToActualValue(roundGain < 0 ? 0 : roundGain);
            } catch (Exception e) {
                DBG.w("Caught exception! " + e.ToString());
            }
        }

        /// <summary>
        /// The counts have to be set before the two-argument overload runs, because it sizes the
        /// arrays and level handlers from them.
        /// </summary>
        public void Initialize(string Ip_Address, ushort Port, ushort Zones, ushort AnalogInputs, ushort SpDifInputs, ushort danteInputs, ushort MixerInputs)
        {
            // this just sets variables then let's call the regular one becuase they both need to happen
            analogCount = AnalogInputs;
            spDifCount = SpDifInputs;
            danteCount = danteInputs;
            mixCount = MixerInputs;
            ZONE_COUNT = Zones;
            Initialize(Ip_Address, Port);
        }
        public void Initialize(string Ip_Address, ushort Port)
        {
            DBG.i("Blaze Initialize");

            // A malformed address returns before any state is built, so the arrays stay as they
            // were.
            if (!validateIPv4Address(Ip_Address))
            {
                DBG.v("Initialize, Bad address passed as argument - " + Ip_Address);
                return;
            }

            // The arrays are recreated on each call, discarding stored zone state.
            _zoneVolume = new LevelHandler[ZONE_COUNT];
            _zoneMute = new bool[ZONE_COUNT];
            _zoneInputs = new int[ZONE_COUNT];
            _outputDuckingMode = new DuckingMode[ZONE_COUNT];

            // Tables and handlers are built before the socket opens, so incoming lines and replies
            // find them in place.
            initAsyncHandlers();
            initLevelHandlers();

            CrestronConsole.PrintLine("Initialize,  " + Ip_Address + " port = " + Port);

            TCPSocketClient comms = new TCPSocketClient();
            comms.Initialise(Ip_Address, Port, 32000);

            // A new handler replaces the constructor's. ConnectionStateChanged is attached before
            // OpenComms so the first state change is seen.
            _msgHandler = new AVSwitchMsgHandler(this);
            _msgHandler.onConnectStateChanged += new MessageHandlerBase.ConnectStateChangedEventHandler(ConnectionStateChanged);
            _msgHandler.Initialize(comms);

            _msgHandler.OpenComms();
        }

        private bool validateIPv4Address(string address)
        {

            Regex re = new Regex(@"^\d{1,3}(\.\d{1,3}){3}$");

            return re.Match(address).Success;

        }

        public void ConsoleCommand(SimplSharpString cmdString)
        {
            // Input is split on semicolons. Only commands whose first word contains "debug", in
            // any case, go to the shared debug console handler; the rest are ignored.
            string[] commands = cmdString.ToString().Split(';');

            foreach (string command in commands)
            {
                string[] parts = command.Trim().Split(' ');
                if (parts[0].ToLower().Contains("debug"))
                {
                    Janus.Debug.Debug.ConsoleCommand(parts);
                }
            }
        }

        internal void Poll()
        {
        }

        public void Dispose()
        {
            DBG.d($"Blaze: Dispose");
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// _disposed makes repeat calls do nothing. The disposing flag is logged but does not
        /// change what is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            DBG.d("Dispose( " + disposing + " )");
            if (_disposed) return;

            if (_msgHandler != null)
            {
                _msgHandler.CloseComms();
                _msgHandler.Dispose();
            }
            _disposed = true;
        }
        /// <summary>
        /// The numbers match SetOutputDucking's integer argument and the value in
        /// DuckingModeChanged. UNKNOWN marks feedback that did not parse.
        /// </summary>
        public enum DuckingMode
        {
            UNKNOWN = -1,
            OFF = 0,
            DUCKER = 1,
            OVERRIDE = 2
        }

        /// <summary>
        /// One route for every instance: the first Blaze registers it and later ones find it taken
        /// (RegisterCws returns null). Its /debug endpoint serves the process-wide debug either way.
        /// </summary>
        public string CwsRoute { get { return "/blaze"; } }
        public void HandleCwsContext(object contextObj)
        {
            var context = contextObj as HttpCwsContext;
            if (context == null)
            {
                DBG.e("HandleCwsContext sent a non-context: " + contextObj);
                return;
            }

            // Only the last path segment is checked, ignoring case, so a request ending in
            // "/debug" gets the debug setup. Anything else gets a 404 with an empty body.
            DBG.d($"Blaze Handling : {context.Request.Path}");
            //we really don't do much here over the basic sandbox that has already happened so
            // let's ignore the hashing
            var parts = context.Request.Path.Split('/');
            //e.g. mydevice/v2/debug 
            //e.g. mydevice/v2/hash
            if (parts.Last().ToLower() == "debug")
            {
                DBG.BroadcastSetupFromContext(context);
                return;
            }

            context.Response.StatusCode = 404;
            context.Response.Write("", true);

        }

        public void Connect()
        {
            if (_msgHandler != null)
            {
                _msgHandler.OpenComms();
            }
        }
        public void Disconnect()
        {
            if (_msgHandler != null)
            {
                _msgHandler.CloseComms();
            }
        }
        /// <summary>
        /// Closes and reopens on the same handler, so the socket settings from the last Initialize
        /// are reused.
        /// </summary>
        public void Reconnect()
        {
            if (_msgHandler != null)
            {
                _msgHandler.CloseComms();
                _msgHandler.OpenComms();
            }
        }
    }
}
