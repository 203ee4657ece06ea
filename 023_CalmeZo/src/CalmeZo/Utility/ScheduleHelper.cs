/*
 * Registers a scheduled task under the name in ShowToastTaskName and removes it by the same name.
 * AddScheduleTask checks a registry flag through ToastHelper so the task is normally registered
 * once. It computes the start time from the OS first-run date, registers a daily trigger through
 * EventHelper, and sets the flag only if registration does not throw.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using System;

namespace CalmeZo.Utility
{
    public class ScheduleHelper
    {
        private static string ShowToastTaskName = "EvritraMachineFixUser_OOBE_Notification";

        public static void AddScheduleTask(bool recreate = false)
        {
            LogUtil.Logger.Info("Add schedule task for Machine Fix User Addin.");
            // recreate set to true bypasses the flag and registers again. The flag keeps its first
            // timestamp, because SetToastScheduleFlag never overwrites an existing value.
            if (false == ToastHelper.NeedSetToastSchedule() && false == recreate)
            {
                LogUtil.Logger.Info("Device not need to send toast notification, skip adding schedule task.");
                return;
            }
            DateTime firstRunDate = DeviceInformation.Device.Os.FirstRunDate;
            LogUtil.Logger.Info("The OOBE date is " + firstRunDate.ToString() + ".");
            DateTime dateTime = firstRunDate.AddDays(30.0);
            // The start time is 30 days after first run. If that is already past, for example when
            // first run was 40 days ago, it moves to the next day at 12:00 local time.
            if (dateTime < DateTime.Now)
            {
                dateTime = DateTime.Now.AddDays(1.0);
                dateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 12, 0, 0);
            }
            LogUtil.Logger.Info("The trigger time for schedule task is " + dateTime.ToString() + ".");
            try
            {
                // The start time is passed to the trigger as a string from DateTime.ToString(), so
                // it uses the current culture's format.
                int num = EventHelper.RegisterEvent(new ScheduleSubArgs
                {
                    Schedules = new ScheduleSubscription[1]
                    {
                        new ScheduleSubscription
                        {
                            TaskName = ShowToastTaskName,
                            Triggers = new ScheduleTrigger[1]
                            {
                                ScheduleTrigger.CreateDailyTrigger(dateTime.ToString(),"00:00:00",1)
                            }
                        }
                    }
                });
                LogUtil.Logger.Info("Add schedule task for Machine Fix User Addin completed. Result:" + $"{num}");
                // Reached only if RegisterEvent did not throw. Its return value num is logged but
                // not checked.
                ToastHelper.SetToastScheduleFlag();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Add schedule task for Machine Fix User Addin failed. Exception:" + ex.Message);
            }
        }

        public static void RemoveScheduleTask()
        {
            LogUtil.Logger.Info("Remove schedule task for Machine Fix User Addin.");
            try
            {
                int num = EventHelper.UnRegisterScheduleEvent(ShowToastTaskName);
                LogUtil.Logger.Info("Remove schedule task for Machine Fix User Addin completed. Result:" + $"{num}");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Remove schedule task for Machine Fix User Addin failed. Exception:" + ex.Message);
            }
        }
    }
}
