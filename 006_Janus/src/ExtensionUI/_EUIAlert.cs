/*
 * XML-serialised description of an alert that carries an id attribute; initialise runs the base
 * step and then copies that id onto the runtime alert object.
 */
using System.Collections.Generic;
using Crestron.SimplSharp;
using System.Xml.Serialization;
using Newtonsoft.Json; 

namespace Janus.ExtensionUI
{
    public class _EUIAlert : _EUIElement
    {

        /// <remarks/>
        [XmlAttributeAttribute()]
        public string id;
        internal EUIAlert uiObj
        {
            get
            {
                // The as cast yields null when the cached object is not an EUIAlert.
                return _uiObj as EUIAlert;
            }
        }
        internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
        {
            base.initialise(owner, itemsById);
            uiObj.Id = this.id;

        }
    }
}
