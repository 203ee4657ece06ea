/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, using UTF-8 in both
 * directions. The two methods handle failure differently: serializing swallows errors and returns
 * an empty string, while deserializing lets them propagate to the caller.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace UsageReminder.Utilities
{
    public class JSONSerializer
    {
        /// <summary>
        /// Converts an Object into JSON string
        /// </summary>
        public static string Serialize<T>(T serializableObject)
        {
            // This stays empty if serialization throws, so callers should treat an empty result as
            // a failure.
            string serializedstring = "";
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                using (var ms = new MemoryStream())
                {
                    serializer.WriteObject(ms, serializableObject);
                    var json = ms.ToArray();
                    serializedstring = Encoding.UTF8.GetString(json, 0, json.Length);
                }
            }
            catch
            { 
                serializedstring = ""; 
            }
            
            return serializedstring;
        }

        /// <summary>
        /// Converts a JSON String into a Corresponding Object
        /// </summary>
        public static T DeSerialize<T>(string serializedString)
        {
            T deserializedObject = default(T);
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T));

                // A null input makes GetBytes throw, and malformed JSON makes ReadObject throw.
                // Both exceptions reach the caller through the rethrow below.
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(serializedString)))
                {
                    deserializedObject = (T) serializer.ReadObject(ms);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return deserializedObject;
        }
    }
}
