/*
 * Wraps a generic Dictionary in a serializable, enumerable class whose Add either overwrites an
 * existing key or throws, depending on UpdateOnAllIfExists. Every member reads or writes the
 * single private dictionary D. Serialization stores D under the name "D", and the protected
 * constructor reads it back under that same name. Lookups by value scan all entries with
 * object.Equals. GetDictionary(false) hands out D itself, so changes made through the returned
 * dictionary show up in this instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace valtaLio
{
    [System.Serializable]
    public class QuasalorDictionary<T1, T2> : IEnumerable<KeyValuePair<T1, T2>>, System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// When true (the default), Add on an existing key replaces its value and returns false.
        /// When false, the same call throws.
        /// </summary>
        public bool UpdateOnAllIfExists = true;
        private Dictionary<T1, T2> D = new Dictionary<T1, T2>();

        #region constructors

        public QuasalorDictionary()
        {
        }
        public QuasalorDictionary(IDictionary<T1, T2> _values)
        {
            // Copies the given entries, so later changes to _values do not reach D.
            D = new Dictionary<T1, T2>(_values);
        }

        #endregion

        #region serialisation

        protected QuasalorDictionary(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new System.ArgumentNullException("info");
            // The name "D" must match the one written in GetObjectData, or deserialization cannot
            // find the entry.
            D = (Dictionary<T1, T2>)info.GetValue("D", typeof(Dictionary<T1, T2>));
        
        }

        [System.Security.Permissions.SecurityPermission(
                    System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        protected virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("D", D);

        }

        [System.Security.Permissions.SecurityPermission(
                System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new System.ArgumentNullException("info");

            GetObjectData(info, context);
        }

        #endregion
        public bool Add(T1 _key, T2 _value)
        {
            // For example, Add(k, 1) returns true; a second Add(k, 2) returns false and stores 2,
            // or throws if UpdateOnAllIfExists is false.
            bool _added = !D.ContainsKey(_key);
            if (_added)
            {
                D.Add(_key, _value);
                return _added;
            }
            if (!UpdateOnAllIfExists) throw new System.Exception("Key\"" + _key + "\" already exists!");
            D[_key] = _value;
            return _added;
        }



        public bool RemoveByKey(T1 _key, bool _disposeValue = false)
        {
            bool _removed = D.ContainsKey(_key);
            if (_removed) {
                // Overwrites the stored value with default(T2) before the entry is removed.
                if (_disposeValue) D[_key] = default(T2);
                 D.Remove(_key); }
                return _removed;
        }

        public int RemoveByValue(T2 _value)
        {

            int _removed = 0;
            // Each ElementAt call enumerates the keys from the start, so this loop is quadratic in
            // Count.
            for (int i = 0; i < D.Count; i++)
                if (object.Equals(D[D.Keys.ElementAt(i)], _value))
                {
                    D.Remove(D.Keys.ElementAt(i));
                    _removed++;
                    // Steps back so the position left by the removed key is tested again instead
                    // of skipped.
                    i--;
                }
            return _removed;
        }

        public T2 GetValue(T1 _key, T2 _ifNotFound = default(T2))
        {
            if (D.ContainsKey(_key)) return D[_key];
            return _ifNotFound;
        }

        public T1 GetKey(T2 _value, T1 _ifNotFound = default(T1))
        {
            // Returns the first matching key in enumeration order, or _ifNotFound if none matches.
            // object.Equals lets a null value match null and pass any other value.
            foreach (T1 k in D.Keys) if (Equals(D[k], _value)) return k;
            return _ifNotFound;
        }
      

        public void Clear()
        {
            D.Clear();
        }

       
        public T1[] Keys { get { return D.Keys.ToArray<T1>(); } }

        public bool HasKey(T1 _key) { return D.Keys.Contains(_key); }
       
        public T2[] Values  { get { return D.Values.ToArray<T2>(); } }

        public int Count
        {
            get { return D.Keys.Count(); }
        }
        public void FillFromDictionary(Dictionary<T1, T2> _dictionary)
        {
            Clear();
            // After Clear the source keys are unique, so Add never meets an existing key here,
            // whatever the flag says.
            foreach (T1 key in _dictionary.Keys) Add(key, _dictionary[key]);
        }

        public Dictionary<T1, T2> GetDictionary(bool _clone)
        {
            if (_clone)
            {
                Dictionary<T1, T2> _dictionary = new Dictionary<T1, T2>();
                // Builds a new dictionary through this class's enumerator; reference-type values
                // are shared with D, not copied.
                foreach (KeyValuePair<T1, T2> _kv in this) _dictionary.Add(_kv.Key, _kv.Value);
                return _dictionary;

            }
            else return D;
        }
        
        public IEnumerator<KeyValuePair<T1, T2>> GetEnumerator()
        {
            // Enumerates D directly, so changing this instance during a foreach makes the
            // Dictionary enumerator throw.
            return D.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
