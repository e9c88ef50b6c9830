/*
 * Stores objects keyed by type, or by a name plus a type, and returns them by exact type or by the
 * first assignable stored type. When nothing matches, Get invokes the registered callbacks once
 * and retries, so callbacks can add missing objects on demand. Clone creates a child with its own
 * copies of both dictionaries, holding the same object references, and links it to its parent.
 * Remove and Replace first climb to the root, then apply the change down the whole clone tree.
 * Dispose disposes children first, then runs the disposers, clears the stores and detaches from
 * the parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace torneTec.EIF
{
    public class Container : IDisposable
    {
        public delegate void ObjectGetCallbackFunction(Type type, Container container);
        public delegate void ObjectGetCallbackNamedFunction(String name, Type type, Container handle);

        /// <summary>
        /// These are null until something is registered. Get invokes them on a miss and then
        /// repeats its lookup, so a callback is expected to Add the missing object to the container
        /// it receives.
        /// </summary>
        ObjectGetCallbackFunction ObjectGetCallback;
        ObjectGetCallbackNamedFunction ObjectGetCallbackNamed;

        /// <summary>
        /// Registration uses +=, so registering the same function twice makes it run twice on every
        /// miss.
        /// </summary>
        public void RegisterObjectGetCallback(ObjectGetCallbackFunction function)
        {
            ObjectGetCallback += function;
        }

        public void RegisterObjectGetCallbacknamed(ObjectGetCallbackNamedFunction function)
        {
            ObjectGetCallbackNamed += function;
        }

        public delegate void ObjectDisposerFunction(Container handle);

        /// <summary>
        /// Dispose runs this after the children are disposed and before the stores are cleared, so
        /// disposers can still Get objects from the container.
        /// </summary>
        ObjectDisposerFunction ObjectDisposer;

        public void RegisterObjectDisposer(ObjectDisposerFunction objectDisposer)
        {
            ObjectDisposer += objectDisposer;
        }

        public readonly string name;
        public readonly string description;
        /// <summary>
        /// Each type maps to at most one object. slaveNamed adds a name level, so the same type can
        /// hold different objects under different names.
        /// </summary>
        readonly Dictionary<Type, object> slave = new Dictionary<Type, object>();
        readonly Dictionary<string, Dictionary<Type, object>> slaveNamed = new Dictionary<string, Dictionary<Type, object>>();

        /// <summary>
        /// Only the copy constructor sets Parent, so containers built with the public constructor
        /// are roots. Children lists the clones made from this container.
        /// </summary>
        protected Container Parent;
        protected List<Container> Children = new List<Container>();

        public Container(string name, string description)
        {
            this.name = name;
            this.description = description;
        }

        /// <summary>
        /// Only Clone uses this. The dictionaries are new, so an Add on the clone does not reach
        /// the parent, but the stored objects are shared. name and description must be non-null, or
        /// the Clone calls throw.
        /// </summary>
        private Container(Container container)
        {
            this.name = (string)container.name.Clone();
            this.description = (string)container.description.Clone();
            this.slave = new Dictionary<Type, object>(container.slave);
            this.slaveNamed = new Dictionary<string, Dictionary<Type, object>>();
            foreach (string key in container.slaveNamed.Keys)
                this.slaveNamed.Add(key, new Dictionary<Type, object>(container.slaveNamed[key]));
            this.Parent = container;
            this.Parent.Children.Add(this);
        }

        public Container Add(object handle)
        {
            // This registers under the runtime type. For example, a List<int> is keyed as
            // List<int>, so Get<IList<int>> finds it only through the assignability scan.
            return Add(handle.GetType(), handle);
        }

        public Container Add(Type type, object handle)
        {
            // An existing entry is overwritten, which keeps one object per type.
            if (slave.ContainsKey(type))
            {
                slave[type] = handle;
                return this;
            }
            slave.Add(type, handle);
            return this;
        }

        public Container Add(string name, object handle)
        {
            return Add(name, handle.GetType(), handle);
        }

        public Container Add(string name, Type type, object handle)
        {
            // The inner dictionary for a name is created on its first use.
            if (!slaveNamed.ContainsKey(name))
                slaveNamed.Add(name, new Dictionary<Type, object>());
            if (slaveNamed[name].ContainsKey(type))
            {
                slaveNamed[name][type] = handle;
                return this;
            }
            slaveNamed[name].Add(type, handle);
            return this;
        }

        // Caution: This method can only be called after using "Clone" first (since an object can be used by two threads).
        // Therefore you have the chance to remove the reference
        public void Remove(object Object)
        {
            // Recursing up to the root makes the removal reach every container in the tree,
            // including sibling clones.
            if (Parent != null)
            {
                Parent.Remove(Object);
                return;
            }
            RemovePerform(Object);
        }
        private void RemovePerform(object Object)
        {
            Remove(Object, slave);
            // This iterates a copy of the keys because names left with no entries are removed from
            // slaveNamed inside the loop.
            foreach (string name in new List<string>(slaveNamed.Keys))
            {
                Remove(Object, slaveNamed[name]);
                if (slaveNamed[name].Count == 0)
                    slaveNamed.Remove(name);
            }
            foreach (Container container in Children)
                container.RemovePerform(Object);
        }

        /// <summary>
        /// The match uses == on object, which is reference equality. Every type mapped to the
        /// instance is removed, for example one instance added under both its class and an
        /// interface.
        /// </summary>
        private void Remove(object Object, Dictionary<Type, object> database)
        {
            if (database.ContainsValue(Object))
            {
                // The keys are materialized before removing, since changing a dictionary while
                // enumerating its keys throws.
                IEnumerable<Type> result = new List<Type>(from type in database.Keys where database[type] == Object select type);

                foreach (Type type in result)
                    database.Remove(type);
            }
        }

        // Caution: This method can only be called after using "Clone" first. Therefore you have the chance to replace the reference
        public void Replace(object ObjectOld, object ObjectNew)
        {
            if (Parent != null)
            {
                Parent.Replace(ObjectOld, ObjectNew);
                return;
            }
            ReplacePerform(ObjectOld, ObjectNew);
        }

        private void ReplacePerform(object ObjectOld, object ObjectNew)
        {
            Replace(ObjectOld, ObjectNew, slave);
            foreach (string name in slaveNamed.Keys)
            {
                Replace(ObjectOld, ObjectNew, slaveNamed[name]);
            }
            foreach(Container container in Children)
                container.ReplacePerform(ObjectOld, ObjectNew);
        }

        private void Replace(object ObjectOld, object ObjectNew, Dictionary<Type, object> database)
        {
            if (database.ContainsValue(ObjectOld))
            {
                // The matching keys are copied first so the values can be assigned without
                // enumerating the live key collection.
                IEnumerable<Type> result = new List<Type>(
                     from type in database.Keys where database[type] == ObjectOld select type);
                foreach (Type type in result)
                    database[type] = ObjectNew;
            }
        }

        /// <summary>
        /// The lookup tries the exact type first, then the first assignable key in dictionary
        /// enumeration order. Only this container's own store is searched; the parent is not
        /// consulted.
        /// </summary>
        public ObjType Get<ObjType>()
        {
            Type key = typeof(ObjType);

            Type match = null;
            if (slave.ContainsKey(key))
            {
                match = key;
            }
            else
            {
                foreach (Type type in slave.Keys)
                {
                    if (key.IsAssignableFrom(type))
                    {
                        match = type;
                        break;
                    }
                }
            }

            if (match == null)
            {
                // The callback runs once, then the same lookup repeats. Example: Get<ILogger>() on
                // an empty store leads the callback to add a FileLogger, the scan finds FileLogger
                // assignable, and that object is returned. If there is still no match, the result
                // is default, which is null for reference types.
                if (ObjectGetCallback != null)
                {
                    ObjectGetCallback(key, this);
                    if (slave.ContainsKey(key))
                    {
                        match = key;
                    }
                    else
                    {
                        foreach (Type type in slave.Keys)
                        {
                            if (key.IsAssignableFrom(type))
                            {
                                match = type;
                                break;
                            }
                        }
                    }
                }
            }
            if (match == null)
            {
                return default(ObjType);
            }
            return (ObjType)slave[match];
        }

        public ObjType Get<ObjType>(string name)
        {
            Type key = typeof(ObjType);

            // If the name is absent, the callback gets one chance to add it. If the name is still
            // missing, default is returned without a second call.
            if (!slaveNamed.ContainsKey(name))
            {
                if (ObjectGetCallbackNamed != null)
                {
                    ObjectGetCallbackNamed(name, key, this);
                }
            }
            if (!slaveNamed.ContainsKey(name))
            {
                return default(ObjType);
            }

            Type match = null;
            if (slaveNamed[name].ContainsKey(key))
            {
                match = key;
            }
            else
            {
                foreach (Type type in slaveNamed[name].Keys)
                {
                    if (key.IsAssignableFrom(type))
                    {
                        match = type;
                        break;
                    }
                }
            }

            if (match == null)
            {
                // When the name exists but no type matches, the callback runs again. So one Get
                // can invoke it up to twice: once for the missing name and once for the missing
                // type.
                if (ObjectGetCallbackNamed != null)
                {
                    ObjectGetCallbackNamed(name, key, this);
                    if (slaveNamed[name].ContainsKey(key))
                    {
                        match = key;
                    }
                    else
                    {
                        foreach (Type type in slaveNamed[name].Keys)
                        {
                            if (key.IsAssignableFrom(type))
                            {
                                match = type;
                                break;
                            }
                        }
                    }
                }
            }
            if (match == null)
            {
                return default(ObjType);
            }
            return (ObjType)slaveNamed[name][match];
        }

        /// <summary>
        /// The returned child is linked into this container's Children, which Remove, Replace and
        /// Dispose depend on.
        /// </summary>
        public Container Clone()
        {
            return new Container(this);
        }

        public void Dispose()
        {
            // This iterates a copy because each child's Dispose removes itself from this Children
            // list.
            foreach (Container container in new List<Container>(Children))
                container.Dispose();
            if (ObjectDisposer != null)
                ObjectDisposer.Invoke(this);
            slave.Clear();
            slaveNamed.Clear();
            // Stored objects are not disposed here; only the registered disposers act on them.
            if(Parent != null && Parent.Children.Contains(this))
                Parent.Children.Remove(this);
        }
    }
}
