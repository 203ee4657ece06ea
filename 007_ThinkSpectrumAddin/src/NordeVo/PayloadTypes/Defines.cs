/*
 * Shared result and switch values for payloads: error codes as plain strings, and enums whose
 * XmlEnum attributes set the text that XmlSerializer writes and reads for each member.
 */
namespace NordeVo.PayloadTypes
{
    /// <summary>
    /// These are strings, so they can be compared with string fields directly. Error has no member
    /// in XMLErrorCodeType.
    /// </summary>
    public static class CommonErrorCode
    {
        public const string Success = "Success";
        public const string NoCapability = "NoCapability";
        public const string InvalidOption = "InvalidOption";
        public const string UnKnown = "UnKnown";
        public const string Error = "Error";
    }

    [System.Flags]
    public enum XMLErrorCodeType
    {
        [System.Xml.Serialization.XmlEnumAttribute("Success")]
        Success = 0,
        [System.Xml.Serialization.XmlEnumAttribute("InvalidOption")]
        InvalidOption = 1,
        [System.Xml.Serialization.XmlEnumAttribute("NoCapability")]
        NoCapability = 2,
        [System.Xml.Serialization.XmlEnumAttribute("UnKnown")]
        UnKnown = 3
    }
    
    /// <summary>
    /// On is 0, so an unset field or default(XMLOnOff) reads as On, not Off.
    /// </summary>
    public enum XMLOnOff
    {
        [System.Xml.Serialization.XmlEnumAttribute("On")]
        On = 0,

        [System.Xml.Serialization.XmlEnumAttribute("Off")]
        Off = 1
    }

    public enum XMLBoolean
    {
        [System.Xml.Serialization.XmlEnum("False")]
        False = 0,
        [System.Xml.Serialization.XmlEnum("True")]
        True = 1,
    }

    //OLED definitions
    public enum OLEDErrorCode
    {
        /// <summary>
        /// The members take the implicit values 0, 1 and 2, so a default OLEDErrorCode is Success.
        /// </summary>
        Success,
        Fail,
        Unknown
    }

}
