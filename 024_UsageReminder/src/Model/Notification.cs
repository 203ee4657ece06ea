/*
 * Carries a notification Id and a map of resource strings; providers create it through the
 * parameterless constructor with an object initializer.
 */
using System.Collections.Generic;

namespace UsageReminder.Model
{
    public class Notification
    {
        /// <summary>
        /// Notification Id
        /// </summary>
        public string Id { get; set; }

        public Dictionary<string, string> Resources { get; set; }

        public Notification() { }
        public Notification(string Id, string text, Dictionary<string, string> Substitution)
        {
            this.Id = Id;
        }
    }
}
