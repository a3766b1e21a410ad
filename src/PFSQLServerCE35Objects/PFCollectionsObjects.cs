/*
 * Generic list and key/value pair types; PFKeyValueList holds stKeyValuePair structs, so reading
 * an item from the list gives a copy of the pair.
 */
using System;
using System.Collections.Generic;

namespace PFCollectionsObjects
{
    public class PFList<T> : List<T>
    {
    }

    public class PFKeyValueList<K, V> : List<stKeyValuePair<K, V>>
    {
    }

    public struct stKeyValuePair<K, V>
    {
        public K Key;
        public V Value;

        public stKeyValuePair(K key, V value)
        {
            Key = key;
            Value = value;
        }
    }
}
