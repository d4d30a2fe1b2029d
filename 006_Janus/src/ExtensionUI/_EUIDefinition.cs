/*
 * Root of an extension UI description read from XML: BuildFromXML deserialises a uidefinition
 * document into these wrapper objects and initialises them, which builds the runtime EUIDefinition
 * tree and fills a shared map of elements by id. Bind then creates a Binder and walks version,
 * tile, layouts and alerts so each can record into it. TypedXmlReader and TypedNameTable let an
 * XML comment carrying an @valuetype tag add a suffix to the next name read.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Exceptions;
using Crestron.RAD.Common.Logging;
using Crestron.RAD.Common.Transports.Gateway;
using Crestron.RAD.Common.ExtensionProcessing;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.RAD.DeviceSupport.ExtensionDevice;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// The root element must be named uidefinition; layouts and alerts are wrapper elements named
	/// after the fields, whose items are typed by element name.
	/// </summary>
	[XmlRootAttribute("uidefinition", IsNullable = false)]
	public class _EUIDefinition : _EUIElement
	{
		public _EUIVersion version;
		public _EUITile tile;

		[XmlArrayItem("layout", typeof(_EUILayout))]
        [XmlArray()]
		public _EUILayout[] layouts;

		/// <summary>
		/// Alert items are picked by element name: confirmation yields _EUIConfirmation and
		/// actionselector yields _EUIActionSelector, both stored as _EUIAlert.
		/// </summary>
		[XmlArrayItem("confirmation", typeof(_EUIConfirmation))]
		[XmlArrayItem("actionselector", typeof(_EUIActionSelector))]
        [XmlArray()]
		public _EUIAlert[] alerts;

		/// <summary>
		/// Created only by Bind; until then the Commands and Attributes properties return null.
		/// </summary>
		private Binder _binder;

		[XmlIgnore]
		public Dictionary<string, List<IEUIAction>> Commands
		{
			get
			{
				if (_binder != null)
					return _binder.Commands;
				
				return null;	
			}
		}

		[XmlIgnore]
		public Dictionary<string, List<object>> Attributes
		{
			get
			{
				if (_binder != null)
					return _binder.Attributes;

				return null;	
			}
		}

		/// <summary>
		/// The runtime definition is created alongside the wrapper and given a reference back to it
		/// through setDefinitionBuilder.
		/// </summary>
		public _EUIDefinition()
		{
			var ui = new EUIDefinition();
			_uiObj = ui;
			ui.setDefinitionBuilder(this);
		}

		internal EUIDefinition uiObj { get { return _uiObj as EUIDefinition; } }

		/// <summary>
		/// Deserialises the XML and initialises the result with a fresh id map, so ids from one
		/// build never mix with another; Bind is not called here.
		/// </summary>
		public static _EUIDefinition BuildFromXML(IEUIExtension owner, string xml)
        {
			var serializer = new XmlSerializer(typeof(_EUIDefinition));
			_EUIDefinition ui = null;

			// Unknown nodes and attributes are only written to the console; deserialisation
			// carries on past them.
			serializer.UnknownNode += new XmlNodeEventHandler(_serializerUnknownNode);
			serializer.UnknownAttribute += new XmlAttributeEventHandler(_serializerUnknownAttribute);

			// The typed reader lets an @valuetype comment retag the name that follows before the
			// serializer matches it to a field.
			using (var reader = new TypedXmlReader(new System.IO.StringReader(xml)))
	            ui = (_EUIDefinition)serializer.Deserialize(reader);

			ui.initialise(owner, new Dictionary<string, EUIElement>());
			return ui;
		}

		/// <summary>
		/// Each call replaces the binder with a new one, so earlier Commands and Attributes maps
		/// are dropped rather than merged.
		/// </summary>
		public void Bind()
		{
			_binder = new Binder();
			bind(_binder);
		}

		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);

			// The document must contain version and tile elements, as both are used here without
			// null checks.
			version.initialise(owner, itemsById);
			tile.initialise(owner, itemsById);

			if (layouts != null)
			{
				var ls = new EUILayout[layouts.Length];
				// For each layout the wrapper is initialised before its runtime object, and the
				// runtime array keeps the XML order; alerts follow the same pattern.
				for (int i=0; i<layouts.Length; i++)
				{
					ls[i] = layouts[i].uiObj;
					layouts[i].initialise(owner, itemsById);
					ls[i].initialise(owner, itemsById);
				}

				uiObj.Layouts = ls;
			}

			if (alerts != null)
			{
				var als = new EUIAlert[alerts.Length];
				for (int i=0; i<alerts.Length; i++)
				{
					als[i] = alerts[i].uiObj;
					alerts[i].initialise(owner, itemsById);
					als[i].initialise(owner, itemsById);
				}

				uiObj.Alerts = als;
			}

            // The runtime root is wired to version and tile and initialised last, after every
            // layout and alert has registered in the id map.
            uiObj.Version = version.uiObj;
            uiObj.Tile = tile.uiObj;
            uiObj.initialise(owner, itemsById);
		}

		/// <summary>
		/// Walks the same children as initialise, in the order version, tile, layouts, alerts; no
		/// base.bind call is made here.
		/// </summary>
		internal override void bind(_IEUIBinder binder)
		{
            version.bind(binder);
            tile.bind(binder);

			if (layouts != null)
				foreach (var layout in layouts)
					layout.bind(binder);

			if (alerts != null)
				foreach (var alert in alerts)
					alert.bind(binder);
		}

		private static void _serializerUnknownNode(object sender, XmlNodeEventArgs e)
		{
			Console.WriteLine("Unknown Node:" + e.Name + "\t" + e.Text + "\t" + e.NodeType + "\t" + e.ObjectBeingDeserialized);
		}

		private static void _serializerUnknownAttribute(object sender, XmlAttributeEventArgs e)
		{
			XmlAttribute attr = e.Attr;
			Console.WriteLine("Unknown attribute " + attr.Name + "='" + attr.Value + "'");
		}

		/// <summary>
		/// The four maps start empty and are filled by the bind calls that receive this binder.
		/// </summary>
		protected class Binder : _IEUIBinder
		{
			public Dictionary<Type, ClassDefinition> Classes { get; protected set; }
			public Dictionary<string, List<IEUIAction>> Commands { get; protected set; }
			public Dictionary<string, PropertyValue> Properties { get; protected set; }
			public Dictionary<string, List<object>> Attributes { get; protected set; }

			public Binder()
			{
				Classes = new Dictionary<Type, ClassDefinition>();
				Commands = new Dictionary<string, List<IEUIAction>>();
				Properties = new Dictionary<string, PropertyValue>();
				Attributes = new Dictionary<string, List<object>>();
			}

		}
	}

	internal class TypedXmlReader : XmlTextReader
	{
		static readonly System.Text.RegularExpressions.Regex TAG_PATTERN = new System.Text.RegularExpressions.Regex(@"@valuetype\s+([a-z0-9]+)", System.Text.RegularExpressions.RegexOptions.Compiled);
		
		private TypedNameTable _nt;

		public TypedXmlReader(System.IO.TextReader input) : base(input, new TypedNameTable())
		{
			// The same table passed to the base constructor, cast back so Read can set SuffixNext.
			_nt = (TypedNameTable)NameTable;
		}

		public override bool Read()
		{
			// The base read runs first, so the comment node itself is returned unchanged; only
			// names read afterwards are affected.
			var result = base.Read();

			if (result && NodeType == System.Xml.XmlNodeType.Comment)
			{
	       		var m = TAG_PATTERN.Match(Value);
	            if (m.Success)
	                _nt.SuffixNext = "_"+m.Groups[1].Value;
			}

			return result;
		}
	}

	/// <summary>
	/// Name table that appends a pending suffix to exactly one added name and then clears it.
	/// </summary>
	internal class TypedNameTable : NameTable
	{
		internal string SuffixNext { get; set; }

		public TypedNameTable() : base()
		{

		}

		public override string Add(string key)
		{
			// Example: with SuffixNext "_int", adding "slider" stores and returns "slider_int";
			// the next Add sees null and stores names unchanged.
			if (SuffixNext != null)
			{
				key += SuffixNext;
				SuffixNext = null;
			}
			return base.Add(key);
		}

		public override string Add(char[] key, int start, int len)
		{
			// The character-buffer overload goes through the string overload so both apply the
			// pending suffix.
			return Add(new string(key, start, len));
		}
	}
}
