/*
 * Holds the assembly and full type name strings that the agent resolves by reflection to reach its
 * WPF user interface.
 */
namespace Evritra.Messaging.Desktop.Agent
{
    /// <summary>
    /// Constant values
    /// </summary>
    public static class Constants
    {
        public static readonly string SLRecsWindowType1 = "Evritra.Messaging.Desktop.Ui.View.Windows.SLRecsWindow1";

        /// <summary>
        /// Constants for displaying MessageDisplayView
        /// </summary>
        public static class MessageDisplayView
        {
            /// <summary>
            /// MessageDisplayViewRunner passes AssemblyName to Assembly.Load and App to GetType, so
            /// both must match the UI assembly's name and type name exactly or loading fails.
            /// </summary>
            public static readonly string AssemblyName = "Evritra.Messaging.Desktop.Ui";
            public static readonly string WindowType = "Evritra.Messaging.Desktop.Ui.View.Windows.MessageDisplayWindow";
            public static readonly string App = "Evritra.Messaging.Desktop.Ui.App";
        }
    }
}
