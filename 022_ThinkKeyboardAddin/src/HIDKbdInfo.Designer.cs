#pragma warning disable 1591

using System.Xml.Serialization;

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
[System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
public partial class HIDKbdMachineList
{
    private HIDKbdMachine[] itemsField;

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("HIDKbdMachine", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public HIDKbdMachine[] Items
    {
        get
        {
            return this.itemsField;
        }
        set
        {
            this.itemsField = value;
        }
    }
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public partial class HIDKbdMachine
{
    private SetBacklightSetting setBacklightSettingField;
    private GetBacklightSetting getBacklightSettingField;
    private string vendorIdField;
    private string productIdField;
    private string biosPrefixField;
    private string levelField;

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("SetBacklightSetting", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public SetBacklightSetting SetBacklightSetting
    {
        get
        {
            return this.setBacklightSettingField;
        }
        set
        {
            this.setBacklightSettingField = value;
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("GetBacklightSetting", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public GetBacklightSetting GetBacklightSetting
    {
        get
        {
            return this.getBacklightSettingField;
        }
        set
        {
            this.getBacklightSettingField = value;
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string VendorId
    {
        get
        {
            return this.vendorIdField;
        }
        set
        {
            this.vendorIdField = value;
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string ProductId
    {
        get
        {
            return this.productIdField;
        }
        set
        {
            this.productIdField = value;
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string BIOSId
    {
        get
        {
            return this.biosPrefixField;
        }
        set
        {
            this.biosPrefixField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string Level
    {
        get
        {
            return this.levelField;
        }
        set
        {
            this.levelField = value;
        }
    }
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public partial class SetBacklightSetting
{
    private string usagePageField;
    private string usageField;

    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string UsagePage
    {
        get
        {
            return this.usagePageField;
        }
        set
        {
            this.usagePageField = value;
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string Usage
    {
        get
        {
            return this.usageField;
        }
        set
        {
            this.usageField = value;
        }
    }
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public partial class GetBacklightSetting
{
    private string usagePageField;
    private string usageField;

    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string UsagePage
    {
        get
        {
            return this.usagePageField;
        }
        set
        {
            this.usagePageField = value;
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string Usage
    {
        get
        {
            return this.usageField;
        }
        set
        {
            this.usageField = value;
        }
    }
}

#pragma warning restore 1591
