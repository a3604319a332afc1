/*
 * Keeps this dictionary in step with ids reported by overridable hooks. Refresh builds a temporary
 * map holding a new object for each reported id, adds unseen keys, passes existing ones to
 * initBgapi2Object, and removes unreported entries that addedByUser does not claim. Here
 * UpdateBgapiObjects returns false, so Refresh does nothing unless it is overridden.
 */
using System;
using System.Collections.Generic;

namespace BGAPI2
{
    public class Bgapi2ObjectList<TKey, TValue> : Dictionary<TKey, TValue>
    {
        internal virtual bool UpdateBgapiObjects(global::System.UInt64 iTimeout)
        {
            return false;
        }

        internal virtual global::System.UInt32 NumberOfBgapiObjects()
        {
            return 0;
        }

        internal virtual TKey GetId(global::System.UInt32 index)
        {
            return default(TKey);
        }

        internal virtual TValue createBgapi2Object(TKey id)
        {
            return default(TValue);
        }

        internal virtual void initBgapi2Object(TValue dst, TValue src)
        { }

        internal virtual bool addedByUser(TValue obj)
        {
            return false;
        }

        internal virtual void Refresh(global::System.UInt64 iTimeout)
        {
            Bgapi2ObjectList<TKey, TValue> tmp = new Bgapi2ObjectList<TKey, TValue>();

            // When this returns false, the dictionary is left untouched.
            if (UpdateBgapiObjects(iTimeout))
            {
                // first pass: create objects for all current ids
                global::System.UInt32 i = NumberOfBgapiObjects();
                bool cont = false;
                for (global::System.UInt32 i_obj = 0; i_obj < i; i_obj++)
                {
                    TKey id = GetId(i_obj);
                    // A duplicate id from GetId overwrites the earlier object in tmp.
                    tmp[id] = createBgapi2Object(id);
                }

                // second pass: insert new objects to official list
                foreach (KeyValuePair<TKey, TValue> x in tmp)
                {
                    if (!ContainsKey(x.Key))
                    {
                        this[x.Key] = tmp[x.Key];
                    }
                    else
                    {
                        // Existing keys keep their stored instance, which is handed to
                        // initBgapi2Object along with the newly created one.
                        initBgapi2Object(this[x.Key], tmp[x.Key]);
                    }
                }

                // third pass: remove surplus objects
                do
                {
                    cont = false;
                    foreach (KeyValuePair<TKey, TValue> x in this)
                    {
                        if (!tmp.ContainsKey(x.Key) && !addedByUser(x.Value))
                        {
                            // Removing during enumeration invalidates the enumerator, so the scan
                            // breaks after one removal and restarts until a full pass removes
                            // nothing.
                            this.Remove(x.Key);
                            cont = true;
                            break;
                        }
                    }
                } while (cont);
            }
        }
    }
}
