/*
 * Wraps an XElement so callers can walk and read XML without null checks. A wrapper holding no
 * element answers lookups with another empty wrapper, an empty list or a null value, and logs
 * instead of throwing. Paths are dot-separated child names resolved in the element's default
 * namespace. The typed getters read the element's text or an attribute and convert it with the
 * Utils ParseOrNull helpers, so a missing node and unparseable text both come back as null. The
 * constructors build an element from a key with a string, bool or child list, and ToString renders
 * it inside a new XDocument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronXmlLinq;
using Crestron.SimplSharp.CrestronXml;
using Janus.Debug;
using Janus.Utils;

namespace Janus.Xml
{
	class Element
	{
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Element).FullName);

        private XElement _element;

        /// <summary>
        /// Leaves _element null, which is the empty wrapper that failed lookups return and that
        /// IsNull reports.
        /// </summary>
        public Element() : this(false) { }
        public string Name { get { return _element.Name.ToString(); } }
        public Element(bool enableDebug) { }
        public Element(string key) : this()
        {
            _element = new XElement(key);
        }

        public Element(string key, string value) : this()
        {
            _element = new XElement(key);
            _element.Value = value;
        }

        public Element(string key, bool value) : this()
        {
            _element = new XElement(key);
            // bool.ToString gives "True" or "False", and lowercasing turns it into the form that
            // GetValueAsBoolean reads back.
            _element.Value = value.ToString().ToLower();
        }

        public Element(string key, List<Element> values)
            : this()
        {
            _element = new XElement(key);
            _element.Name = key;
            // Each child wrapper adds its underlying XElement, in list order.
            _element.Add(values.Select(el => el.GetXElement()).ToList());
        }

        public Element(XElement element) : this()
        {
            _element = element;
        }

        public static Element Parse(string xml)
        {
            // XElement.Parse throws on malformed XML, and the exception is not caught here.
            return new Element(XElement.Parse(xml));
        }

        /// <summary>
        /// The path is relative to this element. For example, "a.b" on
        /// &lt;root&gt;&lt;a&gt;&lt;b/&gt;&lt;/a&gt;&lt;/root&gt; steps root to a to b, and if a is
        /// missing the loop stops at once and returns an empty wrapper.
        /// </summary>
        public Element GetElement(string fullName)
        {
            if (IsNull())
            { return new Element(); }

            XElement current = null; 
            // Every step uses this element's default namespace, so a child declared in a different
            // namespace is not found.
            XNamespace ns = _element.GetDefaultNamespace();

            var names = fullName.Split('.');
            foreach (var name in names)
            {
                if (current == null)
                {
                    // current is null only for the first part; a missing step returns at once.
                    current = _element.Element(ns + name);
                }
                else
                {
                    current = current.Element(ns + name);
                }

                if (current == null)
                { return (new Element()); }
            }

            if (current == null)
            { return (new Element()); }
            else
            { return (new Element(current)); }
        }

        public List<Element> GetElementList(string name)
        {
            // The name is taken in the default namespace, as in GetElement.
            if (IsNull())
            { return new List<Element>(); }
            return _element.Elements(_element.GetDefaultNamespace() + name).Select(xElement => new Element(xElement)).ToList();
        }

        public List<Element> GetElementList()
        {
            if (IsNull())
            { return new List<Element>(); }
            // Returns all direct children, whatever their name or namespace.
            return _element.Elements().Select(xElement => new Element(xElement)).ToList();
        }

        /// <summary>
        /// For an element that has children, XElement.Value is the concatenated text of all its
        /// descendants.
        /// </summary>
        private string GetValue()
        {
            if (IsNull())
            {
                DBG.d("Cannot get value from null");
                return null;
            }
            return _element.Value;
        }

        public string GetValueAsString()
        {
            return GetValue();
        }

        /// <summary>
        /// This getter and the others below return null both for a missing element and for text
        /// that cannot be parsed, and each case writes a different debug message.
        /// </summary>
        public int? GetValueAsInt()
        {
            var value = GetValue();
            if (value != null)
            {
                int? parsedValue = Int.ParseOrNull(value);
                if (parsedValue == null)
                {
                    DBG.d("Unable to parse \"" + value + "\" as int");
                }
                return parsedValue;
            }
            DBG.d("Unable to parse null as int");
            return null;
        }

        public ushort? GetValueAsUInt16()
        {
            var value = GetValue();
            if (value != null)
            {
                ushort? parsedValue = Janus.Utils.UInt16.ParseOrNull(value);
                if (parsedValue == null)
                {
                    DBG.d("Unable to parse \"" + value + "\" as uint16");
                }
                return parsedValue;
            }
            DBG.d("Unable to parse null as uint16");
            return null;
        }

        public long? GetValueAsLong()
        {
            var value = GetValue();
            if (value != null)
            {
                long? parsedValue = Long.ParseOrNull(value);
                if (parsedValue == null)
                {
                    DBG.d("Unable to parse \"" + value + "\" as long");
                }
                return parsedValue;
            }
            DBG.d("Unable to parse null as long");
            return null;
        }

        /// <summary>
        /// Only "true" or "false" in any letter case parse, through Boolean.ParseOrNull.
        /// </summary>
        public bool? GetValueAsBoolean()
        {
            var value = GetValue();
            if (value != null)
            {
                bool? parsedValue = Janus.Utils.Boolean.ParseOrNull(value);
                if (parsedValue == null)
                {
                    DBG.d("Unable to parse \"" + value + "\" as bool");
                }
                return parsedValue;
            }
            DBG.d("Unable to parse null as bool");
            return null;
        }

        public string GetAttribute(string attributeKey)
        {
            // A null key or an empty wrapper returns null without logging. A missing attribute is
            // logged.
            if ((!IsNull()) && attributeKey != null)
            {
                var attribute = _element.Attribute(attributeKey);
                if (attribute == null)
                {
                    DBG.d(string.Format("Unable to get attribute \"{0}\" from element \"{1}\"", attributeKey, Name ?? "null"));
                    return null;
                }
                return attribute.Value;
            }
            return null;
        }

        public int? GetAttributeAsInt(string attributeKey)
        {
            var value = GetAttribute(attributeKey);
            if (value != null)
            {
                int? parsedValue = Int.ParseOrNull(value);
                if (parsedValue == null)
                {
                    DBG.d("Unable to parse \"" + value + "\" as int");
                }
                return parsedValue;
            }
            DBG.d("Unable to parse null as int");
            return null;
        }

        public bool? GetAttributeAsBool(string attributeKey)
        {
            var value = GetAttribute(attributeKey);
            if (value != null)
            {
                bool? parsedValue = Janus.Utils.Boolean.ParseOrNull(value);
                if (parsedValue == null)
                {
                    DBG.d("Unable to parse \"" + value + "\" as bool");
                }
                return parsedValue;
            }
            DBG.d("Unable to parse null as bool");
            return null;
        }

        /// <summary>
        /// On an empty wrapper this does nothing. Otherwise an existing attribute with the same
        /// name is replaced, and a null value removes it.
        /// </summary>
        public void SetAttribute(string key, string value)
        {
            if ((!IsNull()))
            {
                // An attribute with the same name is replaced.
                _element.SetAttributeValue(key, value);
            }
        }

        public void SetValue(string key, Element value)
        {
        }

        /// <summary>
        /// Returns null for an empty wrapper.
        /// </summary>
        public XElement GetXElement()
        {
            return _element;
        }

        public override string ToString()
        {
            var doc = new XDocument();
            doc.Add(_element);
            return doc.ToString();
        }

        /// <summary>
        /// Does nothing when this wrapper is empty.
        /// </summary>
        public void Add(Xml.Element el)
        {
            if ((!IsNull()))
            {
                _element.Add(el.GetXElement());
            }
        }

        /// <summary>
        /// True only when no XElement is wrapped, not when an element exists but has no content.
        /// </summary>
        public bool IsNull()
        {
            return (_element == null);
        }

    }
}
