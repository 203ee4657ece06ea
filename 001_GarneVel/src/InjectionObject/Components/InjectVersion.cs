using System.Reflection;
using System.Runtime.InteropServices;

namespace GarneVel.InjectionObject.Components
{
    /// <summary>
    /// Version of the entry assembly, exposed to the page in parts and as a dotted string.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public  class InjectVersion
    {
        /// <summary>
        /// Internal so only native code creates it; the page receives it through the Shell.
        /// </summary>
        internal InjectVersion()
        {
            var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version;
            if (currentVersion != null)
            {
                this.Major = currentVersion.Major;
                this.Minor = currentVersion.Minor;
                this.Build = currentVersion.Build;
                // An assembly version with no revision set gives -1 here, so the string can end in
                // ".-1".
                this.Revision = currentVersion.Revision;
            }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{this.Major}.{this.Minor}.{this.Build}.{this.Revision}";
        }

        /// <summary>
        /// Gets the Shell major version.
        /// </summary>
        /// <value>
        /// The Shell major version.
        /// </value>
        public int Major { get; internal set; }

        /// <summary>
        /// Gets the Shell minor version.
        /// </summary>
        /// <value>
        /// The Shell minor version.
        /// </value>
        public int Minor { get; internal set; }

        /// <summary>
        /// Gets the Shell build version.
        /// </summary>
        /// <value>
        /// The Shell build version.
        /// </value>
        public int Build { get; internal set; }

        /// <summary>
        /// Gets the shell revision version.
        /// </summary>
        /// <value>
        /// The Shell revision version.
        /// </value>
        public int Revision { get; internal set; }
    }
}
