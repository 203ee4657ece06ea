/*
 * Flat message model for the SLRecs view that gathers the Page texts, hyperlinks and image fields
 * into one object, together with an id, title, options, localized strings and open text and
 * protocol fields.
 */
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery;
using System;
using System.Collections.Generic;

namespace Evritra.Messaging.Desktop.Agent.Model
{
    public class SLRecsDesktopMessage
    {
        /// <summary>
        /// One localized string, identified by language and resource id.
        /// </summary>
        public class TextResource
        {
            public string Lang { get; set; }

            public string Id { get; set; }

            public string Value { get; set; }
        }

        public Guid Id { get; set; }

        public string Title { get; set; }

        public string Header { get; set; }

        public string CheckBoxText { get; set; }

        public string CheckBoxAccompanyingText { get; set; }

        /// <summary>
        /// Hyperlink texts and addresses pair by number: One with One, Two with Two, Three with
        /// Three.
        /// </summary>
        public string HyperlinkOneText { get; set; }

        public string HyperlinkTwoText { get; set; }

        public string HyperlinkThreeText { get; set; }

        public string HyperlinkOneAddress { get; set; }

        public string HyperlinkTwoAddress { get; set; }

        public string HyperlinkThreeAddress { get; set; }

        public string PreviewImage { get; set; }

        public string ImageCaption { get; set; }

        public string Description { get; set; }

        public string DescriptionTwo { get; set; }

        public string OpenText { get; set; }

        public string OpenProtocol { get; set; }

        /// <summary>
        /// Options for this instance of the delivery
        /// </summary>
        public List<Option> OptionList { get; set; }
        /// <summary>
        /// Unlike the strings above, these lists are not created by the class and stay null until
        /// assigned.
        /// </summary>
        public List<TextResource> LocalizationList { get; set; }
        public string FriendlyName { get; set; }
        public string HyperlinkDescriptionText { get; set; }
        public string HyperlinkDescriptionAddress { get; set; }
        public string AppId { get; set; }
    }
}
