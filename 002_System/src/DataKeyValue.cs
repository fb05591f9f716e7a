/*
 * Wraps a Dictionary with a read-only indexer that throws MissingFieldException for an absent key
 * and returns default(V) when the stored value is null or DBNull.
 */
using System;
using System.Collections.Generic;

namespace System
{
    public class DataKeyValue<T, V> : Dictionary<T, V>
    {
        public V this[T key]
        {
            get
            {

                if (!ContainsKey(key))
                    throw new MissingFieldException("键名：" + key + " 不存在或已移除！");
                var keyvalue = base[key];
                // For V of object, a stored DBNull comes back as null.
                if (keyvalue == null || keyvalue.GetType() == typeof(DBNull))
                {
                    return default(V);
                }
                else 
                {
                    return base[key];                
                }
            }
        }
        public DataKeyValue(IEqualityComparer<T> Comparer) : base(Comparer) { }
    }
}
