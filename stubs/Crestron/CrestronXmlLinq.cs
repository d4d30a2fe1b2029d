// Stand-in for the Crestron SDK (Crestron.SimplSharp.CrestronXmlLinq): thin wrappers over
// System.Xml.Linq. Not the vendor's code.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using L = System.Xml.Linq;

namespace Crestron.SimplSharp.CrestronXmlLinq
{
	public enum Formatting { None, Indented }

	public class XName
	{
		internal readonly L.XName Inner;
		internal XName(L.XName inner) { Inner = inner; }
		public static implicit operator XName(string name) { return new XName(name); }
		public override string ToString() { return Inner.ToString(); }
	}

	public class XNamespace
	{
		internal readonly L.XNamespace Inner;
		internal XNamespace(L.XNamespace inner) { Inner = inner; }
		public static XName operator +(XNamespace ns, string localName) { return new XName(ns.Inner + localName); }
	}

	public class XAttribute
	{
		internal readonly L.XAttribute Inner;
		internal XAttribute(L.XAttribute inner) { Inner = inner; }
		public XAttribute(XName name, object value) { Inner = new L.XAttribute(name.Inner, value); }
		public string Value { get { return Inner.Value; } }
	}

	public class XElement
	{
		internal readonly L.XElement Inner;
		internal XElement(L.XElement inner) { Inner = inner; }
		public XElement(XName name) { Inner = new L.XElement(name.Inner); }
		public static XElement Parse(string xml) { return new XElement(L.XElement.Parse(xml)); }

		public XName Name { get { return new XName(Inner.Name); } set { Inner.Name = value.Inner; } }
		public string Value { get { return Inner.Value; } set { Inner.Value = value; } }
		public XNamespace GetDefaultNamespace() { return new XNamespace(Inner.GetDefaultNamespace()); }

		public XElement Element(XName name) { var e = Inner.Element(name.Inner); return e == null ? null : new XElement(e); }
		public IEnumerable<XElement> Elements() { return Inner.Elements().Select(e => new XElement(e)); }
		public IEnumerable<XElement> Elements(XName name) { return Inner.Elements(name.Inner).Select(e => new XElement(e)); }
		public XAttribute Attribute(XName name) { var a = Inner.Attribute(name.Inner); return a == null ? null : new XAttribute(a); }

		public void Add(object content) { Inner.Add(Unwrap(content)); }
		public void SetAttributeValue(XName name, object value) { Inner.SetAttributeValue(name.Inner, value); }

		internal static object Unwrap(object content)
		{
			if (content is XElement) return ((XElement)content).Inner;
			if (content is XAttribute) return ((XAttribute)content).Inner;
			if (content is IEnumerable && !(content is string)) return ((IEnumerable)content).Cast<object>().Select(Unwrap).ToList();
			return content;
		}

		public override string ToString() { return Inner.ToString(); }
	}

	public class XDocument
	{
		private readonly L.XDocument _inner = new L.XDocument();
		public void Add(object content) { _inner.Add(XElement.Unwrap(content)); }
		public override string ToString() { return _inner.ToString(); }
	}
}
