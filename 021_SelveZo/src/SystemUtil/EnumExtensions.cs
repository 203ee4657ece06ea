/*
 * Maps an enum value to display text. It returns the EnumDisplayAttribute text on the matching
 * enum field if there is one, otherwise the member name, and the fixed text Unknown when the value
 * has no named member.
 */
using System;
using System.Linq;

namespace SelveZo.SystemUtil
{
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDisplayAttribute : Attribute
    {
        public string Display { get; private set; }

        public EnumDisplayAttribute(string displayStr)
        {
            Display = displayStr;
        }
    }

    public static class EnumExtensions
    {
        public const string UnknownExtension = "Unknown";

        public static string Display(this Enum t)
        {
            var type = t.GetType();

            // Enum.GetName returns null for a value with no named member, such as (SomeEnum)99, so
            // such values take the Unknown branch.
            var name = Enum.GetName(type, t);

            if (name != null)
            {
                var field = type.GetField(name);
                var attr = field?.GetCustomAttributes(false)?.FirstOrDefault(p => p is EnumDisplayAttribute);
                var ret = (attr as EnumDisplayAttribute)?.Display ?? name;
                return ret;
            }

            return UnknownExtension;
        }
    }

}
