/*
 * Defines the XML shape of the custom settings data and the device matching that picks a setting's
 * value. A VantageSettings root carries a lastModified attribute and Setting elements. Each
 * Setting has a key attribute, a Default element and any number of If elements, whose attributes
 * are device conditions and whose text is the alternative value. FilterProcessor holds the
 * device's facts, set through Setup. Its Process method checks all of an If's attributes against
 * those facts and returns the If's trimmed text when every check passes, or null otherwise.
 */
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;

namespace GarneVel.Config.VantageCustomSetting;

[XmlRoot(ElementName = "Setting")]
public class Setting // 配置项的属性信息
{
    [XmlElement(ElementName = "Default")]
    public string DefaultValue { get; set; }

    [XmlElement(ElementName = "If")]
    public List<Filter> Filters { get; set; }

    [XmlAttribute(AttributeName = "key")]
    public string Key { get; set; }
}

[XmlRoot(ElementName = "VantageSettings")]
public class VantageSettings : Serialization<VantageSettings> // 配置项的组合信息
{
    [XmlElement(ElementName = "Setting")]
    public List<Setting> Settings { get; set; }

    [XmlAttribute(AttributeName = "lastModified")]
    public string LastModiDateTime { get; set; }
}

/// <summary>
/// One If element. A null attribute puts no condition on that fact, and a non-null one may start
/// with an operator prefix that ProcessAttr reads.
/// </summary>
[XmlRoot(ElementName = "If")]
public class Filter
{
    [XmlAttribute(AttributeName = "manufacturer")]
    public string Manufacturer { get; set; }

    [XmlAttribute(AttributeName = "biosVersion")]
    public string BiosVersion { get; set; }

    [XmlAttribute(AttributeName = "biosDate")]
    public string BiosDate { get; set; }

    [XmlAttribute(AttributeName = "ecVersion")]
    public string EcVersion { get; set; }

    [XmlAttribute(AttributeName = "family")]
    public string Family { get; set; }

    [XmlAttribute(AttributeName = "sku")]
    public string Sku { get; set; }

    [XmlAttribute(AttributeName = "enclosureType")]
    public string EnclosureType { get; set; }

    [XmlAttribute(AttributeName = "mtm")]
    public string Mtm { get; set; }

    [XmlAttribute(AttributeName = "mt")]
    public string Mt { get; set; }

    [XmlAttribute(AttributeName = "brand")]
    public string Brand { get; set; }

    [XmlAttribute(AttributeName = "subBrand")]
    public string SubBrand { get; set; }

    [XmlAttribute(AttributeName = "serialNumber")]
    public string SerialNumber { get; set; }

    [XmlAttribute(AttributeName = "osName")]
    public string Name { get; set; }

    [XmlAttribute(AttributeName = "osVersion")]
    public string Version { get; set; }

    [XmlAttribute(AttributeName = "bitness")]
    public string Bitness { get; set; }

    [XmlAttribute(AttributeName = "geo")]
    public string Geo { get; set; }

    [XmlAttribute(AttributeName = "locale")]
    public string Locale { get; set; }

    [XmlAttribute(AttributeName = "isSMode")]
    public string IsSMode { get; set; }

    [XmlAttribute(AttributeName = "isArm")]
    public string IsArm { get; set; }

    /// <summary>
    /// The element text is the value used when the filter matches; Process returns it trimmed.
    /// </summary>
    [XmlText]
    public string Value { get; set; }

    public string Process()
    {
        return FilterProcessor.Process(this);
    }
}

public static class FilterProcessor
{
    /// <summary>
    /// The device facts that filters are compared with; Setup must be called before any Process
    /// call.
    /// </summary>
    private static Filter _deviceInfo;

    /// <summary>
    /// Operator prefixes read by ProcessAttr. No key is a prefix of another, so at most one can
    /// match a given filter string.
    /// </summary>
    private static Dictionary<string, Func<string, string, bool>> processFuncs = new Dictionary<string, Func<string, string, bool>>
    {
        { "eq", Equals },
        { "neq", NotEqual },
        { "in", In },
        { "nin", NotIn },
        { "match", IsMatch },
        { "nmatch", IsNotMatch }
    };

    public static void Setup(Filter customDeviceInfo)
    {
        _deviceInfo = customDeviceInfo;
    }

    public static string Process(Filter filter)
    {
        // All checks must pass, and evaluation stops at the first failure. An If with no
        // attributes set therefore matches every device.
        if (ProcessAttr(filter.Manufacturer, _deviceInfo.Manufacturer)
            && ProcessAttr(filter.BiosVersion, _deviceInfo.BiosVersion)
            && ProcessAttr(filter.BiosDate, _deviceInfo.BiosDate)
            && ProcessAttr(filter.EcVersion, _deviceInfo.EcVersion)
            && ProcessAttr(filter.Family, _deviceInfo.Family)
            && ProcessAttr(filter.Sku, _deviceInfo.Sku)
            && ProcessAttr(filter.EnclosureType, _deviceInfo.EnclosureType)
            && ProcessAttr(filter.Mtm, _deviceInfo.Mtm)
            && ProcessAttr(filter.Mt, _deviceInfo.Mt)
            && ProcessAttr(filter.Brand, _deviceInfo.Brand)
            && ProcessAttr(filter.SubBrand, _deviceInfo.SubBrand)
            && ProcessAttr(filter.SerialNumber, _deviceInfo.SerialNumber)
            && ProcessAttr(filter.Name, _deviceInfo.Name)
            && ProcessAttr(filter.Version, _deviceInfo.Version)
            && ProcessAttr(filter.Bitness, _deviceInfo.Bitness)
            && ProcessAttr(filter.Geo, _deviceInfo.Geo)
            && ProcessAttr(filter.Locale, _deviceInfo.Locale)
            && ProcessAttr(filter.IsArm, _deviceInfo.IsArm)
            && ProcessAttr(filter.IsSMode, _deviceInfo.IsSMode))
        {
            return filter.Value.Trim();
        }

        return null;
    }

    /// <summary>
    /// Used for "eq" and for attributes with no prefix. The comparison is ordinal and ignores case,
    /// so "abc" equals "ABC".
    /// </summary>
    private static bool Equals(string filterAttr, string dataSourceAttr)
    {
        return filterAttr == null || filterAttr.Equals(dataSourceAttr, StringComparison.OrdinalIgnoreCase);
    }

    private static bool NotEqual(string filterAttr, string dataSourceAttr)
    {
        return filterAttr == null || !filterAttr.Equals(dataSourceAttr, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The operand is a .NET regular expression that matches anywhere in the value unless anchored,
    /// ignoring case; "match(^ab)" accepts "ABc".
    /// </summary>
    private static bool IsMatch(string regex, string dataSourceAttr)
    {
        // Regex.IsMatch throws when the device value is null, so a match filter on an unset
        // property is treated as not matching.
        return regex == null || (dataSourceAttr != null && Regex.IsMatch(dataSourceAttr, regex, RegexOptions.IgnoreCase));
    }

    private static bool IsNotMatch(string regex, string dataSourceAttr)
    {
        // A null device value counts as not matching, so nmatch passes for it.
        return regex == null || dataSourceAttr == null || !Regex.IsMatch(dataSourceAttr, regex, RegexOptions.IgnoreCase);
    }

    private static bool In(string filterAttr, string dataSourceAttr)
    {
        // The operand is a comma list with each item trimmed; "in(a, b)" accepts "B". A null
        // device value equals no item, so in fails for it and nin passes.
        return filterAttr == null || filterAttr.Split(',').Any((string o) => o.Trim().Equals(dataSourceAttr, StringComparison.InvariantCultureIgnoreCase));
    }

    private static bool NotIn(string filterAttr, string dataSourceAttr)
    {
        return filterAttr == null || !filterAttr.Split(',').Any((string o) => o.Trim().Equals(dataSourceAttr, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Worked example: "neq(abc)" finds the prefix "neq", strips it to "(abc)", drops the
    /// parentheses to "abc" and calls NotEqual, while "abc" with no prefix goes to Equals
    /// unchanged. Parentheses are removed only as a pair at both ends, so "in(a" keeps "(a" as its
    /// list.
    /// </summary>
    private static bool ProcessAttr(string filterAttr, string dataSourceAttr)
    {
        if (filterAttr == null)
        {
            return true;
        }

        // Any string that starts with a key is read as that operator, even a bare value; for
        // example, "india" is read as in with the list "dia".
        string prefix = processFuncs.Keys.FirstOrDefault(filterAttr.StartsWith);
        if (prefix == null)
        {
            prefix = "eq";
        }
        else
        {
            string temp = filterAttr.Substring(prefix.Length);
            if (temp.StartsWith("(") && temp.EndsWith(")"))
            {
                temp = temp.Remove(temp.Length - 1).Remove(0, 1);
            }

            filterAttr = temp;
        }

        return processFuncs[prefix](filterAttr, dataSourceAttr);
    }
}
