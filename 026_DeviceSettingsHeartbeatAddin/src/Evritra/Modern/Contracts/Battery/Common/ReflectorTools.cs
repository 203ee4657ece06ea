using System;
using System.Collections.Generic;
using System.Reflection;

namespace Evritra.Modern.Contracts.Battery.Common
{
    /// <summary>
    ///     Basic class to help on some operation with Evritra.Modern.Contracts.APS
    /// </summary>
    public static class ReflectorTools
    {

        /// <summary>
        /// Set null for all string fields in target object.
        /// </summary>
        /// <param name="obj">object to be initialized</param>
        public static void InitializeObjectStrings(object obj)
        {
            // GetRuntimeFields also returns non-public fields and the compiler's backing fields,
            // so string auto-properties are set to null as well.
            IEnumerable<FieldInfo> fields = obj.GetType().GetRuntimeFields();
            foreach (FieldInfo field in fields)
            {
                // Static and const fields are skipped. SetValue on a const throws, and a static
                // field would change the value for every instance.
                if (field.IsStatic || field.IsLiteral)
                {
                    continue;
                }

                if (field.FieldType == typeof(string))
                {
                    field.SetValue(obj, null);
                }
            }
        }

        /// <summary>
        /// Set new object for all properties in target object
        /// </summary>
        /// <param name="obj">object to be initialized</param>
        public static void IntializeObjectProperties(object obj)
        {
            var type = obj.GetType();
            IEnumerable<PropertyInfo> properties = type.GetRuntimeProperties();
            foreach (PropertyInfo property in properties)
            {
                // Get-only properties are skipped because they have nothing to assign.
                if (property.SetMethod == null)
                {
                    continue;
                }

                // Each writable property's type needs a public parameterless constructor.
                // Otherwise CreateInstance throws and the remaining properties are left unchanged.
                object newObj = Activator.CreateInstance(property.PropertyType);
                property.SetValue(obj, newObj);
            }
        }

        /// <summary>
        /// Set new object for all fields in target object
        /// </summary>
        /// <param name="obj">object to be initialized</param>
        public static void IntializeObjectFields(object obj)
        {
            var type = obj.GetType();
            IEnumerable<FieldInfo> fields = type.GetRuntimeFields();
            // The same constructor rule applies to every non-static field type, private ones
            // included.
            foreach (FieldInfo field in fields)
            {
                if (field.IsLiteral || field.IsStatic)
                {
                    continue;
                }
                //no set method for fields.

                object newObj = Activator.CreateInstance(field.FieldType);
                field.SetValue(obj, newObj);
            }
        }
    }
}
