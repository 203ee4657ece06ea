/*
 * Reads an object's properties through TypeDescriptor into a dictionary keyed by property name,
 * keeping only values of the requested type. The untyped overload keeps every non-null value. A
 * null source throws ArgumentNullException before any property is read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ValdeRel.Utils
{
    public static class DictionaryHelper
    {
        public static IDictionary<string, object> ToDictionary(this object source)
        {
            return ToDictionary<object>(source);
        }

        /// <summary>
        /// For new { A = 1, B = "x", C = (int?)null }, ToDictionary&lt;int&gt;() returns only A →
        /// 1: B is not an int, and a null value never passes the type test.
        /// </summary>
        public static IDictionary<string, T> ToDictionary<T>(this object source)
        {
            if (source == null)
                ThrowExceptionWhenSourceArgumentIsNull();

            var dictionary = new Dictionary<string, T>();
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(source))
                AddPropertyToDictionary<T>(property, source, dictionary);
            return dictionary;
        }

        private static void AddPropertyToDictionary<T>(PropertyDescriptor property, object source, Dictionary<string, T> dictionary)
        {
            object value = property.GetValue(source);
            if (IsOfType<T>(value))
                dictionary.Add(property.Name, (T)value);
        }

        private static bool IsOfType<T>(object value)
        {
            return value is T;
        }

        private static void ThrowExceptionWhenSourceArgumentIsNull()
        {
            throw new ArgumentNullException("source", "Unable to convert object to a dictionary. The source object is null.");
        }
    }
}
