/*
 * Turns extended-warranty and new-hand-task commands into toast messages and clears stored
 * warranty data. The warranty list is kept as a JSON array under the local-machine setting
 * extendedInsuranceInfo. ExtendedWarrantyCommand picks one entry by id to build a toast, while
 * DeleteExtendedWarranty removes the setting and the scheduled task tied to each entry. Toasts are
 * sent through MessageCantractHandler.ToastMessaage.
 */
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using ValdeRel.Models;
using ValdeRel.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities;

namespace ValdeRel.ContractHandlers
{
    public class CustomEventCantractHandler
    {
        public static Response ExtendedWarrantyCommand(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("ExtendedWarrantyCommand payload is " + payload);

            string valueStr = AddinSetting.LocalMachine.Read("extendedInsuranceInfo");
            if (string.IsNullOrEmpty(valueStr))
            {
                LogUtil.Logger.Error("ExtendedWarrantyCommand valueStr is null");
                return CommonContractHandler.ErrorResponse;
            }
            LogUtil.Logger.Info("ExtendedWarrantyCommand valueStr is " + valueStr);


            var dataList = JsonConvert.DeserializeObject<List<ExtendedWarrantyData>>(valueStr);
            // The payload is the entry id. The first entry with an equal id is used, so duplicate
            // ids resolve to the earliest one, and no match returns the shared error response.
            var dbWarrantData = dataList.FirstOrDefault(c => c.id == payload);

            if (dbWarrantData == null)
            {
                LogUtil.Logger.Error("firstExtend  is null");
                return CommonContractHandler.ErrorResponse;
            }

            // messageSourceType tags the toast as coming from this command, and dataBaseId carries
            // the entry id along with it.
            var toastMsg = new ToastMessageInfo
            {
                title = dbWarrantData.title,
                btns = dbWarrantData.btns,
                action = dbWarrantData.action,
                code = dbWarrantData.code,
                dataBaseId = dbWarrantData.id,
                messageSourceType = "ExtendedWarrantyCommand"
            };

            return MessageCantractHandler.ToastMessaage(JsonConvert.SerializeObject(toastMsg));
        }

        public static Response DeleteExtendedWarranty(string payload, Action<Response> progressCallback = null)
        {
            string valueStr = AddinSetting.LocalMachine.Read("extendedInsuranceInfo");
            if (string.IsNullOrEmpty(valueStr))
            {
                LogUtil.Logger.Error("ExtendedWarrantyCommand valueStr is null");
            }
            else
            {
                LogUtil.Logger.Info("ExtendedWarrantyCommand valueStr is " + valueStr);
            }
         

            // The setting is deleted before the loop, but its contents were already read into
            // valueStr, so the loop still sees every entry.
            AddinSetting.LocalMachine.Delete("extendedInsuranceInfo");

            try
            {


                // When the setting was missing or empty, deserializing or iterating throws. The
                // catch only logs the error, so success is returned either way.
                var dataList = JsonConvert.DeserializeObject<List<ExtendedWarrantyData>>(valueStr);
                foreach (var item in dataList)
                {
                    var taskHelper = new TaskScheduleUtil();

                    // Each entry's task name is ExtendedWarranty- followed by its id, e.g. id 7
                    // gives ExtendedWarranty-7. The deletes run one after another, each waited on
                    // before the next.
                    taskHelper.TaskName = "ExtendedWarranty-" + item.id;
                    LogUtil.Logger.Info("Delete TaskSchdule " + taskHelper.TaskFolder + "\\" + taskHelper.TaskName);
                    taskHelper.DeleteTaskAsync().Wait();

                }


            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("DeleteExtendedWarranty error:" + ex.Message);
            }

            return CommonContractHandler.SuccessResponse;
        }

        public static Response NewHandTaskCommand(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("NewHandTaskCommand payload is " + payload);

            // The payload is round-tripped through ToastMessageInfo, so any fields that type does
            // not declare are dropped before the toast is sent.
            var toastMsg = JsonConvert.DeserializeObject<ToastMessageInfo>(payload);

            return MessageCantractHandler.ToastMessaage(JsonConvert.SerializeObject(toastMsg));
        }
    }
}
