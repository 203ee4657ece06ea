using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery;
using System;
using System.Collections.Generic;

namespace Evritra.Messaging.Desktop.Agent.Model
{
    /// <summary>
    /// Desktop message, i.e. Desktop popup notification
    /// </summary>
    public class DesktopMessage
    {
        /// <summary>
        /// SLRecsDesktopMessage has a nested type with the same name, so qualify it with the outer
        /// type where both are in scope.
        /// </summary>
        public class TextResource
        {
            /// <summary>
            /// BCP-47 language code
            /// </summary>
            public string Lang { get; set; }

            /// <summary>
            /// Resource id
            /// </summary>
            public string Id { get; set; }

            /// <summary>
            /// Localized string value
            /// </summary>
            public string Value { get; set; }
        }

        /// <summary>
        /// SetResult matches results against this id. An id that
        /// SLRecsSettingsAgent.IsSLRecsMessage recognises takes the recommendations branch instead.
        /// </summary>
        public Guid Id { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Express service header - SL Check Box
        /// </summary>
        public string Header { get; set; }

        /// <summary>
        /// Express service subheader - Your battery will be preserved...
        /// </summary>
        public string Subheader { get; set; }

        /// <summary>
        /// Express service description - more info
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Options for this instance of the delivery
        /// </summary>
        public List<Option> OptionList { get; set; }

        /// <summary>
        /// Resource list to plug in the runtime values
        /// </summary>
        public List<TextResource> LocalizationList { get; set; }
        public string LearnMoreDescription { get; set; }
        public string FriendlyName { get; set; }
        public string AppId { get; set; }
        public string SessionId { get; set; }
    }
}
