using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// Server-bound version of _EUIDefinition, with added methods for loading, initialising and binding the UI definition
	/// </summary>
	[XmlRoot("uidefinition",IsNullable=false)]
	public class _EUIDefinition : _EUIElement
	{
		/// <summary>
		/// Typed view of the shared _uiObj; it is null if the base object is of another type.
		/// </summary>
		internal EUIDefinition uiObj { get { return _uiObj as EUIDefinition; } }

		public _EUIVersion version;
		public _EUITile tile;

		[XmlArray]
		[XmlArrayItem("layout", typeof(_EUILayout))]
		public _EUILayout[] layouts;

		[XmlArray]
		[XmlArrayItem("actionselector", typeof(_EUIActionSelector))]
		[XmlArrayItem("confirmation", typeof(_EUIConfirmation))]
		public _EUIAlert[] alerts;

		private Binder _binder;

		/// <summary>
		/// Null until Bind() has run, because the binder that owns the dictionary is only created
		/// there.
		/// </summary>
		[XmlIgnore]
		public Dictionary<string, List<IEUIAction>> Commands
		{
			get { return _binder != null ? _binder.Commands : null; }
		}

		[XmlIgnore]
		public Dictionary<string, List<object>> Attributes
		{
			get { return _binder != null ? _binder.Attributes : null; }
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <remarks>Use this to just create a new _EUIDefinition object without parsing XML - the XmlSerializer uses this</remarks>
		public _EUIDefinition()
		{
			// The runtime object exists from construction, so the serializer-built tree has
			// matching runtime objects before initialise runs.
			var eui = new EUIDefinition();
			_uiObj = eui;
			eui.setDefinitionBuilder(this);
		}

		/// <summary>
		/// Loads and parses the passed XML to create a UI definition
		/// </summary>
		/// <param name="owner">The owner of the UI definition - this will normally be the extension for which the UI is being built</param>
		/// <param name="xml">UI definition XML</param>
		public static _EUIDefinition BuildFromXML(IEUIExtension owner, string xml)
		{
			var ser = new XmlSerializer(typeof(_EUIDefinition));
			_EUIDefinition def = null;
			ser.UnknownNode += new XmlNodeEventHandler(_serializerUnknownNode);
			ser.UnknownAttribute += new XmlAttributeEventHandler(_serializerUnknownAttribute);
			// The typed reader turns a preceding "@valuetype" comment into a name suffix, so one
			// element name can deserialize to different generic types.
			using (var r = new TypedXmlReader(new StringReader(xml)))
			{
				def = (_EUIDefinition)ser.Deserialize(r);
			}
			// One id map is shared by the whole tree; a later element with the same id replaces
			// the earlier entry.
			var itemsById = new Dictionary<string, EUIElement>();
			def.initialise(owner, itemsById);
			return def;
		}

		/// <summary>
		/// Binds the UI definition to expose the runtime API for the associated extension
		/// </summary>
		public void Bind()
		{
			_binder = new Binder();
			bind(_binder);
		}

		/// <summary>
		/// Each helper initialises itself before its runtime object, and the runtime arrays keep
		/// the same order as the XML.
		/// </summary>
		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			// version and tile are dereferenced without a null check, so a definition missing
			// either element throws here.
			version.initialise(owner, itemsById);
			tile.initialise(owner, itemsById);

			if (layouts != null)
			{
				var l = new EUILayout[layouts.Length];
				for (int i = 0; i < layouts.Length; i++)
				{
					l[i] = layouts[i].uiObj;

					layouts[i].initialise(owner, itemsById);
					l[i].initialise(owner, itemsById);
				}
				uiObj.Layouts = l;
			}
			
			//Populate each alert
			if (alerts != null)
			{
				var als = new EUIAlert[alerts.Length];
				for (int i = 0; i < alerts.Length; i++)
				{
					als[i] = alerts[i].uiObj;
					alerts[i].initialise(owner, itemsById);
					als[i].initialise(owner, itemsById);
				}
				uiObj.Alerts = als;
			}
			
			// The runtime object is initialised last, after its layouts, alerts, version and tile
			// have been attached.
			uiObj.Version = version.uiObj;
			uiObj.Tile = tile.uiObj;
			uiObj.initialise(owner, itemsById);
		}

		/// <summary>
		/// Bind only walks the helper tree; the runtime objects are reached through each helper's
		/// uiObj.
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

		#region Untraceable exceptions
		/// <summary>
		/// Unknown XML is only written to the console; deserialization carries on and drops it.
		/// </summary>
		private static void _serializerUnknownNode(object sender, XmlNodeEventArgs e)
		{
			Console.WriteLine("Unknown Node:" + e.Name + "\t" + e.Text + "\t" + e.NodeType + "\t" + e.ObjectBeingDeserialized);
		}

		private static void _serializerUnknownAttribute(object sender, XmlAttributeEventArgs e)
		{
			System.Xml.XmlAttribute attr = e.Attr;
			Console.WriteLine("Unknown attribute " +
			attr.Name + "='" + attr.Value + "'");
		}


		/// <summary>
		/// Holds the lookup tables that bind() fills; a new one is made on each Bind() call, so
		/// earlier bindings are discarded.
		/// </summary>
		protected class Binder : _IEUIBinder
		{
			public Dictionary<Type, Crestron.RAD.DeviceTypes.ExtensionDevice.ClassDefinition> Classes { get; protected set; }
			public Dictionary<string, List<IEUIAction>> Commands { get; protected set; }
			public Dictionary<string, Crestron.RAD.DeviceTypes.ExtensionDevice.PropertyValue> Properties { get; protected set; }
			public Dictionary<string, List<object>> Attributes { get; protected set; }

			public Binder()
			{
				Classes = new Dictionary<Type, Crestron.RAD.DeviceTypes.ExtensionDevice.ClassDefinition>();
				Commands = new Dictionary<string, List<IEUIAction>>();
				Properties = new Dictionary<string, Crestron.RAD.DeviceTypes.ExtensionDevice.PropertyValue>();
				Attributes = new Dictionary<string, List<object>>();
			}
		}
		#endregion
	}

	#region Support stuff for typed values

	/// <summary>
	/// Implements XmlReader with value-type negotiation
	/// </summary>
	/// <remarks>
	/// Normally, this is all wrapped around an XmlSerializer; you cannot directly access the 'ValueType' attribute from the XmlReader.
	/// This class sets the object type based on an XML comment preceding the XML node to be deserialised.
	/// </remarks>
	class TypedXmlReader : System.Xml.XmlTextReader
	{
		
		/// <summary>
		/// Construct a reader from a TextReader.
		/// </summary>
		public TypedXmlReader(System.IO.TextReader input) : base(input, new TypedNameTable()) {
			// The cast cannot fail because the base constructor was given a TypedNameTable.
			_nt = NameTable as TypedNameTable;
			// No resolver, so external entities and DTDs are not fetched while parsing.
			XmlResolver = null;
		}


		/// <summary>
		/// Parses the next Read, and applies type suffixes based on comments.
		/// </summary>
		public override bool Read()
		{
			bool r = base.Read();
			if(r && NodeType == System.Xml.XmlNodeType.Comment)
			{
				// Only lowercase letters and digits are captured, e.g. "@valuetype int" gives the
				// suffix "_int".
				var m = TAG_PATTERN.Match(Value);
				if(m.Success)
				{
					//Suffix the next name table Add() to get a type-decorated node name
					_nt.SuffixNext = "_" + m.Groups[1].Value;
				}
			}
			return r;
		}
	
		private TypedNameTable _nt;
		private static readonly System.Text.RegularExpressions.Regex TAG_PATTERN = new System.Text.RegularExpressions.Regex( @"@valuetype\s+([a-z0-9]+)", System.Text.RegularExpressions.RegexOptions.Compiled );
	}

	/// <summary>
	/// NameTable with a 'suffix' that will be applied to the next added value.
	/// </summary>
	class TypedNameTable : System.Xml.NameTable
	{
		/// <summary>
		/// Consumed by the very next Add call, so the comment must come directly before the element
		/// it types.
		/// </summary>
		internal string SuffixNext { get; set; }

		public override string Add(string key)
		{
			// The suffix is cleared once used, so only one name is decorated per comment.
			if(SuffixNext != null)
			{
				key += SuffixNext;
				SuffixNext = null;
			}
			return base.Add(key);
		}
		
		/// <summary>
		/// The reader adds names through this overload; routing it to Add(string) makes the suffix
		/// apply to it too.
		/// </summary>
		public override string Add(char[] key, int start, int len)
		{
			return Add(new string(key, start, len));
		}
	}
	#endregion //support stuff for typed values
}
