using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery;
using System;
using System.Collections.Generic;

namespace Evritra.Messaging.Desktop.Agent.Model
{
    /// <summary>
    /// SLRecs message, displayed to the customer by utilizing special user notification implementation.
    /// </summary>
    public class SLRecsMessage
    {
        /// <summary>
        /// SLRecsSetResult matches against this id. SLRecsSettingsAgent must also recognise it,
        /// otherwise the result is looked up in the popup queue.
        /// </summary>
        public Guid Id { get; set; }

        public string Title { get; set; }

        public Page PageOne { get; set; }

        public Page PageTwo { get; set; }

        public List<Option> PageOneOptionList { get; set; }

        public List<Option> PageTwoOptionList { get; set; }

        public string FriendlyName { get; set; }
        public string AppId { get; set; }
        public string SessionId { get; set; }
    }
}
