using System.Reflection;
using System.Runtime.InteropServices;

[assembly: Guid("5E0C4F0B-3A52-4D0E-9B7F-7C2E4B1D9A61")]

namespace ObnoRo.Utilities
{
    public static class ProgramInfo
    {
        /// <summary>
        /// The GUID of this program's assembly, the same in every copy of it.
        /// </summary>
        public static string AssemblyGuid => ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false)[0]).Value;
    }
}
