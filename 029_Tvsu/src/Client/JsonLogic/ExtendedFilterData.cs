/*
 * Exposes a fixed set of device and OS facts for JsonLogic rule evaluation, and adds a custom "if"
 * operator. ExtendedFilterData creates its own DefaultFilterData in the constructor and forwards
 * every device, OS and detector property to it. It adds the update task info and preload tag
 * passed in by the caller. ExtendedLogicOperators.Register puts IfOperator into the LogicOperators
 * table under "if". After that call, rules that use "if" evaluate their arguments as
 * condition/result pairs through IfOperator.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Jsonlogic;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Tvsu.Environment;
using Tvsu.ETW;
namespace Client.JsonLogic
{
    using Evritra.VantageService.Utilities.Jsonlogic.Model;
    using Evritra.VantageService.Utilities.Jsonlogic.Model.SMBIOS;
    using Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil;
    using Evritra.VantageService.Utilities.Jsonlogic.Model.WMI;
    using Tvsu.Engine;
    public class ExtendedFilterData
    {
        /// <summary>
        /// Created in the constructor and never reassigned, so the forwarding properties always
        /// have an instance to read.
        /// </summary>
        private DefaultFilterData defaultFilterData;
        /// <summary>
        /// Each read goes to defaultFilterData at that moment, so values are whatever that object
        /// returns then; nothing is copied here.
        /// </summary>
        public string BiosVersion => this.defaultFilterData.BiosVersion;
        public string BiosDate => this.defaultFilterData.BiosDate;
        public string EcVersion => this.defaultFilterData.EcVersion;
        public string SmbBrand => this.defaultFilterData.SmbBrand;
        public string SmbBrandExtension => this.defaultFilterData.SmbBrandExtension;
        public string SerialNumber => this.defaultFilterData.SerialNumber;        
        public string Family => this.defaultFilterData.Family;
        public string Enclosure => this.defaultFilterData.Enclosure;
        public string Brand => this.defaultFilterData.Brand;
        public string SubBrand => this.defaultFilterData.SubBrand;
        public string Manufacturer => this.defaultFilterData.Manufacturer;
        public string Sku => this.defaultFilterData.Sku;
        public string Mtm => this.defaultFilterData.Mtm;
        public string Mt => this.defaultFilterData.Mt;
        public string EvritraDeviceId => this.defaultFilterData.EvritraDeviceId;
        public string Processor => this.defaultFilterData.Processor;
        public string ProcessorArchitecture => this.defaultFilterData.ProcessorArchitecture;
        public string SmbRole => this.defaultFilterData.SmbRole;
        public string[] CustomTags => this.defaultFilterData.CustomTags;

        public string[] UpeTags => this.defaultFilterData.UpeTags;
        public Dictionary<string, string> DeviceTags => this.defaultFilterData.DeviceTags;
        public Dictionary<string, string> UserTags => this.defaultFilterData.UserTags;
        public string Os => this.defaultFilterData.Os;
        public Dictionary<string, string> HypothesisGroups => this.defaultFilterData.HypothesisGroups;
        public string OsVersion => this.defaultFilterData.OsVersion;
        public string OsBitness => this.defaultFilterData.OsBitness;
        public string Region => this.defaultFilterData.Region;
        public string Segment => this.defaultFilterData.Segment;
        public string Locale => this.defaultFilterData.Locale;
        public Dictionary<string, string> ADSettings => this.defaultFilterData.ADSettings;
        public IAppVersionDetector AppVersionDetector => this.defaultFilterData.AppVersionDetector;
        public IPnpDeviceDetector PnpDeviceDetector => this.defaultFilterData.PnpDeviceDetector;
        public IWmiPropertyDetector WmiPropertyDetector => this.defaultFilterData.WmiPropertyDetector;

        private UpateTaskListInfo _updateTaskInfo;
        public UpateTaskListInfo UpdateTaskInfo => _updateTaskInfo;

        private string _preloadTag;
        public string PreloadTag => _preloadTag;

        /// <summary>
        /// Both caller values are stored as given and exposed through UpdateTaskInfo and
        /// PreloadTag.
        /// </summary>
        public ExtendedFilterData(UpateTaskListInfo updateTaskListInfo, string preloadTag)
        {
            this.defaultFilterData = new DefaultFilterData();
            this._updateTaskInfo = updateTaskListInfo;
            this._preloadTag = preloadTag;
        }
    }


    public static class ExtendedLogicOperators
    {
        public static void Register()
        {
            LogicOperators.AddOperator("if", IfOperator);
        }

        /// <summary>
        /// Reads args as [cond1, value1, cond2, value2, ..., else]. It returns the value of the
        /// first truthy condition, else the evaluated trailing else, else null. With 5 args,
        /// args[0] and args[2] are tested; if neither is truthy the loop stops at i = 4 and args[4]
        /// is returned. With 4 args and no truthy condition, i ends at 4 and null is returned. With
        /// 0 args the result is null.
        /// </summary>
        public static object IfOperator(IJsonLogicProcessor processor, JToken[] args, object data)
        {
            int i = 0;

            // The bound args.Length - 1 guarantees args[i + 1] exists whenever a condition is
            // tested.
            for (; i < args.Length - 1; i += 2)
            {
                if (processor.Evaluate(args[i], data).IsTruthy())
                {
                    
                    // Only the chosen branch is evaluated; later conditions and values are never
                    // evaluated.
                    return processor.Evaluate(args[i + 1], data);
                }
            }
            // Only an odd argument count leaves an unpaired last element, which acts as the else
            // branch.
            if (i<args.Length)
            {
                return processor.Evaluate(args[i], data);
            }
            return null;
        }
    }
}
