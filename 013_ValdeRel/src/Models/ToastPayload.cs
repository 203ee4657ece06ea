/*
 * Bag of toast message metadata in which every field, dates and flags included, is a string, so
 * callers parse values themselves; only TemplateData is untyped.
 */
namespace ValdeRel.Models
{
    public class ToastPayload
    {
        public string Id { set; get; }
        public string Title { set; get; }
        public string Category { set; get; }
        public string Association { set; get; }
        public string DateCreated { set; get; }
        public string DateLastUpdated { set; get; }
        public string FormatVersion { set; get; }
        public string RequestRequired { set; get; }
        public string MessageType { set; get; }
        public string Timespan { set; get; }
        public string Aumid { set; get; }
        public string Pfn { set; get; }
        public string TemplateName { set; get; }
        /// <summary>
        /// Declared as object, so any template shape passes through.
        /// </summary>
        public object TemplateData { set; get; }
        public string CommonRules { set; get; }
        public string SmartMessageRules { set; get; }
    }
}
