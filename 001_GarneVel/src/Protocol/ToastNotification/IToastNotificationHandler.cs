namespace GarneVel.Protocol.ToastNotification;

/// <summary>Turns a toast's argument into the page to open: (handled, url).</summary>
internal interface IToastNotificationHandler
{
    Tuple<bool, string> HandleNotification(string argument);
}
