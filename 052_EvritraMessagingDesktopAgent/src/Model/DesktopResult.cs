/*
 * Defines the outcome states of a displayed message and the result object that carries one of them
 * with two plugin strings.
 */
namespace Evritra.Messaging.Desktop.Agent.Model
{
    /// <summary>
    /// Display result
    /// </summary>
    public enum DesktopDisplayResult
    {
        /// <summary>
        /// Unknown is value zero, so a new DesktopResult reports Unknown until a result is set.
        /// </summary>
        Unknown,
        Invalid,
        Displayed,
        DisplayedAndClicked,
        DisplayedAndDismissed,
        Error,
        Canceled,
    }

    /// <summary>
    /// Desktop message result
    /// </summary>
    public class DesktopResult
    {
        public DesktopDisplayResult DesktopDisplayResult { get; set; }
        public string EventPlugin { get; set; }
        public string EventParamForPlugin { get; set; }
    }
}
