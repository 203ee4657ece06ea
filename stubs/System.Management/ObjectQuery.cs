// Stand-in for WMI (System.Management): query objects; the text is WQL, parsed by Wql.
namespace System.Management
{
    public abstract class ManagementQuery
    {
        protected ManagementQuery(string query)
        {
            QueryString = query;
        }

        internal string QueryString { get; }
    }

    public class ObjectQuery : ManagementQuery
    {
        public ObjectQuery(string query) : base(query)
        {
        }
    }

    public class EventQuery : ManagementQuery
    {
        public EventQuery(string query) : base(query)
        {
        }
    }

    public class WqlEventQuery : EventQuery
    {
        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
            : base("SELECT * FROM " + eventClassName + " WITHIN " + withinInterval.TotalSeconds.ToString(Globalization.CultureInfo.InvariantCulture)
                   + (string.IsNullOrEmpty(condition) ? string.Empty : " WHERE " + condition))
        {
        }
    }
}
