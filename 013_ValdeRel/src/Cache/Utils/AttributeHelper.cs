/*
 * Turns model objects into column-to-value dictionaries and reads type-level attributes by
 * reflection. GetTableFields walks the object's properties and keeps only those marked with
 * TableField, keyed by the attribute's Name rather than the property name. The generic helpers
 * return the first or all attributes of a given type declared directly on a class.
 */
using ValdeRel.Cache.Attibute;
using ValdeRel.Cache.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace ValdeRel.Cache.Utils
{
    public static class AttributeHelper
    {
        public static IDictionary<string, object> GetTableFields(this object source)
        {
            return source.GetTableFields<object>();
        }

        /// <summary>
        /// For an Image with Id "a", Url "u", Base64 null and dates set, the result is {Id, Url,
        /// CreatedAt, UpdatedAt}. Base64 is dropped because null fails the type test, and Test is
        /// dropped because it has no TableField. A null source throws ArgumentNullException.
        /// </summary>
        public static IDictionary<string, T> GetTableFields<T>(this object source)
        {
            if (source == null)
            {
                ThrowExceptionWhenSourceArgumentIsNull();
            }

            var dictionary = new Dictionary<string, T>();
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(source))
            {
                AddPropertyToDictionary(property, source, dictionary);
            }
            return dictionary;
        }

        public static A GetFirstAttribute<A>(Type type)
        {
            // When the type lacks the attribute, FirstOrDefault gives null and the cast returns
            // null for a reference type A.
            return (A)type.GetTypeInfo().GetCustomAttributes(typeof(A), false).FirstOrDefault();
        }

        public static List<A> GetAllAttributes<A>(Type type)
        {
            var attributes = type.GetTypeInfo().GetCustomAttributes(typeof(A), false);
            var list = new List<A>();

            foreach (var obj in attributes)
            {
                list.Add((A)obj);
            }

            return list;
        }

        private static void AddPropertyToDictionary<T>(PropertyDescriptor property, object source,
            Dictionary<string, T> dictionary)
        {
            TableField attribute = null;
            foreach (var attr in property.Attributes)
            {
                // The exact type is compared, so a subclass of TableField is not recognised. Only
                // the first matching attribute on the property is used.
                if (attr.GetType() == typeof(TableField))
                {
                    attribute = (TableField)attr;
                    break;
                }
            }

            if (attribute == null)
            {
                return;
            }

            var currentValue = property.GetValue(source);
            // A value that is null or not a T is skipped silently. Two properties whose TableField
            // shares a Name make Dictionary.Add throw.
            if (IsOfType<T>(currentValue))
            {
                dictionary.Add(attribute.Name, (T)currentValue);
            }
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
