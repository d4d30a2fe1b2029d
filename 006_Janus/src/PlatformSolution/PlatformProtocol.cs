/*
 * Gateway protocol that fronts a BlazeWrapper core driver and exposes mixer Extension devices as
 * paired devices. Initialize<T> starts the core driver with the stored address and port,
 * subscribes to its connection and mix-count feedback, creates and stores one extension per mixer
 * id from 1 to 8, registers those within the current mixer count, and starts a timer whose
 * callback reports the driver's connection state. Later mix-count changes register further stored
 * mixers, and every connection change goes to the base class and to all stored extensions. Dispose
 * releases the extensions, detaches from the core driver and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExtensionSolution;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DevicePages.BasicDriverPages;
using Crestron.RAD.DeviceTypes.Gateway;
using RADCommon.Devices.Gateway.Interfaces;
using Janus.Crestron.Blaze.PowerZone;
using Janus.Debug;
using Janus.Timer;

namespace PlatformSolution
{
    public class PlatformProtocol : AGatewayProtocol
    {
        private readonly Debug DBG = new Debug(typeof (PlatformProtocol).FullName);
        /// <summary>
        /// Core driver, started in Initialize&lt;T&gt;; Dispose detaches from it, disposes it and
        /// sets the field to null.
        /// </summary>
        private BlazeWrapper _coreDriver = new BlazeWrapper();

        /// <summary>
        /// Every created extension, keyed by its PairedDeviceInformation.Id; only entries whose key
        /// equals the formatted mixer id for a mixer within the current count get registered with
        /// the gateway.
        /// </summary>
        private readonly Dictionary<string,Extension> _pairedExtensions = new Dictionary<string, Extension>();

        #region UserAttributeChanged

        private event EventHandler<UserAttributesEventArgs> UserAttributeChangedEvent;
        /// <summary>
        /// The explicit accessors are marked Synchronized, so concurrent subscribe and unsubscribe
        /// calls lock on this instance and cannot lose a handler between reading and replacing the
        /// delegate in Delegate.Combine or Delegate.Remove.
        /// </summary>
        public event EventHandler<UserAttributesEventArgs> UserAttributeChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { UserAttributeChangedEvent = (EventHandler<UserAttributesEventArgs>)Delegate.Combine(UserAttributeChangedEvent, value); }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { UserAttributeChangedEvent = (EventHandler<UserAttributesEventArgs>)Delegate.Remove(UserAttributeChangedEvent, value); }
        }

        #endregion

        #region Console command for Debug

        /// <summary>
        /// Splits on single spaces and, when the first token contains "debug" in any case, forwards
        /// the whole token array to the Debug console handler; for example "Debug level 3" becomes
        /// ["Debug","level","3"] and is forwarded, while any other first token is ignored.
        /// </summary>
        public void ConsoleCommand(Crestron.SimplSharp.SimplSharpString cmd)
        {
            // An empty command still yields one element, so param[0] is always present.
            string[] param = cmd.ToString().Split(new char[]{' '});
            if (param[0].ToLower().Contains("debug"))
                Janus.Debug.Debug.ConsoleCommand(param);
        }
        #endregion Console command for Debug

        /// <summary>
        /// Keeps the address as a string and the port for Initialize&lt;T&gt;, then stops the
        /// transport handed to the base class; the device connection is opened later through the
        /// core driver.
        /// </summary>
        public PlatformProtocol(ISerialTransport transport, byte id, Crestron.SimplSharp.IPAddress ipAddress, ushort port)
            : base(transport, id)
        {
            DBG.d("new PlatformSolutionProtocol");
            _ipAddress = ipAddress.ToString();
            _port = port;
            transport.Stop();
        }

        /// <summary>
        /// Pending connection-state timer, replaced by startConnectionChangedTimer and stopped and
        /// cleared by its own callback.
        /// </summary>
        private AsyncTimer _connectedTimer;
        protected string _ipAddress;
        protected int _port;

        private void startConnectionChangedTimer()
        {
            // Stops any earlier timer before replacing it, so this field refers to at most one
            // pending timer.
            if (_connectedTimer != null)
                _connectedTimer.Stop();

            _connectedTimer = new AsyncTimer("ConnectionStatusChanged");
            _connectedTimer.Callback = new TimerCallback(ConnectionChanged);
            // The callback reads the core driver's Connected value when the timer fires, not when
            // it is created.
            _connectedTimer.CreateTimer(1000);
        }

        /// <summary>
        /// Timer callback: reports the driver's current state through the bool overload, then stops
        /// the timer and clears the field.
        /// </summary>
        protected void ConnectionChanged(AsyncTimer firedBy)
        {
            ConnectionChanged(_coreDriver.Connected);

            if (_connectedTimer == null) return;
            _connectedTimer.Stop();
            _connectedTimer = null;
        }

        /// <summary>
        /// Logs the state, lets the base class record it, then pushes the same value to every
        /// stored extension, including ones not yet registered as paired devices.
        /// </summary>
        protected override void ConnectionChanged(bool connected)
        {
            DBG.i(string.Format("ConnectionChanged: {0}", connected));

            base.ConnectionChanged(connected);

            foreach (var extension in _pairedExtensions.Values)
            {
                extension.SetConnectionStatus(connected);
            }
        }

        private void _onConnectionStateFeedback(object sender, ConnectionStatusEventArgs args)
        {
            // Only a state equal to ConnectionState.Connected counts as connected; any other
            // integer reports disconnected.
            ConnectionChanged((args.State == (int)ConnectionState.Connected));
        }

        private void _onMixCountFeedback(object sender, IntegerEventArgs args)
        {
           // Registers stored extensions for mixers 1 through the new count; a lower count does
           // not remove devices that were already added.
           _tryAddPairedExtensionDevices(args.Value);

        }
        
        /// <summary>
        /// Base initialization only; the core driver and extensions are set up by the generic
        /// Initialize&lt;T&gt;, which is a separate call.
        /// </summary>
        public override void Initialize(object driverData)
        {
            DBG.i ("PlatformSolutionProtocol - Initialize");
            base.Initialize(driverData);
        }

        /// <summary>
        /// Extensions are stored before _tryAddPairedExtensionDevices runs so its lookups can find
        /// them; a mix-count event that arrives before the loop ends only finds the mixers stored
        /// so far.
        /// </summary>
        public void Initialize<T>() where T : Extension
        {
            _coreDriver.Initialize (_ipAddress,(ushort)_port);
            _coreDriver.ConnectionStatusChanged += _onConnectionStateFeedback;
            _coreDriver.MixCountChanged += _onMixCountFeedback;

            // Eight mixers are always created whatever the current count; the count only decides
            // which of them get registered.
            for (ushort i = 1; i <= 8; i++)
            {
                var device = _createExtensionDevice<T>(i);
                _storeExtensionDevice(device);
            }
            _tryAddPairedExtensionDevices();
            startConnectionChangedTimer();

        }


        /// <summary>
        /// Disconnects the core driver only; the stored extensions are not touched here.
        /// </summary>
        public void Disconnect()
        {
            DBG.d("Disconnect");
            _coreDriver.Disconnect();
        }

        /// <summary>
        /// With IntegrationID 5 and mixId 3, the name is "Mixer 3" and the id is
        /// "Extension_5_Mixer_3". T is built through reflection, so it needs a constructor matching
        /// Extension.CONSTRUCTOR_SIGNATURE that accepts the id and then the name.
        /// </summary>
        private Extension _createExtensionDevice<T>(ushort mixId) where T : Extension
        {
            DBG.d("_createExtensionDevice for mixer " + mixId);

            var name = string.Format("Mixer {0}", mixId);
            var id = string.Format(@"Extension_{0}_Mixer_{1}", _coreDriver.IntegrationID, mixId);

            var constructor = typeof (T).GetConstructor(Extension.CONSTRUCTOR_SIGNATURE);
            var extensionDevice = (Extension)constructor.Invoke(new object[] { id, name });
            // Mixer id and core driver are assigned after construction, so T's constructor cannot
            // see them.
            extensionDevice.MixId = mixId;
            extensionDevice.CoreDriver = _coreDriver;

            return extensionDevice;
        }

        private void _storeExtensionDevice(Extension extensionDevice)
        {
            DBG.d("_storeExtensionDevice " + extensionDevice);
            var pairedDeviceInformation = extensionDevice.PairedDeviceInformation;
            var deviceId = pairedDeviceInformation.Id;
            // A second device with the same id is ignored, so the first one stored is kept.
            if (_pairedExtensions.ContainsKey(deviceId))
                return;
            _pairedExtensions.Add(pairedDeviceInformation.Id, extensionDevice);
        }

        /// <summary>
        /// Looks up each mixer from 1 to mixers using the same id format as creation; mixers = 3
        /// tries ids ending _Mixer_1 to _Mixer_3. A count of zero or less does nothing, and ids
        /// past the created ones have no entry.
        /// </summary>
        private void _tryAddPairedExtensionDevices(int mixers)
        {
            DBG.d("_tryAddPairedExtensionDevices Num of Mixers" + mixers);

            for (ushort i = 1; i <= mixers; i++)
            {
                var id = string.Format(@"Extension_{0}_Mixer_{1}", _coreDriver.IntegrationID, i);
                if (_pairedExtensions.ContainsKey(id))
                {
                    _addPairedExtensionDevice(_pairedExtensions[id]);
                }
            }
        }

        /// <summary>
        /// Uses the core driver's current MixerCount.
        /// </summary>
        private void _tryAddPairedExtensionDevices()
        {
            _tryAddPairedExtensionDevices(_coreDriver.MixerCount);
        }

        /// <summary>
        /// Registers one extension with the gateway at most once, tracked by its Added flag, and in
        /// every path leaves it with this protocol's current IsConnected state.
        /// </summary>
        private void _addPairedExtensionDevice(Extension pairedDevice)
        {
            var pairedDeviceInformation = pairedDevice.PairedDeviceInformation;
            if (pairedDevice.Added)
            {
                DBG.d("Device " + pairedDeviceInformation.Id + " already added");
                pairedDevice.SetConnectionStatus(IsConnected);
                return;
            }
            
            DBG.d("_addPairedExtensionDevice " + pairedDeviceInformation.Id);

            // See if GatewayProtocol::Devices contains a device with this Id
            var exists = false;
            foreach (IDeviceInformation d in Devices)
            {
                if (d.Id == pairedDeviceInformation.Id)
                {
                    exists = true;
                    break;
                }
            }

            // Already in the gateway's Devices, so it is marked Added without registering again.
            if (exists)
            {
                DBG.w("Device " + pairedDeviceInformation.Id + " already registered");
                pairedDevice.Added = true;
            }
            else
            {
                // If we can't find the pair in the list, add it
                try
                {
                    // Try removing the paired device first in the hopes that it's just been added by our SIMPL layer
                    try
                    {
                        RemovePairedDevice(pairedDeviceInformation.Id);
                    }
                    catch (Exception ex)
                    {
                        // A failed removal is only logged, so registration still goes ahead.
                        DBG.w("Didn't like removing device " + pairedDeviceInformation.Id + ": " + ex);
                    }

                    //Add device
                    AddPairedDevice(pairedDeviceInformation, pairedDevice);
                    // If AddPairedDevice throws, this and the next lines are skipped and Added
                    // stays false, so a later call to _tryAddPairedExtensionDevices tries the
                    // registration again.
                    pairedDevice.SetConnectionStatus(IsConnected);
                    DBG.i("Device " + pairedDeviceInformation.Id + " now added");
                    pairedDevice.Added = true;
                }
                catch (Exception)
                {
                    DBG.w("Paired device " + pairedDeviceInformation.Id + " apparently already registered");
                }
            }
            // Also runs when registration failed, so the extension still gets the gateway's
            // current state.
            pairedDevice.SetConnectionStatus(IsConnected);
        }

        /// <summary>
        /// The SetUserAttribute overrides only log the attribute id and value; they store nothing
        /// and raise no event.
        /// </summary>
        public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            DBG.d(string.Format("SetUserAttribute(bool) : {0} = {1}", attributeId, attributeValue));
        }

        public override void SetUserAttribute(string attributeId, bool attributeValue)
        {
            DBG.d(string.Format("SetUserAttribute(bool) : {0} = {1}", attributeId, attributeValue));
        }

        public override void SetUserAttribute(string attributeId, ushort attributeValue)
        {
            DBG.d(string.Format("SetUserAttribute(bool) : {0} = {1}", attributeId, attributeValue));
        }

        /// <summary>
        /// Disposes every stored extension, then detaches both feedback handlers from the core
        /// driver before disposing it and setting the field to null, so a second call skips that
        /// block; base disposal runs last.
        /// </summary>
        public override void Dispose()
        {
            DBG.d("GatewayProtocol Dispose");
            foreach (var device in _pairedExtensions.Values)
                device.Dispose();

            if (_coreDriver != null)
            {
                _coreDriver.ConnectionStatusChanged -= _onConnectionStateFeedback;
                _coreDriver.MixCountChanged -= _onMixCountFeedback;
                _coreDriver.Dispose();
                _coreDriver = null;
            }

            base.Dispose();
        }
    }
}
