/*
 * Wraps an ObjectList and keeps a parallel list of the EUIObject wrappers that were added to it.
 * bind must run before AddObject so that _owner exists for creating objects, and setProperty must
 * have supplied _prop before any add, remove or clear, because those calls use it directly.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using System.Collections;


namespace Janus.ExtensionUI
{
   public class EUIAttributeList
    {
       protected EUIElement _owner;
       /// <summary>
       /// The member type is what getPropDefParams hands out as this list's definition parameter.
       /// </summary>
       protected Type _memberType;
       protected ObjectList _prop;
       protected List<EUIObject> _members = new List<EUIObject>();

       public override string ToString()
       {
           if (_prop != null)
           {
               return _prop.ToString();
           }
           else
           {
               return "<unset list>";
           }
       }

       public void SetMemberType(Type t)
       {
           _memberType = t;
       }

       public void AddObject(EUIObject obj) 
       {
           // Creating the object casts the owner to IEUIClassHolder, so an owner without that
           // interface makes the cast throw.
           if (obj.CrestronValue == null)
           {
               // If we have never been used before, we must create the object
               obj.UnderlyingValue = _owner.createObject(obj, ((IEUIClassHolder)_owner).knownClasses);
           }
           _prop.AddObject(obj.CrestronValue);
           // The object is appended to both lists without a duplicate check, so adding the same
           // object twice stores it twice.
           _members.Add(obj);
       }

       public void AddObjects(IEnumerable<EUIObject> objs)
       {
           foreach (EUIObject o in objs) { AddObject(o); }
       }

       public void RemoveObject(EUIObject obj)
       {
           // An object that was never created has no CrestronValue, so only the wrapper list is
           // changed.
           if (obj.CrestronValue != null)
           {
               _prop.RemoveObject(obj.CrestronValue.Id);
           }
           _members.Remove(obj);
       }

       public void Clear()
       {
           _prop.Clear();
           _members.Clear();
       }

        internal void setProperty(ObjectList prop)
        {
            _prop = prop;
        }

        internal object getPropDefParams()
        {
            return _memberType;
        }

        internal void bind(EUIElement owner, _IEUIBinder binder, String attrName, String attrValue)
        {
            _owner = owner;
            // Unlike the typed attributes, the return value of bindAttribute is not kept here.
            owner.bindAttribute(this, binder, attrName, attrValue);
        }
    }
}
