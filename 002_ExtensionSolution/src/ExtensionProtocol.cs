/*
 * Acts as the protocol layer for a device with no serial traffic of its own. It parses no
 * responses and ignores connection changes. Its only work is turning each SetUserAttribute call
 * into a UserAttributeChanged event. Each overload fills the attribute id and one typed value
 * field, then raises the event. A handler must be attached before any attribute is set, because
 * the event is raised directly.
 */
using System;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.Logging;
using Janus.Crestron.Blaze.PowerZone;


namespace ExtensionSolution {
    public class ExtensionProtocol : ABaseDriverProtocol {
        /// <summary>
        /// Raised once per SetUserAttribute call. Only the value field matching the overload's type
        /// is assigned.
        /// </summary>
        public event EventHandler<UserAttributesEventArgs> UserAttributeChanged;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="transport">Serial Transport</param>
        /// <param name="id">ID</param>
        public ExtensionProtocol(ISerialTransport transport, byte id)
            : base(transport, id) {
        }

        /// <summary>
        /// Connection Changed Event.
        /// </summary>
        protected override void ConnectionChangedEvent(bool connection) {
            // Connection state changes are deliberately ignored here.
            return;
        }

        /// <summary>
        /// Deconstructs Response, and determines flow path to analyze Responses.
        /// </summary>
        /// <param name="validatedData"></param>
        protected override void ChooseDeconstructMethod(ValidatedRxData validatedData) {

        }

        // Sets the User Attribute
        public override void SetUserAttribute(string attributeId, string attributeValue) {
            UserAttributesEventArgs uMsg = new UserAttributesEventArgs();
            uMsg.attributeId = attributeId;
            uMsg.stringAttributeValue = attributeValue;
            UserAttributeChanged(this, uMsg);

        }

        // Sets the User Attribute
        public override void SetUserAttribute(string attributeId, bool attributeValue) {

            UserAttributesEventArgs uMsg = new UserAttributesEventArgs();
            uMsg.attributeId = attributeId;
            uMsg.boolAttributeValue = attributeValue;
            UserAttributeChanged(this, uMsg);
        }

        // Sets the User Attribute
        public override void SetUserAttribute(string attributeId, UInt16 attributeValue) {

            UserAttributesEventArgs uMsg = new UserAttributesEventArgs();
            uMsg.attributeId = attributeId;
            // The 16-bit value goes into the integer field unchanged; for example, 300 arrives as
            // 300.
            uMsg.intAttributeValue = attributeValue;
            UserAttributeChanged(this, uMsg);

        }
    }
}
