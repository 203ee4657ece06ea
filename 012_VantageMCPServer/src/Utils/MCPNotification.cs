namespace VantageMCPServer.Utils {
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.SerializeUtil;
    using ModelContextProtocol;
    using ModelContextProtocol.Protocol;
    using System;

    /// <summary>
    /// Send MCP notifications
    /// </summary>
    public class MCPNotification {
        /// <summary>
        /// Send progress notifications
        /// </summary>
        /// <param name="progressToken">progress token</param>
        /// <param name="progress">current progress</param>
        /// <param name="toal">total progress</param>
        /// <param name="message">progress message</param>
        public static async void SendProgressNotification (string toolname, ProgressToken? progressToken, float progress, float toal, string message) {
            // With no token, or before a client has connected, the notification is only logged and
            // dropped.
            if (Program.server != null && Program.server.ClientInfo != null && progressToken.HasValue) {
                // This is async void, so an exception here is not observed by the caller; it is
                // caught and logged here instead.
                try {
                    await Program.server.NotifyProgressAsync(progressToken.Value, new ProgressNotificationValue() { Progress = progress, Total = toal, Message = message });
                } catch (Exception ex) {
                    LogUtil.Logger.Warn("Failed to send progress notification: " + ex.Message);
                }
            } else {
                LogUtil.Logger.Warn("Cannot send progress notification: MCP server or client info is null.");
            }
        }

        /// <summary>
        /// Send tool list change notification
        /// </summary>
        public static async void SendToolListNotification() {
            if (Program.server != null && Program.server.ClientInfo != null) {
                try {
                    await Program.server.SendNotificationAsync(NotificationMethods.ToolListChangedNotification);
                } catch (Exception ex) {
                    LogUtil.Logger.Warn("Failed to send tool list notification: " + ex.Message);
                }
            } else {
                LogUtil.Logger.Warn("Cannot send tool list notification: MCP server or client info is null.");
            }
        }
    }
}
