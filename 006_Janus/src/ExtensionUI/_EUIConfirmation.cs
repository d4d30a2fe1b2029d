/*
 * XML-serialised definition of a confirmation prompt built on the alert definition. It creates an
 * EUIConfirmation at construction. initialise sets the id through the base, then copies navigation
 * and inputparameters as plain strings. bind attaches the message, proceed-button and
 * cancel-button labels and the navigation parameters under their constants, and binds the proceed
 * action with proceedaction as its command.
 */
using System.Collections.Generic;
using Crestron.SimplSharp;
using System.Xml.Serialization;
using Newtonsoft.Json; 

namespace Janus.ExtensionUI
{
    public class _EUIConfirmation : _EUIAlert
    {
        /// <summary>
        /// Each constant is used both as the XML attribute name and as the binder key for that
        /// attribute.
        /// </summary>
        protected const string MESSAGELABEL_ATTR = "messagelabel";
        protected const string PROCEEDBUTTONLABEL_ATTR = "proceedbuttonlabel";
        protected const string CANCELBUTTONLABEL_ATTR = "cancelbuttonlabel";
        /// <summary>
        /// This class keeps its own copy of this name; it is separate from the one in _EUIButton.
        /// </summary>
        protected const string NAVIGATIONPARAMETERS_ATTR = "navigationparameters";
        
        /// <remarks />
        [XmlAttribute(MESSAGELABEL_ATTR)]
        public string messagelabel;

        /// <remarks />
        [XmlAttribute(PROCEEDBUTTONLABEL_ATTR)]
        public string proceedbuttonlabel;

        /// <remarks />
        [XmlAttribute(CANCELBUTTONLABEL_ATTR)]
        public string cancelbuttonlabel;

        /// <remarks />
        [XmlAttribute()]
        public string proceedaction;

        /// <remarks />
        [XmlAttribute()]
        public string navigation;

        /// <remarks />
        [XmlAttribute(NAVIGATIONPARAMETERS_ATTR)]
        public string navigationparameters;

        /// <remarks />
        [XmlAttribute()]
        public string inputparameters;

        // Runtime-side cache
        public _EUIConfirmation()
        {
            _uiObj = new EUIConfirmation();
        }

        internal EUIConfirmation uiObj
        {
            get { return _uiObj as EUIConfirmation; }
        }

        internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
        {
            base.initialise(owner, itemsById);
            uiObj.Navigation = navigation;
			// Copied once at initialise as a plain string rather than bound as an attribute, like
			// navigation above.
			uiObj.InputParameters = inputparameters;
        }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);
            uiObj.MessageLabel.bind(uiObj, binder, MESSAGELABEL_ATTR, messagelabel);
            uiObj.ProceedButtonLabel.bind(uiObj, binder, PROCEEDBUTTONLABEL_ATTR, proceedbuttonlabel);
            uiObj.CancelButtonLabel.bind(uiObj, binder, CANCELBUTTONLABEL_ATTR, cancelbuttonlabel);
            // Only the proceed button gets a command; no cancel action is bound, so the binder
            // sees one command from this prompt.
            uiObj.ProceedAction.bind(uiObj, binder, proceedaction);
            uiObj.NavigationParameters.bind(uiObj, binder, NAVIGATIONPARAMETERS_ATTR, navigationparameters);
        }
    }
}
