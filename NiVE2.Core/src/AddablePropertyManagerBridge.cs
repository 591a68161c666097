/*
 * Forwards every IAddablePropertyManager call to a manager that is looked up anew through
 * Manager.FindManager with the bridge's ManagerCode and ManagerName, so no reference to the target
 * is kept between calls. When the lookup yields null, void members do nothing and the rest return
 * neutral values: an empty array, -1, null or 0. GetPropertyManager hands out further bridges
 * chained to this one, and FindManager starts a bridged search from this bridge. Nested property
 * sets are therefore reached through a chain of bridges rather than through the managers
 * themselves.
 */
using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

namespace NiVE2.Core {
    class AddablePropertyManagerBridge : PropertyManagerBridgeBase, IAddablePropertyManager {

        public AddablePropertyManagerBridge(IAddablePropertyManager manager, int propertyCode, string propertyName)
            : base(manager, propertyCode, propertyName) {
        }

        public event EventHandler PropertySetLayoutChanged {
            add {
                // The lookup is repeated for add and for remove, so a handler is detached from
                // whichever manager is found at removal time. If none is found, the subscription
                // is dropped silently. A found manager that is not addable makes the cast throw
                // InvalidCastException.
                IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager(ManagerCode, ManagerName);
                if (manager != null) {
                    manager.PropertySetLayoutChanged += value;
                }
            }
            remove {
                IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager(ManagerCode, ManagerName);
                if (manager != null) {
                    manager.PropertySetLayoutChanged -= value;
                }
            }
        }

        public void AddSuppressFireEvent(object obj) {
            IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager( ManagerCode, ManagerName );
            if( manager != null ) {
                manager.AddSuppressFireEvent( obj );
            }
        }

        public void RemoveSuppressFireEvent(object obj) {
            IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager( ManagerCode, ManagerName );
            if( manager != null ) {
                manager.RemoveSuppressFireEvent( obj );
            }
        }

        public PropertySetBase[] GetPropertySet() {
            IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager(ManagerCode, ManagerName);
            // With no target manager the caller gets an empty array rather than null, so it can
            // iterate without a check.
            return manager != null ? manager.GetPropertySet() : new PropertySetBase[0];
        }

        public void AddProperty(PropertySetBase property, bool initialize) {
            IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager( ManagerCode, ManagerName );
            if( manager != null ) {
                manager.AddProperty( property, initialize );
            }
        }

        public void RemoveProperty(PropertySetBase property) {
            IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager( ManagerCode, ManagerName );
            if( manager != null ) {
                manager.RemoveProperty( property );
            }
        }

        public void RemoveProperty(int propertyCode) {
            IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager( ManagerCode, ManagerName );
            if( manager != null ) {
                manager.RemoveProperty( propertyCode );
            }
        }

        public void TurnChange(int propertyCode, int newTurn) {
            IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager( ManagerCode, ManagerName );
            if( manager != null ) {
                manager.TurnChange( propertyCode, newTurn );
            }
        }

        public void TurnChange(ReadOnlyDictionary<int, int> turnDictionary) {
            IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager( ManagerCode, ManagerName );
            if( manager != null ) {
                manager.TurnChange( turnDictionary );
            }
        }

        public int GetTurn(int propertyCode) {
            IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager( ManagerCode, ManagerName );
            // -1 is returned when no manager is found.
            return manager != null ? manager.GetTurn( propertyCode ) : -1;
        }

        public IPropertyManager[] GetPropertyManager( PropertySetBase property ) {
            IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager( ManagerCode, ManagerName );
            // Each child manager is replaced by a new bridge whose parent is this bridge, keyed by
            // the set's PropertyCode and the child's PropertyName. Addable children get an
            // AddablePropertyManagerBridge so their set operations stay reachable; all others get
            // a plain PropertyManagerBridge. The returned array holds only bridges, never the
            // target's own child managers.
            return manager != null ? Array.ConvertAll<IPropertyManager, IPropertyManager>( manager.GetPropertyManager( property ), delegate( IPropertyManager x ) {
                if( x is IAddablePropertyManager ) {
                    return new AddablePropertyManagerBridge( this, property.PropertyCode, x.PropertyName );
                }
                return new PropertyManagerBridge( this, property.PropertyCode, x.PropertyName );
            } ) : new IPropertyManager[0];
        }

        public object SavePropertySet(int propertyCode) {
            IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager(ManagerCode, ManagerName);
            // Without a target, saving yields null and loading, below, reports 0.
            return manager != null ? manager.SavePropertySet(propertyCode) : null;
        }

        public int LoadPropertySet(object data) {
            IAddablePropertyManager manager = (IAddablePropertyManager)Manager.FindManager(ManagerCode, ManagerName);
            return manager != null ? manager.LoadPropertySet(data) : 0;
        }

        public IPropertyManager FindManager(int propertyCode, string propertyName) {
            // The search is seeded with this bridge on the stack and carried on by
            // FindBridgedManager in the base class, which receives the requested code and name
            // unchanged.
            Stack<PropertyManagerBridgeBase> indexStack = new Stack<PropertyManagerBridgeBase>();
            indexStack.Push( this );
            return this.FindBridgedManager( propertyCode, propertyName, indexStack );
        }
    }
}
