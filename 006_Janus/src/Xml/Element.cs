/*
 * Wraps an XElement so callers can navigate and read XML without checking for null. An Element
 * whose underlying node is null stands for "not found", and readers on it return null or an empty
 * list instead of throwing. GetElement walks dot-separated paths and GetElementList enumerates
 * children. The GetValueAs* and GetAttributeAs* methods turn text into nullable numbers or
 * booleans through the Janus.Utils parsers and log each failure through the shared DBG. The key
 * constructors, Add and SetAttribute build or extend the tree, and ToString serialises it through
 * an XDocument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp.CrestronXmlLinq;
using Newtonsoft.Json.Linq;
using Formatting = Crestron.SimplSharp.CrestronXmlLinq.Formatting;
using Janus.Debug;
using Janus.Utils;

namespace Janus.Xml
{
	class Element
	{

		/// <summary>
		/// Static, so all instances share one logger.
		/// </summary>
		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Element).FullName);

		private XElement _element;

		/// <summary>
		/// Leaves _element null; this is the "missing" Element that the lookup methods return.
		/// </summary>
		public Element() : this(false)
		{
			
		}
	
		public string Name { get { return _element.Name.ToString(); } }

		public Element(bool enableDebug)
		{
		}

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
			// Stored in lower case, so true becomes "true" rather than "True".
			_element.Value = value.ToString().ToLower();
		}

		public Element(string key, List<Element> values) : this()
		{
			_element = new XElement(key);
			_element.Name = key;
			_element.Add(values.Select(el => el.GetXElement()).ToList());
		}

		public Element(XElement element) : this()
		{
			_element = element;
		}

		public static Element Parse(string xml)
		{
			return new Element(XElement.Parse(xml));
		}

		public Element GetElement(string fullName)
		{
			if (IsNull())
			{
				return new Element();
			}
			XElement el = null;

			XNamespace ns = _element.GetDefaultNamespace();

			// Every segment, including deeper ones, is looked up under the root's default
			// namespace. For example, "Device.Name" finds child Device, then its child Name; a
			// missing step returns a null Element.
			foreach (var name in fullName.Split('.'))
			{
				if (el == null)
				{
					el = _element.Element((ns + name));
				}
				else
				{
					el = el.Element((ns + name));
				}

				if (el == null)
				{
					return new Element();
				}
			}
			
			if(el==null)
			{
				return new Element();
			}
			
			return new Element(el);
		}
		
		public List<Element> GetElementList(string name)
		{
			if (IsNull())
			{
				return new List<Element>();
			}
			// Returns direct children only, matched by name in the default namespace. The unnamed
			// overload below returns every direct child regardless of name or namespace.
			return _element.Elements(_element.GetDefaultNamespace() + name).Select(xElement => new Element(xElement)).ToList();
		}

		public List<Element> GetElementList()
		{
			if (IsNull())
			{
				return new List<Element>();
			}
			return _element.Elements().Select(xElement => new Element(xElement)).ToList();
		}

		private string GetValue()
		{
			if (IsNull())
 			{
				DBG.d("Cannot get value from null");
 				return null;
 			}

			// XElement.Value joins the text of all descendants, so an element with child elements
			// yields their combined text. A null here means missing, while an empty element gives
			// an empty string.
			return _element.Value;
		}

		public string GetValueAsString()
		{
			return GetValue();
		}

		public int? GetValueAsInt()
		{
			string s = GetValue();
			if (s != null)
			{
				// Both a missing element and unparseable text give null; only the log message
				// tells them apart.
				int? n = Int.ParseOrNull(s);
				if (n == null)
				{
					DBG.d("Unable to parse \"" + s + "\" as int");
				}
				return n;
			}

			DBG.d("Unable to parse null as int");
			return null;
		}

		public ushort? GetValueAsUInt16()
		{
			string s = GetValue();
			if (s != null)
			{
				ushort? n = Janus.Utils.UInt16.ParseOrNull(s);
				if (n == null)
				{
					DBG.d("Unable to parse \"" + s + "\" as uint16");
				}
				return n;
			}
			
			DBG.d("Unable to parse null as uint16");
			return null;
		}

		public long? GetValueAsLong()
		{
			string s = GetValue();
			if (s != null)
			{
				long? n = Long.ParseOrNull(s);
				if (n == null)
				{
					DBG.d("Unable to parse \"" + s + "\" as long");
				}
				return n;
			}

			DBG.d("Unable to parse null as long");
			return null;
		}

		public bool? GetValueAsBoolean()
		{
			string s = GetValue();
			if (s != null)
			{
				bool? n = Janus.Utils.Boolean.ParseOrNull(s);
				if (n == null)
				{
					DBG.d("Unable to parse \"" + s + "\" as bool");
				}
				return n;
			}
			DBG.d("Unable to parse null as bool");
			return null;
		}

		public string GetAttribute(string attributeKey)
		{
			if (IsNull() || attributeKey == null)
			{
				return null;
			}
			
			// The key is a plain name with no namespace, so namespaced attributes are not found
			// this way.
			XAttribute at = _element.Attribute(attributeKey);
			if (at == null)
			{
				DBG.d("Unable to get attribute \"" + attributeKey + "\" from element \"" + (Name ?? "null") + "\"");
				return null;
			}
			return at.Value;
		}

		public int? GetAttributeAsInt(string attributeKey)
		{
			string s = GetAttribute(attributeKey);
			if (s != null)
			{
				int? n = Int.ParseOrNull(s);
				if (n == null)
				{
					DBG.d("Unable to parse \"" + s + "\" as int");
				}
				return n;
			}
			DBG.d("Unable to parse null as int");
			return null;
		}

		public bool? GetAttributeAsBool(string attributeKey)
		{
			string s = GetAttribute(attributeKey);
			if (s != null)
			{
				bool? n = Janus.Utils.Boolean.ParseOrNull(s);
				if (n == null)
				{
					DBG.d("Unable to parse \"" + s + "\" as bool");
				}
				return n;
			}
			DBG.d("Unable to parse null as bool");
			return null;
		}

		public void SetAttribute(string key, string value)
		{
			// A null value removes the attribute; on a null Element nothing happens.
			if (!IsNull())
			{
				// An attribute with the same name is replaced.
				_element.SetAttributeValue(key, value);
			}
		}

		public void SetValue(string key, Element value)
		{
		}

		public XElement GetXElement()
		{
			// Returns the live node, not a copy, so changes made through it show up in this
			// Element.
			return _element;
		}

		public override string ToString()
		{
			var xdoc = new XDocument();
			xdoc.Add(_element);
			return xdoc.ToString();
		}

		public void Add(Element el)
		{
			// Ignored when this Element is null, so adding to a missing parent does nothing.
			if (!IsNull())
			{
				_element.Add(el.GetXElement());
			}
		}

		public bool IsNull()
		{
			return _element == null;
		}
	}
}
