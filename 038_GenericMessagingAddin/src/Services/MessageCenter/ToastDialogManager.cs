using System;
using System.Collections.Concurrent;
using Evritra.Modern.Notifications.Toast;

namespace GenericMessagingAddin.Services.MessageCenter
{
    /// <summary>The toasts shown by Trigger-Message, by the dialog id given to the caller, so Dismiss-Message can hide them.</summary>
    public static class ToastDialogManager
    {
        private static readonly ConcurrentDictionary<Guid, ModernToast> Toasts = new ConcurrentDictionary<Guid, ModernToast>();

        public static void AddToast(Guid toastDialogId, ModernToast toast) => Toasts[toastDialogId] = toast;

        public static Tuple<bool, string> HideToast(Guid toastDialogId)
        {
            if (!Toasts.TryRemove(toastDialogId, out var toast))
            {
                return Tuple.Create(false, "No toast with dialog id " + toastDialogId);
            }

            toast.Hide();
            return Tuple.Create(true, "Toast hidden");
        }
    }
}
