// Stand-in for WMI (System.Management): query objects; the text is WQL, parsed by Wql.
using System.Collections.Generic;

namespace System.Management
{
    public abstract class ManagementQuery
    {
        protected ManagementQuery(string query)
        {
            QueryString = query;
        }

        public virtual string QueryString { get; set; }

        public string QueryLanguage => "WQL";

        public override string ToString() => QueryString;
    }

    public class ObjectQuery : ManagementQuery
    {
        public ObjectQuery() : base(null)
        {
        }

        public ObjectQuery(string query) : base(query)
        {
        }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryOrClassName) : base(queryOrClassName.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase)
            ? queryOrClassName : "SELECT * FROM " + queryOrClassName)
        {
        }

        public SelectQuery(string className, string condition) : this(className, condition, null)
        {
        }

        public SelectQuery(string className, string condition, string[] selectedProperties)
            : base("SELECT " + (selectedProperties == null || selectedProperties.Length == 0 ? "*" : string.Join(",", selectedProperties))
                   + " FROM " + className + (string.IsNullOrEmpty(condition) ? string.Empty : " WHERE " + condition))
        {
        }
    }

    public class EventQuery : ManagementQuery
    {
        public EventQuery() : base(null)
        {
        }

        public EventQuery(string query) : base(query)
        {
        }
    }

    public class WqlEventQuery : EventQuery
    {
        public WqlEventQuery(string queryOrEventClassName) : base(queryOrEventClassName.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase)
            ? queryOrEventClassName : "SELECT * FROM " + queryOrEventClassName)
        {
        }

        public WqlEventQuery(string eventClassName, string condition) : base(Build(eventClassName, null, condition))
        {
        }

        public WqlEventQuery(string eventClassName, TimeSpan withinInterval) : base(Build(eventClassName, withinInterval, null))
        {
        }

        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
            : base(Build(eventClassName, withinInterval, condition))
        {
        }

        private static string Build(string eventClass, TimeSpan? within, string condition)
        {
            var parts = new List<string> { "SELECT * FROM " + eventClass };
            if (within.HasValue)
                parts.Add("WITHIN " + within.Value.TotalSeconds.ToString(Globalization.CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(condition))
                parts.Add("WHERE " + condition);
            return string.Join(" ", parts);
        }
    }
}
