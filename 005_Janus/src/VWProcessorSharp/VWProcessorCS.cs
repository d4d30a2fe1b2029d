/*
 * Drives a video wall processor through its REST API over HTTP or HTTPS and through a websocket
 * event feed, and reports its state back through the callback properties. InitializeConnections
 * stores the address, credentials and model, pushes placeholder preset names, then starts a timer
 * whose callback builds the HTTP message handler first and the websocket handler second. When the
 * websocket becomes operational it subscribes to CANVAS and WINDOW events and polls windows and
 * canvases over HTTP. HTTP replies are routed by the tag given when the request was queued,
 * websocket events by their category, and both end in the same feedback helpers. Canvas volume
 * flows through one level handler per canvas: a set level is PUT to the device, and device values
 * come back into the same handler.
 */
#region Imports
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;
using Crestron.SimplSharp.Cryptography.X509Certificates;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net.Https;
using Crestron.SimplSharp.WebScripting;
using Newtonsoft.Json;

using Janus.CWS;
using VWProcessor;

#endregion Imports

namespace VWProcessorSharp
{
    public class VWProcessorCS : IDisposable, IJanusCws
    {
        #region Constants
        /// <summary>
        /// Sizes the volume level handlers and bounds the canvas ids (1 to 4) that the update
        /// handlers accept.
        /// </summary>
        public const int NUM_CANVASES = 4;
        #endregion Constants

        #region Delegates and Enums

        /// <summary>
        /// In all these delegates the first argument is a join number from the enums below; the
        /// array variants add a 1-based canvas, window or preset index before the value.
        /// </summary>
        public delegate void StringParamDelegate(uint value, SimplSharpString str);
        public delegate void StringArrayParamDelegate(uint value, uint value2, SimplSharpString str);
        public delegate void Analog_TwoIntParamDelegate(uint value, uint value2);
        public delegate void AnalogArrayParamDelegate(uint value, uint value2, uint value3);
        public delegate void DigitalArrayParamDelegate(uint value, uint value2, uint value3);
        public delegate void Digital_TwoIntParamDelegate(uint value, uint value2);


        /// <summary>
        /// Join numbers passed as the first argument of the callbacks; each enum is used only with
        /// the callback of the matching kind.
        /// </summary>
        public enum SerialJoin : int
        {
            CurrentStatus = 1,
        }

        public enum SerialArrayJoin : int
        {
            PresetName = 1,
            WindowSource = 2,
        }

        public enum DigitalOutputJoin : int
        {
            IsOk = 1,
        }

        public enum DigitalOutputArrayJoin : int
        {
            isMute = 1,
            isSwitchable = 2,
        }

        public enum AnalogOutArray : int
        {
            volume = 1,
            PresetSelected = 2,
            analogVolume = 3
          
        }

        public enum AnalogArrayJoin : int
        {
            SetVideoAudioModeFb = 1,
        }

        /// <summary>
        /// MIN and MAX bound every canvas level handler and the range _setCanvasVolume accepts;
        /// INCREMENT is the level handler step.
        /// </summary>
        public enum Volumes : int
        {
            MIN = 0,
            MAX = 100,
            INCREMENT = 1,
            OFFSET = 0
        }

        #endregion Delegates and Enums
        #region DebugStuff

        /// <summary>
        /// Static, so every instance logs through the same debug channel named after this class.
        /// </summary>
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(VWProcessorCS).FullName);

        #endregion DebugStuff

        #region Properties

        public string IntegrationID { get; set; }

        public Analog_TwoIntParamDelegate AnalogOutCallbackFn { get; set; }

        public AnalogArrayParamDelegate AnalogOutArrayCallbackFn { get; set; }

        public Digital_TwoIntParamDelegate DigitalOutCallbackFn { get; set; }

        public DigitalArrayParamDelegate DigitalOutArrayCallbackFn { get; set; }

        public StringParamDelegate StrOutCallbackFn { get; set; }

        public StringArrayParamDelegate StrOutArrayCallbackFn { get; set; }

        #endregion Properties

        #region Methods

          #region checkValue

        /// <summary>
        /// Tells whether one step from current stays inside [min, max]. Any action other than "UP"
        /// is treated as a step down. Example: current 99, increment 1, max 100 gives 100 &lt;=
        /// 100, so true; current 100 gives 101, so false.
        /// </summary>
        public bool valueCheck(string action, double current, int max, int min, int increment)
        {
            
            if (action == "UP")
            {
                if ((current + increment) <= max)
                {
                    return true;
                }
            }
            else
            {
                if ((current - increment) >= min)
                {
                    return true;
                }
            }

            return false;

        }

         /// <summary>
         /// Integer form of the step check, with the same rule that any action other than "UP"
         /// means down.
         /// </summary>
         public bool valueCheck(string action, int current, int max, int min, int increment)
        {

            if (action == "UP")
            {
                if ((current + increment) <= max)
                {
                    return true;
                }
            }
            else
            {
                if ((current - increment) >= min)
                {
                    return true;
                } 
            }

            return false;
           
        }

        /// <summary>
        /// Inclusive range check: a value equal to min or max passes.
        /// </summary>
        public bool valueCheck(double value, int max, int min)
        {
            if ((value <= max) && (value >= min))
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Integer form of the inclusive range check; _setCanvasVolume resolves to this overload
        /// because its ushort argument converts to int.
        /// </summary>
        public bool valueCheck(int value, int max, int min)
        {
            if ((value <= max) && (value >= min))
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        #endregion checkValue





        /// <summary>
        /// One level handler per canvas, indexed 0-based, so canvas n uses index n - 1.
        /// </summary>
        Janus.Components.LevelHandler[] _zoneVolume = new Janus.Components.LevelHandler[NUM_CANVASES];

        #region setup
        /// <summary>
        /// Registers this object with the shared CWS server and uses the returned path for
        /// persisted debug settings. The message handlers created here have no transport yet;
        /// CreateHttpConnection and CreateWebsocketConnection dispose them and build new ones.
        /// </summary>
        public VWProcessorCS()
        {
            IntegrationID = "VWProcessor";
            _jcws = Janus.CWS.JanusCwsServer.Get;
            _cwsPath = _jcws.RegisterCws(this);
            Janus.Debug.Debug.SetPersistPath(_cwsPath);

            _msgHandlerHttps = new VWProcessorMsgHandlerHttps(this);
            _msgHandlerWebsocket = new VWProcessorMsgHandlerWebsocket(this);
            
            _initLevelHandlers();
        }
        /// <summary>
        /// Base path of REST requests; every URL below is scheme + _ipAddress + this + resource.
        /// </summary>
        SimplSharpString _strMessage = "";
        string _apiURL = "/api/v1/";
        /// <summary>
        /// Path the websocket client opens on port 443 or 80.
        /// </summary>
        string _wsURL = "/ws/v1/";
        /// <summary>
        /// Sent with the canvas poll and the constraints request; the other requests build their
        /// own keep-alive only header.
        /// </summary>
        Dictionary<string, string> _headers = new Dictionary<string, string>()
                                                      {
                                                          {"Connection", "Keep-Alive"},
                                                          {"Content-Type", "application/json"},
                                                          {"Send-Chunked", "true"},
                                                          {"Transfer-Encoding", "identity" },
                                                          {"KeepAlive" , "true" }
                                                      };

        Dictionary<string, string> _getHeaders = new Dictionary<string, string>()
                                                      {
                                                          {"Connection", "Keep-Alive"},
                                                          {"KeepAlive" , "true" }
                                                      };

        /// <summary>
        /// Request tags: OnCompleteHttpMessageReceived picks the parser by comparing the tag of the
        /// message that was answered against these values.
        /// </summary>
        string GET_STORY_BOARDS = "GET_STORY_BOARDS";
        string GET_STORY_BOARD = "GET_STORY_BOARD";
        string SET_STORY_BOARD = "SET_STORY_BOARD";
        string SET_WINDOW = "SET_WINDOW";
        string GET_CANVASES = "GET_CANVASES";
        string GET_WINDOWS = "GET_WINDOWS";
        string PADDING_GET = "PADDING_GET";
        
        /// <summary>
        /// Count of placeholder preset names to push; InitializeConnections replaces the default of
        /// 10.
        /// </summary>
        int MAX_PRESETS = 10;
        /// <summary>
        /// Mute state per canvas indexed by the 1-based canvas id, so index 0 is never written; it
        /// is what setCanvasMuteToggle reads.
        /// </summary>
        bool[] canvasMute = new bool[5];

        /// <summary>
        /// Builds a 0 to 100 level handler per canvas and wires its two callbacks: a level change
        /// to be output is PUT to the device, and a feedback change is sent to the volume joins.
        /// </summary>
        void _initLevelHandlers()
        {
            for (int i = 0; i < NUM_CANVASES; i++)
            {
                // Copy of the loop counter: C# shares one for-loop variable across iterations, so
                // without this copy each lambda would read the final value (NUM_CANVASES) and
                // address a canvas one past the end.
                int output = i;
                _zoneVolume[output] = new Janus.Components.LevelHandler((int)Volumes.MIN, (int)Volumes.MAX);
                _zoneVolume[output].Step = (int)Volumes.INCREMENT;
                _zoneVolume[output].onOutputLevelChange = (level) =>
                {
                    DBG.d("_volume.onOutputLevelChange, output index " + output + " = " + level);
                    // Converts the 0-based handler index to the 1-based canvas id, so index 0
                    // drives Canvas1.
                    ushort canvasId = (ushort)(output + 1);
                    _setCanvasVolume(canvasId, (ushort)(level));
                };

                _zoneVolume[output].onFeedbackLevelChange = (level) =>
                {
                    DBG.d("_volume.onFeedbackLevelChange, output index " + output + " = " + level);
                    ushort canvasId = (ushort)(output + 1);
                    updateVolumeFb(canvasId, (ushort)(level), (ushort)(_zoneVolume[output].AnalogLevel));
                };

            }
        }

        ModelDefinition _modelDefinition;
        Janus.CWS.JanusCwsServer _jcws;
        string _cwsPath;
        bool _disposed = false;
        Janus.Comms.HTTPClientBase _httpClient = null;
        Janus.Comms.WebSocket _websocketClient = null;
        VWProcessorMsgHandlerHttps _msgHandlerHttps = null;
        VWProcessorMsgHandlerWebsocket _msgHandlerWebsocket = null;
        /// <summary>
        /// Tri-state link flag: null means never connected, so the first OPERATIONAL state always
        /// reports CONNECTED, and later changes are reported only when the value flips.
        /// </summary>
        bool? _connected = null;

        int _secure = 0;
        string _username = null;
        string _password = null;
        string _ipAddress = null;

        bool ssl = false;

        Janus.Timer.AsyncTimer restartCommsTimer;

        public void Dispose()
        {
            DBG.d("VWProcessor: Dispose");
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls do nothing. The restart timer is stopped first
        /// so it cannot build new connections during teardown, and each message handler is closed
        /// and disposed before the client it was using.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            DBG.d("Dispose( " + disposing + " )");
            if (!_disposed)
            {
                _disposed = true;

                //Dispose of restart comms timer
                if (restartCommsTimer != null)
                {
                    restartCommsTimer.Stop();
                    restartCommsTimer.Dispose();
                    restartCommsTimer = null;
                }

                //Remove CWS
                if (_jcws != null)
                {
                    _jcws.RemoveCws(this);
                    _jcws = null;
                }

                if (_msgHandlerHttps != null)
                {
                    _msgHandlerHttps.CloseComms();
                    _msgHandlerHttps.Dispose();
                    _msgHandlerHttps = null;
                }

                if(_httpClient != null)
                {
                    _httpClient.Dispose();
                    _httpClient = null;
                }

                if (_msgHandlerWebsocket != null)
                {
                    _msgHandlerWebsocket.CloseComms();
                    _msgHandlerWebsocket.Dispose();
                    _msgHandlerWebsocket = null;
                }

                if (_websocketClient != null)
                {
                    _websocketClient.Dispose();
                    _websocketClient = null;
                }
            }
        }
        #endregion setup

        #region IJanusCws

        /// <summary>
        /// The route is lowercased, so the registered route is "/vwprocessor".
        /// </summary>
        public string CwsRoute { get { return "/VWProcessor".ToLower(); } }

        /// <summary>
        /// Only a request whose last path segment is "debug", in any case, reaches the debug setup;
        /// any other path gets a 404 with an empty body.
        /// </summary>
        public void HandleCwsContext(object contextObj)
        {
            HttpCwsContext ctx = (HttpCwsContext)contextObj;
            DBG.d("VWProcessor Handling : " + ctx.Request.Path);

             #region Admin URL Handler

            if (ctx.Request.Path.Split('/').Last().ToLower() == "debug")
            {
                DBG.BroadcastSetupFromContext(ctx);
            }

            #region 404
            else
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Write("", true);
            }
            #endregion 404

            #endregion Admin URL Handler

        }

        #endregion IJanusCws

        #region Console

        /// <summary>
        /// Several commands can be given at once, separated by ';'. Each is split on spaces and
        /// forwarded whole only when its first word contains "debug"; for "debug on; status" only
        /// the first command is forwarded.
        /// </summary>
        public void ConsoleCommand(SimplSharpString cmdString)
        {
            foreach (string command in cmdString.ToString().Split(';'))
            {
                string[] args = command.Trim().Split(' ');
                if (args[0].ToLower().Contains("debug"))
                {
                    Janus.Debug.Debug.ConsoleCommand(args);
                }
            }
        }
        #endregion Console

        #region Connection and setup
        /// <summary>
        /// Replaces any current HTTP handler and client with new ones. The two branches differ only
        /// in the client type; the address is only validated here, because request URLs are built
        /// from _ipAddress.
        /// </summary>
        public void CreateHttpConnection(ushort secure, string Ip_Address, string username, string password)
                {
            //Check IP Address is valid
            if (!validateIPv4Address(Ip_Address))
            {
                DBG.v("CreateTCPConnection, Bad address passed as argument - " + Ip_Address);
                return;
            }


            DBG.v("CreateHttpConnection,  " + Ip_Address + " Secure :: " + secure);
            // The old handler is closed before its client is disposed, so it is not left holding a
            // disposed client.
            if (_msgHandlerHttps != null)
            {
                _msgHandlerHttps.CloseComms();
                _msgHandlerHttps.Dispose();
                _msgHandlerHttps = null;
            }
            if (_httpClient != null)
            {
                _httpClient.Dispose();
                _httpClient = null;
            }
            if (secure == 1)
            {
                DBG.v("CreateHttpConnection - Creating HTTPS Connection");
                _httpClient = new Janus.Comms.HTTPSClient();
                _httpClient.Initialise(username, password);
                _msgHandlerHttps = new VWProcessorMsgHandlerHttps(this);
                _msgHandlerHttps.onConnectStateChanged += new Janus.MessageHandler.MessageHandlerBase.ConnectStateChangedEventHandler(httpConnectionStateChanged);
                _msgHandlerHttps.Initialize(_httpClient);
                _msgHandlerHttps.OpenComms();
            }
            else
            {
                DBG.v("CreateHttpConnection - Creating HTTP Connection");
                _httpClient = new Janus.Comms.HTTPClient();
                _httpClient.Initialise(username, password);
                _msgHandlerHttps = new VWProcessorMsgHandlerHttps(this);
                _msgHandlerHttps.onConnectStateChanged += new Janus.MessageHandler.MessageHandlerBase.ConnectStateChangedEventHandler(httpConnectionStateChanged);
                _msgHandlerHttps.Initialize(_httpClient);
                _msgHandlerHttps.OpenComms();
            }
        }
        /// <summary>
        /// Replaces any websocket handler and client, using port 443 with SSL when secure is 1, or
        /// port 80 otherwise. The subscription is queued at once and is queued again by
        /// wsConnectionStateChanged when the link becomes operational.
        /// </summary>
        public void CreateWebsocketConnection(ushort secure, string Ip_Address, string username, string password)
        {
            //Check IP Address is valid
            if(!validateIPv4Address(Ip_Address))
            {
                DBG.v("CreateTCPConnection, Bad address passed as argument - " + Ip_Address);
                return;
            }

            DBG.v("CreateTCPConnection,  " + Ip_Address );
            if (_msgHandlerWebsocket != null)
            {
                _msgHandlerWebsocket.CloseComms();
                _msgHandlerWebsocket.Dispose();
                _msgHandlerWebsocket = null;
            }
            if(_websocketClient != null)
            {
                _websocketClient.Dispose();
                _websocketClient = null;
            }

            _websocketClient = new Janus.Comms.WebSocket();
            if (secure == 1)
            {
                _websocketClient.SSL = true;
                _websocketClient.Initialise(Ip_Address, 443, _wsURL);
            }else
            {
                _websocketClient.SSL = false;
                _websocketClient.Initialise(Ip_Address, 80, _wsURL);
            }
            _msgHandlerWebsocket = new VWProcessorMsgHandlerWebsocket(this);
            _msgHandlerWebsocket.onConnectStateChanged += new Janus.MessageHandler.MessageHandlerBase.ConnectStateChangedEventHandler(wsConnectionStateChanged);
            _msgHandlerWebsocket.Initialize(_websocketClient);
            _msgHandlerWebsocket.OpenComms();
            wsMessageSendHeartbeat();

        }

        bool validateIPv4Address(string address)
        {
            System.Text.RegularExpressions.Regex csIP = new System.Text.RegularExpressions.Regex(@"^\d{1,3}(\.\d{1,3}){3}$");
            return csIP.Match(address).Success;

        }

        /// <summary>
        /// Stores the settings the timer callback and the request builders read later, then starts
        /// the delayed connection and pushes placeholder preset names right away, before any reply
        /// from the device.
        /// </summary>
        public void InitializeConnections(int secure, string Ip_Address, string UserName, string Password, int MaxPresets, int Model)
        {
            DBG.v("InitializeConnections - model : " + Model);
            DBG.v("InitializeConnections - secure : " + secure);
            DBG.v("InitializeConnections - Ip_Address : " + Ip_Address);
            DBG.v("InitializeConnections - UserName : " + UserName);
            DBG.v("InitializeConnections - Password : ****");

            // Model is cast to Models; the resulting definition decides whether getAllStoryboards
            // asks for the name field only.
            _modelDefinition = ModelDefinition.getModelDefinition((Models)Model);

            DBG.v("presetsFilter: " + _modelDefinition.SupportsPresetFilter);

            _secure = secure;
            _ipAddress = Ip_Address;
            _username = UserName;
            _password = Password;
            MAX_PRESETS = MaxPresets;

            ssl = (secure == 1);

            RestartCommsAfterDelay();

            //Set default Preset Names
            defaultStoryBoardNames();
        }

        #region comms
        /// <summary>
        /// Makes a new one-shot timer named "restartComms" with a period of 10000; the connections
        /// are built in its callback, not here.
        /// </summary>
        public void RestartCommsAfterDelay()
        {
            DBG.v("start comms timer");
            //Create comms start delay timer
            restartCommsTimer = new Janus.Timer.AsyncTimer("restartComms");
            restartCommsTimer.Callback = _onRestartCommsTimer;
            restartCommsTimer.CreateTimer(10000);
        }

        /// <summary>
        /// The HTTP connection is built before the websocket one, so the HTTP handler exists when
        /// the websocket reaches OPERATIONAL and its state handler starts HTTP polling.
        /// </summary>
        private void _onRestartCommsTimer(Janus.Timer.AsyncTimer firedBy)
        {
            DBG.v("start comms timer fired");
            restartCommsTimer.Stop();

            CreateHttpConnection((ushort)_secure, _ipAddress,_username, _password);
            CreateWebsocketConnection((ushort)_secure, _ipAddress, _username, _password);
        }
        #endregion comms

        #region Handle rx responses

        /// <summary>
        /// Only the websocket link drives the connection status. OPERATIONAL after never-connected
        /// or disconnected reports CONNECTED, resubscribes and polls windows and canvases; a state
        /// below CONNECTED after being connected reports DISCONNECTED. States between CONNECTED and
        /// OPERATIONAL change nothing, and a repeated OPERATIONAL sends nothing again.
        /// </summary>
        void wsConnectionStateChanged(int newState, int oldState)
        {
            if (newState == Janus.MessageHandler.MessageHandlerBase.OPERATIONAL)
            {
                DBG.v("WS CONNECTED");
                if ((_connected == false && _connected.HasValue) || !_connected.HasValue)
                {
                    _connected = true;
                    SendConnStatus("CONNECTED", 1);
                    wsMessageSendHeartbeat();
                    MessageSendHeartbeat();
                }
            }
            else if (newState < Janus.MessageHandler.MessageHandlerBase.CONNECTED)
            {
                DBG.v("WS DISCONNECTED");
                if (_connected == true && _connected.HasValue)
                {
                    _connected = false;
                    SendConnStatus("DISCONNECTED", 0);
                }
            }
        }

        /// <summary>
        /// HTTP state changes are only logged; they never change _connected or the IsOk join.
        /// </summary>
        void httpConnectionStateChanged(int newState, int oldState)
        {
            if (newState == Janus.MessageHandler.MessageHandlerBase.CONNECTED)
            {
                DBG.v("HTTP CONNECTED");
            }
            else
            {
                DBG.v("HTTP DISCONNECTED");
            }
        }

        /// <summary>
        /// Sends the status text, then sets IsOk to 1 for "CONNECTED" and to 0 for any other text;
        /// nothing is sent when the string callback is unset.
        /// </summary>
        void  SendConnStatus(string connStatus, ushort connState)
        {
            if (StrOutCallbackFn != null)
            {
                StrOutCallbackFn.Invoke((uint)SerialJoin.CurrentStatus, (SimplSharpString)connStatus);

                if (connStatus == "CONNECTED")
                {
                    DigitalOutCallbackFn.Invoke((uint)DigitalOutputJoin.IsOk, (uint)1);
                }
                else
                {
                    DigitalOutCallbackFn.Invoke((uint)DigitalOutputJoin.IsOk, (uint)0);
                }

            }
        }


        /// <summary>
        /// Queues a websocket message under the given tag; the tag only labels the message, because
        /// websocket replies are routed by event category.
        /// </summary>
        void sendToWsQueue(string cmd, string tag)
        {
            DBG.v("sendtoQueue " + cmd);
            _msgHandlerWebsocket.AddMessage(new Janus.MessageHandler.MessageItem(cmd, tag, 10000, -2));
        }
        #endregion Handle rx responses

        /// <summary>
        /// Polls all windows and canvases; the replies come back through
        /// OnCompleteHttpMessageReceived under GET_WINDOWS and GET_CANVASES and refresh every
        /// window and canvas join.
        /// </summary>
        internal void MessageSendHeartbeat()
        {
            DBG.v("MessageSendHeartbeat()");

            getWindows();
            getCanvases();

        }

        /// <summary>
        /// Subscribes to the two event categories that OnCompleteWsMessageReceived handles; events
        /// of other categories are only logged.
        /// </summary>
        internal void wsMessageSendHeartbeat()
        {
            DBG.v("wsMessageSendHeartbeat()");
            string subscription = "[{\"subscribe\":{\"category\":\"CANVAS\"}},{\"subscribe\":{\"category\":\"WINDOW\"}}]";           
            sendToWsQueue(subscription, "subscribe");
        }
        #endregion Connection and setup

        #region response processing
        /// <summary>
        /// Routes a reply by the tag of the message it answers. The plural storyboard tag must be
        /// tested before the StartsWith test, because "GET_STORY_BOARDS" also starts with
        /// "GET_STORY_BOARD" and would otherwise be parsed as a single storyboard. Replies to the
        /// SET tags and to PADDING_GET reach the last branch and are only logged.
        /// </summary>
        internal void OnCompleteHttpMessageReceived(Janus.MessageHandler.MessageItem lastSent, string resp)
        {
            if(lastSent.Tag ==GET_STORY_BOARDS)
            {
                List<STORYBOARD> items = Newtonsoft.Json.JsonConvert.DeserializeObject<List<STORYBOARD>>(resp);
                foreach (var item in items)
                {
                    if (item.sb_value.Name.Length > 0)
                    {
                        DBG.v("OnCompleteHttpMessageReceived - StoryBoard Name " + item.sb_value.Name);
                        // The numeric part of the id is the preset index: "Storyboard3" becomes 3
                        // and sets the name on PresetName index 3, replacing the placeholder
                        // pushed by defaultStoryBoardNames.
                        string cutIdNoLetters = item.id.Replace("Storyboard", "");
                        StrOutArrayCallbackFn.Invoke((uint)SerialArrayJoin.PresetName, UInt16.Parse(cutIdNoLetters), (SimplSharpString)item.sb_value.Name);
                    }
                }
                 
            } else if(lastSent.Tag.StartsWith(GET_STORY_BOARD))
            {
                 STORYBOARD storyboard = Newtonsoft.Json.JsonConvert.DeserializeObject<STORYBOARD>(resp);
                if (storyboard.sb_value.Name.Length > 0)
                {
                    DBG.v("OnCompleteHttpMessageReceived - StoryBoard Name " + storyboard.sb_value.Name);
                    string cutIdNoLetters = storyboard.id.Replace("Storyboard", "");
                    StrOutArrayCallbackFn.Invoke((uint)SerialArrayJoin.PresetName, UInt16.Parse(cutIdNoLetters), (SimplSharpString)storyboard.sb_value.Name);
                }
            } else if(lastSent.Tag ==GET_CANVASES)
            {
                DBG.v("canvases: " + resp);
                List<CANVAS> items = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CANVAS>>(resp);
                // A null result from the parser is logged and nothing is updated.
                if (items != null)
                {
                    foreach (CANVAS item in items)
                    {
                       processCanvasUpdate(item);
                    }
                }else
                {
                    DBG.v("OnCompleteHttpMessageReceived - Failed JSON Parse :: " + GET_CANVASES);
                }
            }
            else if (lastSent.Tag == GET_WINDOWS)
            {
                List<WINDOWS> items = Newtonsoft.Json.JsonConvert.DeserializeObject<List<WINDOWS>>(resp);
                if (items != null)
                {
                    foreach (WINDOWS item in items)
                    {
                        processWindowUpdate(item);
                    }
                }
                else
                {
                    DBG.v("OnCompleteHttpMessageReceived - Failed JSON Parse :: " + GET_CANVASES);
                }
            }else
            {
                DBG.v("OnCompleteHttpMessageReceived - Tage Not Processed :: " + lastSent.Tag);
            }
        }

        /// <summary>
        /// Websocket events are parsed into one event type and passed, by category, to the same
        /// canvas and window handlers the HTTP poll uses.
        /// </summary>
        public void OnCompleteWsMessageReceived(string resp)
        {
            DBG.v("OnCompleteWsMessageReceived - message : " + resp);
            WS_EVENT websocketUpdate = Newtonsoft.Json.JsonConvert.DeserializeObject<WS_EVENT>(resp);
            
            if (websocketUpdate != null)
            {
                switch (websocketUpdate.category)
                {
                    case "CANVAS":
                        processCanvasUpdate(websocketUpdate);
                        break;

                    case "WINDOW":
                        processWindowUpdate(websocketUpdate);
                        break;

                    default:
                        DBG.v("OnCompleteWsMessageReceived - Not Processing " + websocketUpdate.category);
                        break;


                }

            }else
            {
                DBG.v("OnCompleteWsMessageReceived - Failed JSON Parse");
            }
            
        }

        /// <summary>
        /// Handles one canvas property event. "Canvas2" becomes id 2, and ids outside 1 to
        /// NUM_CANVASES are ignored. Mute is on only when the value is exactly "On". Volume goes to
        /// the level handler at index id - 1.
        /// </summary>
        void processCanvasUpdate(WS_EVENT canvasUpdate)
        {
                        
                int canvasId = UInt16.Parse(canvasUpdate.data.canvas.Replace("Canvas", ""));
                DBG.v("processCanvasUpdate - canvasId : " + canvasId);
                DBG.v("processCanvasUpdate - propertyName : " + canvasUpdate.data.propertyName);
                DBG.v("processCanvasUpdate - value : " + canvasUpdate.data.value);

                if (canvasId >= 1 && canvasId <= NUM_CANVASES)
                {
                    if (canvasUpdate.data.propertyName == "AudioMute")
                    {
                        canvasMute[canvasId] = canvasUpdate.data.value == "On";
                        updateMuteFb((ushort)canvasId, canvasMute[canvasId]);
                    }

                    if (canvasUpdate.data.propertyName == "AudioVolume")
                    {
                        _zoneVolume[(ushort)(canvasId - 1)].UpdateLevelToActualValue(UInt16.Parse(canvasUpdate.data.value));
                    }

                    // Preset feedback is sent for every event, whatever its property: "Stbd5"
                    // becomes 5, while a missing stbd or the text "NULL" reports preset 0.
                    if (canvasUpdate.data.stbd != "NULL" && canvasUpdate.data.stbd != null)
                    {
                        ushort preset = UInt16.Parse(canvasUpdate.data.stbd.Replace("Stbd", ""));
                        if (preset >= 0)
                        {
                            updateCanvasPreset((ushort)canvasId, preset);
                        }
                    }else
                    {
                        updateCanvasPreset((ushort)canvasId, 0);
                    }
                }
         }

        /// <summary>
        /// Applies a full canvas record from the poll: mute, volume and current storyboard are all
        /// sent, with the same id range and the same 0 for no storyboard as the event form.
        /// </summary>
        void processCanvasUpdate(CANVAS canvasUpdate)
        {

            int canvasId = UInt16.Parse(canvasUpdate.id.Replace("Canvas", ""));
            if (canvasId >= 1 && canvasId <= NUM_CANVASES)
            {
                        canvasMute[canvasId] = canvasUpdate.c_value.AudioMute;
                       
                        updateMuteFb((ushort)canvasId, canvasMute[canvasId]);
                    

                        _zoneVolume[(ushort)(canvasId - 1)].UpdateLevelToActualValue((ushort)canvasUpdate.c_value.AudioVolume);


                    if (canvasUpdate.c_value.StbdCurrent != "NULL" && canvasUpdate.c_value.StbdCurrent != null)
                    {
                        ushort preset = UInt16.Parse(canvasUpdate.c_value.StbdCurrent.Replace("Stbd", ""));
                        if (preset >= 0)
                        {
                            updateCanvasPreset((ushort)canvasId, preset);
                        }
                    }else
                    {
                        updateCanvasPreset((ushort)canvasId, 0);
                    }
                }
        }

        /// <summary>
        /// "Window7" becomes 7. Only INPUT events with an input set change feedback, and each '.'
        /// in the input is sent as '/'.
        /// </summary>
        void processWindowUpdate(WS_EVENT windowsUpdate)
        {
            ushort windowId = UInt16.Parse(windowsUpdate.data.window.Replace("Window", ""));
            if (windowId > 0)
            {
                if (windowsUpdate.ws_event == "INPUT")
                {
                    if(windowsUpdate.data.input != null)
                    {
                        updateWindowSource(windowId, windowsUpdate.data.input.Replace(".", "/"));
                    }
                
                }
            }
        }

        /// <summary>
        /// A polled window record updates both the switchable flag and, when an input is present,
        /// the source, with '.' sent as '/'.
        /// </summary>
        void processWindowUpdate(WINDOWS windowsUpdate)
        {
            ushort windowId = UInt16.Parse(windowsUpdate.id.Replace("Window", ""));
            if (windowId > 0)
            {
                DBG.v("process window id " + windowId);
                bool state = isSwitchable(windowId, windowsUpdate.w_value);
                updateIsSwitchableFb(windowId, state);

                if (windowsUpdate.w_value.Input != null)
                {
                    updateWindowSource(windowId, windowsUpdate.w_value.Input.Replace(".", "/"));
                }
            }


        }
        #endregion response processing

        #region UpdateFb

        /// <summary>
        /// A window is switchable unless it is a Label or any of its four source crop values is
        /// nonzero; the id is not used.
        /// </summary>
        bool isSwitchable(ushort id, WINDOW_VALUE value)
        {

           return !(value.Type == "Label" || value.SourceCropLeft != 0 || value.SourceCropRight != 0 || value.SourceCropTop != 0 || value.SourceCropBottom != 0);

        }

        void updateIsSwitchableFb(ushort window, bool state)
        {
            ushort isSwitchable = (ushort)(state == true ? 1 : 0);
            DBG.v("window " + window + " isSwitchable " + isSwitchable);
            DigitalOutArrayCallbackFn.Invoke((uint)DigitalOutputArrayJoin.isSwitchable, (uint)window, (uint)isSwitchable);
        }

        /// <summary>
        /// Also stores the state, so setCanvasMuteToggle sees mute changes that came from the
        /// device.
        /// </summary>
        void updateMuteFb(ushort canvas, bool state)
        {
            ushort isMute = (ushort)(state == true ? 1 : 0);
            DigitalOutArrayCallbackFn.Invoke((uint)DigitalOutputArrayJoin.isMute, (uint)canvas, (uint)isMute);
            canvasMute[canvas] = state;
        }

        /// <summary>
        /// The raw value is sent to the join, but only 1 is stored as muted; any other value counts
        /// as unmuted.
        /// </summary>
        void updateMuteFb(ushort canvas, ushort state)
        {
            DigitalOutArrayCallbackFn.Invoke((uint)DigitalOutputArrayJoin.isMute, (uint)canvas, (uint)state);
            canvasMute[canvas] = (state == 1);
        }

        /// <summary>
        /// Sends both the level and the handler's analog level to their separate array joins for
        /// the same canvas.
        /// </summary>
        void updateVolumeFb(ushort canvas, ushort volume, ushort analogVolume)
        {
            DBG.v("updateVolumeFb - canvas :: " + canvas);
            DBG.v("updateVolumeFb - canvas :: " + volume);
            
            AnalogOutArrayCallbackFn.Invoke((uint)AnalogOutArray.volume, (uint)canvas, (uint)volume);
            AnalogOutArrayCallbackFn.Invoke((uint)AnalogOutArray.analogVolume, (uint)canvas, (uint)analogVolume);
        }

        void updateWindowSource(ushort window, string source)
        {
            StrOutArrayCallbackFn.Invoke((uint)SerialArrayJoin.WindowSource, (uint)window, (SimplSharpString)source);
        }

        /// <summary>
        /// Preset 0 here means no storyboard is active on the canvas.
        /// </summary>
        void updateCanvasPreset(ushort canvas, ushort preset)
        {
             AnalogOutArrayCallbackFn.Invoke((uint)AnalogOutArray.PresetSelected, (uint)canvas, (uint)preset);
        }
         #endregion UpdateFb

        #region api commands

          #region primary commands
        /// <summary>
        /// With SSL, a system/constraints request is queued just before the take; over plain HTTP
        /// only the take is sent.
        /// </summary>
        public void PresetSelect(ushort preset)
        {
            if (ssl)
            {
                paddingGet();
            }
            activateStoryBoard(preset);
        }


        public void SetWindowSource(ushort window, string source)
        {
            setWindowSource(window, source);
        }
          #endregion primary commands          
        /// <summary>
        /// Asks for storyboards with only their name field when the model supports that filter,
        /// otherwise for full records; the reply is parsed under GET_STORY_BOARDS.
        /// </summary>
        public void getAllStoryboards()
        {

            DBG.v("getAllStoryboards: " + _modelDefinition.SupportsPresetFilter);
            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { "Connection", "keep-alive" }
            };

            string scheme = ssl ? "https://" : "http://";
            var url = "";
            if (_modelDefinition.SupportsPresetFilter)
            {
                DBG.v("supports presets filter");
                url = scheme + _ipAddress + _apiURL + "routing/storyboards?fields=value.Name";
            }
            else
            {
                DBG.v("presets filter not supported");
                url = scheme + _ipAddress + _apiURL + "routing/storyboards";
            }

            DBG.v(url);
            _msgHandlerHttps.SendMessage("GET", url, GET_STORY_BOARDS, null, headers);
        }

        /// <summary>
        /// Pushes "Storyboard 1" to "Storyboard N" for N = MAX_PRESETS, so every preset has a name
        /// before the device answers; nothing is sent when MAX_PRESETS is below 1.
        /// </summary>
        public void defaultStoryBoardNames()
        {
            for(int i=1; i<=MAX_PRESETS;i++)
            {
                StrOutArrayCallbackFn.Invoke((uint)SerialArrayJoin.PresetName, (ushort)(i), (SimplSharpString)("Storyboard " + i));
            }
        }
        /// <summary>
        /// POSTs an empty body to the storyboard's Take resource, so preset 3 goes to
        /// ".../routing/storyboards/stbd3/Take". The reply tag SET_STORY_BOARD is not parsed.
        /// </summary>
        public void activateStoryBoard(ushort storyboard)
        {
            DBG.v("activateStoryBoard");
            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { "Connection", "keep-alive" }
            };

            string scheme = ssl ? "https://" : "http://";
            string url = scheme + _ipAddress + _apiURL + "routing/storyboards/stbd" + storyboard + "/Take";
            _msgHandlerHttps.SendMessage("POST", url, SET_STORY_BOARD, "", headers);
        }

        

        public void getWindows()
        {
            DBG.v("getWindows");
            string scheme = ssl ? "https://" : "http://";
            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { "Connection", "keep-alive" }
            };

            string url = scheme + _ipAddress + _apiURL + "routing/windows";
            DBG.v(url);
            _msgHandlerHttps.SendMessage("GET", url, GET_WINDOWS, null, headers);
        }

        /// <summary>
        /// PUTs {"Input":"&lt;source&gt;"} to the window resource; the tag carries the window
        /// number, such as "SET_WINDOW2" for window 2.
        /// </summary>
        public void setWindowSource(ushort window, string windowSource)
        {
            DBG.v("setWindowSource");
            string data = "{\"Input\":\"" + windowSource + "\"}";
            DBG.v("setWindowSource - " + data);
            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { "Connection", "keep-alive" }
            };

            string scheme = ssl ? "https://" : "http://";
            string url = scheme + _ipAddress + _apiURL + "routing/windows/window" + window;
            _msgHandlerHttps.SendMessage("PUT", url, SET_WINDOW + window, data, headers);
        }


        
        /// <summary>
        /// Sets the level handler's level rather than sending directly; the handler's output
        /// callback from _initLevelHandlers makes the PUT. The canvas is 1-based: canvas 0 wraps to
        /// index 65535 and fails the array access.
        /// </summary>
        public void setCanvasVolume(ushort canvas, ushort volume)
        {
            DBG.v("setCanvasVolume");
            _zoneVolume[(ushort)(canvas - 1)].Level = volume;         
        }

        /// <summary>
        /// Passes the value to the handler's SetAnalogLevel; any scaling between the analog and the
        /// level range is done by the level handler.
        /// </summary>
        public void setCanvasAnalogVolume(ushort canvas, ushort volume)
        {
            DBG.v("setCanvasAnalogVolume");
            _zoneVolume[(ushort)(canvas - 1)].SetAnalogLevel = volume;
        }

        /// <summary>
        /// Called from the level handler's output callback. Values from 0 to 100 are PUT as
        /// {"AudioVolume":n} to routing/canvases/Canvas&lt;n&gt;; larger values are only logged.
        /// </summary>
        public void _setCanvasVolume(ushort canvas, ushort volume)
        {
            DBG.v("setCanvasVolume");
            
            if (valueCheck(volume, (int)Volumes.MAX, (int)Volumes.MIN))
            {
                string data = "{\"AudioVolume\":" + (volume) + "}";

                string scheme = ssl ? "https://" : "http://";
                string url = scheme + _ipAddress + _apiURL + "routing/canvases/Canvas" + canvas;
                DBG.v("setCanvasVolume - " + data);
                DBG.v("setCanvasVolume - " + url);
                Dictionary<string, string> headers = new Dictionary<string, string>()
                {
                    { "Connection", "keep-alive" }
                };

                _msgHandlerHttps.SendMessage("PUT", url, SET_WINDOW + "VOLUME" + canvas, data, headers);
            }
            else
            {
                DBG.v("setCanvasVolume - Volume Out of range : " + volume);
            }

        }

        /// <summary>
        /// Sends the shared _headers, which add a JSON content type, unlike the other GET requests.
        /// </summary>
        public void getCanvases()
        {
            DBG.v("getCanvases");
            string scheme = ssl ? "https://" : "http://";
            string url = scheme + _ipAddress + _apiURL + "routing/canvases";
            DBG.v(url);
            _msgHandlerHttps.SendMessage("GET", url, GET_CANVASES, null, _headers);
        }

        /// <summary>
        /// Any action other than "UP" steps down; the level handler applies the step and its own 0
        /// to 100 limits.
        /// </summary>
        public void setCanvasVolumeStep(ushort canvas, string action)
        {
            if (action == "UP")
            {
                _zoneVolume[(ushort)(canvas - 1)].StepUp();
            }
            else
            {
                _zoneVolume[(ushort)(canvas - 1)].StepDown();
            }
            
        }

        /// <summary>
        /// Sends {"AudioMute":true} only when mute is 1; any other value sends false.
        /// </summary>
        public void setCanvasMute(ushort canvas, ushort mute)
        {
            DBG.v("setCanvasMute");
            string muteState = mute == 1  ? "true" : "false" ;
            string data = "{\"AudioMute\":" + muteState + "}";
            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { "Connection", "keep-alive" }
            };

            string scheme = ssl ? "https://" : "http://";
            DBG.v("setCanvasMute - " + data);
            string url = scheme + _ipAddress + _apiURL + "routing/canvases/Canvas" + canvas;

            _msgHandlerHttps.SendMessage("PUT", url, SET_WINDOW + "MUTE" + canvas, data, headers);
            //optimistically send opov now
            updateMuteFb(canvas, mute);
        }

        /// <summary>
        /// Toggles from the cached state in canvasMute, which may differ from the device until the
        /// next canvas event or poll. Valid canvases are 1 to 4; 5 or more is past the end of the
        /// array.
        /// </summary>
        public void setCanvasMuteToggle(ushort canvas)
        {
            if (canvasMute[canvas])
            {
                setCanvasMute(canvas, 0);
            }
            else
            {
                setCanvasMute(canvas, 1);
            }
        }

        /// <summary>
        /// Fetches system/constraints under the tag PADDING_GET; the reply is not parsed, only
        /// logged as an unprocessed tag.
        /// </summary>
        public void paddingGet()
        {
            DBG.v("paddingGet");
            string scheme = ssl ? "https://" : "http://";
            string url = scheme + _ipAddress + _apiURL + "system/constraints";
            _msgHandlerHttps.SendMessage("GET", url, PADDING_GET, null, _headers);
        }

          #endregion api commands


        #endregion Methods

    }
}
