using System.Collections.Generic;

namespace MultimediaAddin.ContractHandlers.Dolby.DolbyAudio
{
    class CapabilityXMLConstant
    {
        public const string tagCapabilityList = "CapabilityList";
        public const string tagCapability = "Capability";
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.18020")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public sealed class DolbyModeResponse
    {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("CapabilityList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DolbyModeCapabilityList List
        {
            get;
            set;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.18020")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public partial class DolbyModeCapabilityList
    {
        #region Constructor
        
        public DolbyModeCapabilityList()
        {
            Items = new DolbyModeCapability();
        }
        #endregion

        #region Property        
        [System.Xml.Serialization.XmlElementAttribute("Capability", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public DolbyModeCapability Items
        {
            get;
            set;
        }
        #endregion
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.18020")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public partial class DolbyModeCapability
    {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string key
        {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string value
        {
            get;
            set;
        }
    }
}
