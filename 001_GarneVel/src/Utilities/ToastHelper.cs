/*
 * Turns a JSON array string into a list of ToastData with Newtonsoft.Json, returning null for
 * blank input or for any deserialization error, which is logged.
 */
using Windows.Storage;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Text.Json;
using GarneVel.Models;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using Newtonsoft.Json;

namespace GarneVel.Utilities;

public static class ToastHelper
{
    public static List<ToastData> DeserializeToastData(this string jsonString)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                return null;
            }

            // A JSON null literal also yields null here.
            return JsonConvert.DeserializeObject<List<ToastData>>(jsonString);
        }
        catch (Exception arg)
        {
            LogUtil.Logger.Error($"Unexpected error during ToastData deserialization: {arg.Message}");
            return null;
        }
    }
}
