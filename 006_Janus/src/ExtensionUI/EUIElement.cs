/*
 * EUIElement is a base class that binds UI markup attributes to extension device properties and
 * builds device class definitions and object values from public fields found by reflection. An
 * attribute value written as "{name}" becomes a PropertyValue, created once per binder through
 * _owner and shared through binder.Properties, while any other text is treated as a literal. Each
 * bound attribute is listed under its property key in binder.Attributes, and each "command:"
 * action is listed under its command name in binder.Commands. initialise must run first, because
 * every method that creates properties, lists, objects or class definitions calls _owner.
 */
using Crestron.RAD.Common.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Newtonsoft.Json;
using Janus.Debug;
using Janus.ExtensionUI;


namespace Janus.ExtensionUI {
	public class EUIElement {
		
		protected readonly Debug.Debug DBG;
		
		/// <summary>
		/// Matches an optional sign, an optional fraction and an unsigned exponent. Text that
		/// starts with 0 matches only when the zeros are followed by a dot, so "0.5" and "-05"
		/// match but "05" and "1e-3" do not; a bare "0" fails and so yields default(T), which is 0
		/// anyway.
		/// </summary>
		protected static readonly System.Text.RegularExpressions.Regex NUMBER_PATTERN
		= new System.Text.RegularExpressions.Regex(@"^(((?!0)|[-+]|(?=0+\.))(\d*\.)?\d+([Ee]\d+)?)$",
			RegexOptions.Compiled);

		/// <summary>
		/// Captures the text between a leading "{" and the first "}", so "{volume}x" gives
		/// "volume"; "{}" does not match.
		/// </summary>
		protected static readonly System.Text.RegularExpressions.Regex PROPERTY_PATTERN 
		= new System.Text.RegularExpressions.Regex(@"^\{([^\}]+)\}", 
			RegexOptions.Compiled);

		/// <summary>
		/// Only these field and property types can become device properties; createPropertyValue
		/// and createClassDefinition both look them up here.
		/// </summary>
		protected static readonly Dictionary<Type, DevicePropertyType> TYPE_MAP
		= new  Dictionary<Type, DevicePropertyType>();
		
		/// <summary>
		/// Holds numeric types only, and each parser returns its result boxed so that
		/// bindAttribute&lt;T&gt; can unbox it with a (T) cast.
		/// </summary>
		protected static readonly Dictionary<Type, NumberParser> PARSER_MAP
		= new Dictionary<Type, NumberParser>();
		
		/// <summary>
		/// Keys are exact field types, since each cast unboxes; fields of other types fall through
		/// to the EUIObject and list handling in createObject.
		/// </summary>
		protected static readonly Dictionary<Type, ValueAssigner> ASSIGNER_MAP
		= new Dictionary<Type, ValueAssigner>();
		
		static EUIElement() {
			TYPE_MAP[typeof(Boolean)] = DevicePropertyType.Boolean;
			TYPE_MAP[typeof(Int16)] = DevicePropertyType.Int16;
			TYPE_MAP[typeof(Int32)] = DevicePropertyType.Int32;
			TYPE_MAP[typeof(Int64)] = DevicePropertyType.Int64;
			TYPE_MAP[typeof(UInt16)] = DevicePropertyType.UInt16;
			TYPE_MAP[typeof(UInt32)] = DevicePropertyType.UInt32;
			TYPE_MAP[typeof(UInt64)] = DevicePropertyType.UInt64;
			TYPE_MAP[typeof(float)] = DevicePropertyType.Float;
			TYPE_MAP[typeof(double)] = DevicePropertyType.Double;
			TYPE_MAP[typeof(string)] = DevicePropertyType.String;
			TYPE_MAP[typeof(ObjectList)] =  DevicePropertyType.ObjectList;
			
			// TryParse leaves n at 0 on text it cannot read or on overflow, so "70000" for Int16
			// gives 0.
			PARSER_MAP[typeof(Int16)] = s => { Int16 n; Int16.TryParse(s, out n); return n; };
			PARSER_MAP[typeof(Int32)] = s => { Int32 n; Int32.TryParse(s, out n); return n; };
			PARSER_MAP[typeof(Int64)] = s => { Int64 n; Int64.TryParse(s, out n); return n; };
			PARSER_MAP[typeof(UInt16)] = s => { UInt16 n; UInt16.TryParse(s, out n); return n; };
			PARSER_MAP[typeof(UInt32)] = s => { UInt32 n; UInt32.TryParse(s, out n); return n; };
			PARSER_MAP[typeof(UInt64)] = s => { UInt64 n; UInt64.TryParse(s, out n); return n; };
			// Parse throws where TryParse would give 0; bindAttribute<T> calls it only after the
			// text has matched NUMBER_PATTERN.
			PARSER_MAP[typeof(float)] = s => { return float.Parse(s); };
			PARSER_MAP[typeof(double)] = s => { return double.Parse(s); };
			
			ASSIGNER_MAP[typeof(bool)] = (ov, member, value) => { ov.GetValue<bool>(member).Value = (bool)value; };
			ASSIGNER_MAP[typeof(Int16)] = (ov, member, value) => { ov.GetValue<Int16>(member).Value = (Int16)value; };
			ASSIGNER_MAP[typeof(Int32)] = (ov, member, value) => { ov.GetValue<Int32>(member).Value = (Int32)value; };
			ASSIGNER_MAP[typeof(Int64)] = (ov, member, value) => { ov.GetValue<Int64>(member).Value = (Int64)value; };
			ASSIGNER_MAP[typeof(UInt16)] = (ov, member, value) => { ov.GetValue<UInt16>(member).Value = (UInt16)value; };
			ASSIGNER_MAP[typeof(UInt32)] = (ov, member, value) => { ov.GetValue<UInt32>(member).Value = (UInt32)value; };
			ASSIGNER_MAP[typeof(UInt64)] = (ov, member, value) => { ov.GetValue<UInt64>(member).Value = (UInt64)value; };
			ASSIGNER_MAP[typeof(float)] = (ov, member, value) => { ov.GetValue<float>(member).Value = (float)value; };
			ASSIGNER_MAP[typeof(double)] = (ov, member, value) => { ov.GetValue<double>(member).Value = (double)value; };
			ASSIGNER_MAP[typeof(string)] = (ov, member, value) => { ov.GetValue<string>(member).Value = (string)value; };
		}

		private static void intAssign(ObjectValue objValue, string member, object value) {
			objValue.GetValue<int>(member).Value = (int)value;
		}

		/// <summary>
		/// Assigned in initialise and used to create every property, list, object and class
		/// definition.
		/// </summary>
		protected IEUIExtension _owner;
		protected EUIElement() {
			DBG = new Debug.Debug(this, true);
		}
		
		/// <summary>
		/// Stores only the owner and ignores itemsById.
		/// </summary>
		internal virtual void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById) {
			this._owner = owner;
		}
		
		/// <summary>
		/// setProperty receives null when the value is not a "{name}" binding. The result is true
		/// only for the exact text "#true", so a bound value such as "{power}" returns false.
		/// </summary>
		internal bool bindAttribute(EUIAttributeBool attr, _IEUIBinder binder, 
			string attrName, string attrValue) {
			PropertyValue<bool> prop = createProperty<bool>(binder, attrName, attrValue, attr.getPropDefParams());
			
			attr.setProperty(prop);
			_recordAttribute(attr, binder, prop);
			
			return attrValue == "#true";
		}


		internal T bindAttribute<T>(EUIAttribute<T> attr, _IEUIBinder binder, 
			string attrName, string attrValue)  where T : struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable {
			PropertyValue<T> prop = createProperty<T>(binder, attrName, attrValue, attr.getPropDefParams());
			
			attr.setProperty(prop);
			_recordAttribute(attr, binder, prop);
			
			// A literal is only parsed when no property was bound. Text that does not fit
			// NUMBER_PATTERN, or that T cannot hold (such as "1.5" for Int32 or "70000" for
			// Int16), gives default(T), for example 0.
			return (prop == null && attrValue != null && NUMBER_PATTERN.IsMatch(attrValue)) 
				? (T)(PARSER_MAP[typeof(T)](attrValue)) 
				: default(T);
		}

		
		/// <summary>
		/// Returns the raw text, including a "{name}" binding as written; null becomes "".
		/// </summary>
		internal string bindAttribute( EUIAttributeString attr, _IEUIBinder binder, 
			string attrName, string attrValue) {
			PropertyValue<String> prop = createProperty<string>(binder, attrName, attrValue, attr.getPropDefParams());
			
			attr.setProperty(prop);
			_recordAttribute(attr, binder, prop);
			
			return (attrValue != null) ? attrValue : "";
		}

		
		/// <summary>
		/// propDefParams must hold the EUIObject element type of the list. Its class definition is
		/// built and stored in binder.Classes on every call, and the method always returns null,
		/// because list content is reached through the bound ObjectList.
		/// </summary>
		internal ObjectList bindAttribute(EUIAttributeList attr, _IEUIBinder binder, 
			string attrName, string attrValue) {
			ClassDefinition cd = createClassDefinition(attr.getPropDefParams() as Type, binder);
			PropertyValue pv = createPropertyValue<ObjectList>(binder, attrName, attrValue, cd);
			ObjectList ol = pv as ObjectList;
			
			// Reached when the key was first bound as a non-list property; ol is then null and
			// nothing is recorded.
			if (pv != null && ol == null) {
				DBG.e("Attribute " + attrName + ", property " + attrValue + " already defined as different type");
			}
			attr.setProperty(ol);
			_recordAttribute(attr, binder, ol);
			
			return null;
		}
		

		/// <summary>
		/// Lets one shared property drive several attributes. A null prop, which is the literal
		/// case, records nothing.
		/// </summary>
		private void _recordAttribute(object attr, _IEUIBinder binder, PropertyValue prop) {
			if (prop != null) {
				DBG.v("Recording attribute " + prop.DefinitionKey + ": " + attr.GetType() + "#" + attr.GetHashCode().ToString("X8"));
				if (!binder.Attributes.ContainsKey(prop.DefinitionKey)) {
					binder.Attributes[prop.DefinitionKey] = new List<object>();
				}
				binder.Attributes[prop.DefinitionKey].Add(attr);
			}
		}
		
		/// <summary>
		/// Null commands are skipped. The 8-character "command:" prefix is removed, so
		/// "command:play" is filed under "play", and several actions can share one name.
		/// </summary>
		internal void bindAction(IEUIAction action, _IEUIBinder binder, string command) {
			if (command == null) {
				return;
			}
			if (!command.StartsWith("command:")) {
				DBG.e("Invalid command: " + command);
				return;
			}
			command = command.Substring(8);
			if (!binder.Commands.ContainsKey(command)) {
				binder.Commands[command] = new List<IEUIAction>();
			}
			binder.Commands[command].Add(action);
		}
		
		
		/// <summary>
		/// Copies obj's public fields into a new ObjectValue, recursing into EUIObject fields and
		/// List&lt;EUIObject&gt; fields. It returns null if obj's type or any nested EUIObject type
		/// is missing from knownClasses, or if any nested copy fails. Fields that are neither in
		/// ASSIGNER_MAP nor EUIObject types are skipped without a log.
		/// </summary>
		internal ObjectValue createObject(EUIObject obj, Dictionary<Type, ClassDefinition> knownClasses) {
			Type t = obj.GetType();
			ObjectValue objVal = null;
			
			if (!knownClasses.ContainsKey(t)) {
				DBG.e(t.FullName + " has not been registered as a Crestron UI class");
			} else {
				objVal = _owner.CreateObject(knownClasses[t]);
				foreach (FieldInfo fi in t.GetFields()) {
					// Also stops the loop when _owner.CreateObject itself returned null.
					if (objVal == null) break;
					if (fi.IsPublic && !fi.IsLiteral && !fi.IsSpecialName) {
						if (ASSIGNER_MAP.ContainsKey(fi.FieldType)) {
							ASSIGNER_MAP[fi.FieldType](objVal, fi.Name, fi.GetValue(obj));
						} else {
							bool isList;
							Type cType;
							// Only List<> is recognised as a list; any other collection type is
							// treated as a single value.
							if (fi.FieldType.IsGenericType && fi.FieldType.GetGenericTypeDefinition() == typeof(List<>)) {
								isList = true;
								cType = fi.FieldType.GetGenericArguments()[0];
							} else {
								isList = false;
								cType = fi.FieldType;
							}
							if (typeof(EUIObject).IsAssignableFrom(cType)) {
								if (!knownClasses.ContainsKey(cType)) {
									DBG.e(cType.FullName + " has not been registered as a Crestron UI class");
									objVal = null;
									break;
								}
								if (isList) {
									ObjectList ol = _owner.CreateList(new PropertyDefinition(fi.Name, fi.Name, DevicePropertyType.ObjectList, knownClasses[cType]));
									foreach (object o in (IEnumerable)fi.GetValue(obj)) {
										ObjectValue ov = createObject((EUIObject)o, knownClasses);
										if (ov == null) {
											objVal = null;
											break;
										}
										ol.AddObject(ov);
									}
									// The inner break leaves only the item loop, so this one
									// carries the failure out of the field loop.
									if (objVal == null) break;
									objVal.SetListValue(fi.Name, ol);
								} else {
									ObjectValue ov = createObject((EUIObject)fi.GetValue(obj), knownClasses);
									if (ov == null) {
										objVal = null;
										break;
									}
									objVal.SetObjectValue(fi.Name, ov);
								}
							}
						}
					}
				}
			}
			return objVal;
		}

		
		/// <summary>
		/// Returns null both when the value is not a binding and when the key already holds a
		/// property of another type; the latter is logged.
		/// </summary>
		internal PropertyValue<T> createProperty<T>(_IEUIBinder binder, string attrName, string attrValue, object propDefParams) {
			PropertyValue pv = createPropertyValue<T>(binder, attrName, attrValue, propDefParams);
			PropertyValue<T> pvt = pv as PropertyValue<T>;
			
			if (pv != null && pvt ==null) {
				DBG.e("Attribute " + attrName + ", property " + attrValue + " already defined as different type");
			} 
			return pvt; 
		}
		
		
		/// <summary>
		/// Only the first binding of a key creates the property, using propDefParams for the range,
		/// the available values or the class definition. Later bindings of the same key, such as a
		/// second "{vol}", get that same instance, and their propDefParams are ignored.
		/// </summary>
		internal PropertyValue createPropertyValue<T>(_IEUIBinder binder, string attrName, string attrValue, object propDefParams) {
			PropertyValue property = null;
			
			// Values starting "{." are left as literals.
			if (attrValue != null && attrValue.StartsWith("{") && !attrValue.StartsWith("{.")) {
				Match match = PROPERTY_PATTERN.Match(attrValue);
				
				if (!match.Success) {
					DBG.e("Attribute " + attrName + ", badly formed property name: " + attrValue);
				} else {
					string key = match.Groups[1].Value;
					
					if (binder.Properties.ContainsKey(key)) {
						property = binder.Properties[key];
					} else if (!TYPE_MAP.ContainsKey(typeof(T))) {
						DBG.e("Attribute " + attrName + ", cannot create property " + key + " for type " + typeof(T));
					} else {
						PropertyDefinition pd;
						
						// The branches are tested in order, so a MinMaxStep always yields a ranged
						// definition.
						if (propDefParams is MinMaxStep) {
							MinMaxStep mms = propDefParams as MinMaxStep;
							pd = new PropertyDefinition(key, key, TYPE_MAP[typeof(T)], mms.Min, mms.Max, mms.Step);
						} else if (propDefParams is IEnumerable<IPropertyAvailableValue>) {
							pd = new PropertyDefinition(key, key, TYPE_MAP[typeof(T)], (IEnumerable<IPropertyAvailableValue>)propDefParams);
						} else if (propDefParams is IClassDefinition) {
							pd = new PropertyDefinition(key, key, TYPE_MAP[typeof(T)], (IClassDefinition)propDefParams);
						} else {
							pd = new PropertyDefinition(key, key, TYPE_MAP[typeof(T)]);
						}
						
						// Lists must come from CreateList, since CreateProperty<T> is used only
						// for the other mapped types.
						if (typeof(T) == typeof(ObjectList)) {
							property = _owner.CreateList(pd);
						} else {
							property = _owner.CreateProperty<T>(pd);
						}
						binder.Properties[key] = property;
					}
				} 
			}
			return property;
		}
		
		
		/// <summary>
		/// Recurses through nested EUIObject types, reusing any already stored in binder.Classes,
		/// but always rebuilds t itself. A field whose type is neither mapped nor an EUIObject
		/// (directly or as a List&lt;&gt; element) is logged and left out of the definition.
		/// </summary>
		internal ClassDefinition createClassDefinition(Type t, _IEUIBinder binder) {
			ClassDefinition cd = _owner.CreateClassDefinition(t.FullName);
			
			foreach (FieldInfo fi in t.GetFields()) {
				if (fi.IsPublic && !fi.IsLiteral && !fi.IsSpecialName) {
					if (TYPE_MAP.ContainsKey(fi.FieldType)) {
						cd.AddProperty(new PropertyDefinition(fi.Name, fi.Name, TYPE_MAP[fi.FieldType]));
					} else {
						ClassDefinition subClass = null;
						DevicePropertyType type;
						Type typeParam;
						
						if (fi.FieldType.IsGenericType && fi.FieldType.GetGenericTypeDefinition() == typeof(List<>)) {
							type = DevicePropertyType.ObjectList;
							typeParam = fi.FieldType.GetGenericArguments()[0];
						} else {
							type = DevicePropertyType.Object;
							typeParam = fi.FieldType;
						}
						
						if (!typeof(EUIObject).IsAssignableFrom(typeParam)) {
							DBG.e(t.FullName + "." + fi.Name + ": objects can only be of EUIObject types");
						} else if (binder.Classes.ContainsKey(typeParam)) {
							subClass = binder.Classes[typeParam];
						} else {
							subClass = createClassDefinition(typeParam, binder);
						}
						if (subClass != null) {
							cd.AddProperty(new PropertyDefinition(fi.Name, fi.Name, type, subClass));
						}
					}
				}
			}
			// Stored only after all fields are processed, overwriting any earlier definition for
			// t.
			binder.Classes[t] = cd;
			
			return cd;
		}
		
		
		/// <summary>
		/// Passed as propDefParams so that the created PropertyDefinition carries a numeric range
		/// and step.
		/// </summary>
		internal class MinMaxStep {
			public double Min;
			public double Max;
			public double Step;
			
			public MinMaxStep(double min, double max, double step) {
				Min = min;
				Max = max;
				Step = step;
			}
		}
		
		
		protected delegate object NumberParser(string s);
		protected delegate void ValueAssigner(ObjectValue ov, string member, object value);
	}
	
}
