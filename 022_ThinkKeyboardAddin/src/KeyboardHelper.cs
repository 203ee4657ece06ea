using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace ThinkKeyboardAddin
{
    /// <summary>
    /// Keyboard helper class.
    /// </summary>
    public class KeyboardHelper
    {
        /// <summary>
        /// Get the directory of given valid assembly.
        /// </summary>
        public static string AssemblyDirectory
        {
            // Returns an empty string rather than throwing when the location cannot be found.
            get
            {
                string resultDirectory = string.Empty;
                try
                {
                    Assembly assemblyEntry = Assembly.GetExecutingAssembly();

                    if (assemblyEntry != null)
                    {
                        string strCodeBase = assemblyEntry.CodeBase;
                        if (strCodeBase != null)
                        {
                            UriBuilder uri = new UriBuilder(strCodeBase);
                            string strPath = Uri.UnescapeDataString(uri.Path);
                            resultDirectory = Path.GetDirectoryName(strPath) ?? string.Empty;
                        }
                    }
                }
                catch (Exception)
                {
                    resultDirectory = string.Empty;
                }

                return resultDirectory;
            }
        }

        /// <summary>
        /// Read registry value
        /// </summary>
        /// <param name="registryNode">registry node</param>
        /// <param name="registryKey">registry key</param>
        /// <param name="regValue">registry value</param>
        /// <returns>true if read successfully else false</returns>
        public static bool ReadRegistryValue(string registryNode, string registryKey, out string regValue)
        {
            // The result is true even when the node or value is missing, and regValue is then
            // empty. Callers cannot tell a missing value from an empty one by the return value.
            bool bSuccess = true;
            RegistryKey key = null;
            regValue = string.Empty;
            try
            {
                // Attempt to open the registry node as a 64 bit registry
                key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                if (key != null)
                {
                    // Access the required registry node/key
                    key = key.OpenSubKey(registryNode);
                    if (key != null)
                    {
                        // Read the registry value
                        object tempValue = key.GetValue(registryKey);
                        if (tempValue != null)
                        {
                            regValue = tempValue.ToString();
                        }
                    }
                }

                // close the registry if opened
                if (key != null)
                {
                    key.Close();
                }
            }
            catch (Exception)
            {
                if (key != null)
                {
                    key.Close();
                }

                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// This function will check if the desired registry value is available or not
        /// </summary>
        /// <param name="registryNode">the registry node</param>
        /// <param name="registryKey">the registry key</param>
        /// <returns>true if available; else false</returns>
        public static bool IsRegistryValueAvailable(string registryNode, string registryKey)
        {
            try
            {
                // Uses the process's default registry view, unlike ReadRegistryValue, so a 32-bit
                // process may look at a different key here.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryNode))
                {
                    if (key != null && key.GetValue(registryKey) != null)
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception)
            {
            }

            // Any exception, such as denied access, is treated as "not available".
            return false;
        }
    }
}
