/*
 * Describes one page of the SLRecs popup as read by XmlSerializer: header and description texts, a
 * check box text, three hyperlinks plus a description link, a preview image and an option list.
 * String fields stay null when their element is absent.
 */
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery;
using System.Xml.Serialization;

namespace Evritra.Messaging.Desktop.Agent.Model
{
    /// <summary>
    /// Special Evritra Saving Recs page class
    /// </summary>
    public class Page
    {
        /// <summary>
        /// e.g. SLCheckBox
        /// </summary>
        [XmlElement(ElementName = "Header")]
        public string Header { get; set; }

        /// <summary>
        /// e.g. Your battery will be preserved..
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Description above has no XmlElement attribute, but XmlSerializer still maps it to an
        /// element named Description by default.
        /// </summary>
        [XmlElement(ElementName = "DescriptionTwo")]
        public string DescriptionTwo { get; set; }

        [XmlElement(ElementName = "CheckBoxText")]
        public string CheckBoxText { get; set; }

        [XmlElement(ElementName = "CheckBoxAccompanyingText")]
        public string CheckBoxAccompanyingText { get; set; }

        /// <summary>
        /// The three hyperlink texts pair by ordinal with the three address properties below, e.g.
        /// HyperlinkOneText with HyperlinkOneAddress.
        /// </summary>
        [XmlElement(ElementName = "HyperlinkOneText")]
        public string HyperlinkOneText { get; set; }

        [XmlElement(ElementName = "HyperlinkTwoText")]
        public string HyperlinkTwoText { get; set; }

        [XmlElement(ElementName = "HyperlinkThreeText")]
        public string HyperlinkThreeText { get; set; }

        [XmlElement(ElementName = "HyperlinkOneAddress")]
        public string HyperlinkOneAddress { get; set; }

        [XmlElement(ElementName = "HyperlinkTwoAddress")]
        public string HyperlinkTwoAddress { get; set; }

        [XmlElement(ElementName = "HyperlinkThreeAddress")]
        public string HyperlinkThreeAddress { get; set; }

        [XmlElement(ElementName = "ImageCaption")]
        public string ImageCaption { get; set; }

        [XmlElement(ElementName = "PreviewImage")]
        public string PreviewImage { get; set; }

        [XmlElement(ElementName = "HyperlinkDescriptionText")]
        public string HyperlinkDescriptionText { get; set; }

        [XmlElement(ElementName = "HyperlinkDescriptionAddress")]
        public string HyperlinkDescriptionAddress { get; set; }

        /// <summary>
        /// Expects a wrapper element holding repeated items, e.g. an OptionList element containing
        /// two Option elements yields an array of two.
        /// </summary>
        [XmlArray("OptionList")]
        [XmlArrayItem("Option")]
        public Option[] OptionList { get; set; }
    }
}
