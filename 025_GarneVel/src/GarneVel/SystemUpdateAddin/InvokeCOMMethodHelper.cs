using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// Late-bound call of a COM server's method that answers XML: the answer's top elements, grouped by name.
    /// Creating a class that is not registered (or COM itself missing, as under Mono) throws.
    /// </summary>
    public sealed class InvokeCOMMethodHelper
    {
        private readonly Type _type;
        private readonly object _instance;

        private InvokeCOMMethodHelper(Type type, object instance)
        {
            _type = type;
            _instance = instance;
        }

        public static InvokeCOMMethodHelper CreateInstance(Guid clsid)
        {
            var type = Type.GetTypeFromCLSID(clsid, true);
            return new InvokeCOMMethodHelper(type, Activator.CreateInstance(type));
        }

        public Dictionary<string, List<ResultElement>> InvokeCOMMethod(string methodName)
        {
            var answer = _type.InvokeMember(methodName, BindingFlags.InvokeMethod, null, _instance, null) as string;
            var document = new XmlDocument();
            document.LoadXml(answer ?? throw new InvalidOperationException(methodName + " gave no answer"));
            return document.DocumentElement.ChildNodes.OfType<XmlElement>()
                .GroupBy(e => e.LocalName)
                .ToDictionary(g => g.Key, g => g.Select(e => new ResultElement(e.OuterXml)).ToList());
        }

        /// <summary>One element of a COM answer.</summary>
        public sealed class ResultElement
        {
            public ResultElement(string outerXml)
            {
                XMLOuterXML = outerXml;
            }

            public string XMLOuterXML { get; }
        }
    }
}
