/*
 * Holds one typed value for XML output. The XMLType tag decides which private field the
 * constructor fills and which field ToString reads.
 */
namespace ThinkKeyboardAddin.PayloadTypes
{
    /// <summary>
    /// XML Value types
    /// </summary>
    public struct XMLValue
    {
        private XMLType _m_Type;
        private XMLOnOff _m_OnOff;
        private XMLBoolean _m_Boolean;
        private double _m_double;
        private string _m_str;
        private int _m_Int;

        /// <summary>
        /// constructor to init value
        /// </summary>
        /// <param name="type">Type of XML value</param>
        /// <param name="value">Value that need to be stored</param>
        public XMLValue(XMLType type, object value)
        {
            _m_Type = type;

            // Every field is assigned before the switch because a struct constructor must
            // definitely assign all fields; the fields the type does not select keep these
            // defaults.
            _m_OnOff = XMLOnOff.Off;
            _m_Boolean = XMLBoolean.False;
            _m_str = string.Empty;
            _m_Int = 0;
            _m_double = 0;

            // Each branch unboxes value to one exact type, so the caller must pass exactly that
            // type. A boxed long for INT or a boxed float for DOUBLE throws InvalidCastException,
            // and null fails for BOOLEAN, INT and DOUBLE. A type not listed here leaves only the
            // defaults.
            switch (_m_Type)
            {
                case XMLType.BOOLEAN:
                    {
                        _m_Boolean = ((bool)value) ? XMLBoolean.True : XMLBoolean.False;
                        break;
                    }
                case XMLType.STRING:
                    {
                        _m_str = (string)value;
                        break;
                    }
                case XMLType.INT:
                    {
                        _m_Int = (int)value;
                        break;
                    }
                case XMLType.DOUBLE:
                    {
                        _m_double = (double)value;
                        break;
                    }

                case XMLType.ONOFF:
                    {
                        _m_OnOff = (XMLOnOff)value;
                        break;
                    }
            }
        }

        /// <summary>
        /// Overriden ToString method to display the value of XMLValue members
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // DOUBLE and INT use the current culture's formatting, so 0.5 can come out as "0,5" on
            // a machine whose decimal separator is a comma. An unlisted type returns an empty
            // string.
            switch (_m_Type)
            {
                case XMLType.BOOLEAN:
                    {
                        return _m_Boolean.ToString();
                    }
                case XMLType.ONOFF:
                    {
                        return _m_OnOff.ToString();
                    }
                case XMLType.STRING:
                    {
                        return _m_str;
                    }
                case XMLType.INT:
                    {
                        return _m_Int.ToString();
                    }
                case XMLType.DOUBLE:
                    {
                        return _m_double.ToString();
                    }
                default:
                    {
                        return string.Empty;
                    }
            }
        }
    }
}
