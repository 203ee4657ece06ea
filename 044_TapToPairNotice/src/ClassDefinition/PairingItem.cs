/*
 * Holds the state of one pairing entry for WPF data binding and turns it into localized display
 * strings, a themed icon and a whitelist-based visibility. The setters of Type, Name, NotDetected
 * and BTAddress store a value and then raise PropertyChanged for the computed properties that read
 * it, so bound views query those getters again. Theme and language changes reach each instance
 * through static events subscribed in the constructor. TempDevice and DataReporting separately
 * encode a device list as a count followed by one category digit per device. PairType lists the
 * stages an entry moves through.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TapToPairNotice.Helper;

namespace TapToPairNotice.ClassDefinition
{
    public class PairingItem : INotifyPropertyChanged
    {
        private PairType _type;
        private string _name;
        private bool _notDetected;
        private string _btAddress;
        private ImageSource _icon;
        /// <summary>
        /// Base of the icon resource file name. It is also the key suffix for the DeviceType and
        /// DeviceSetting lookups and the value passed to DeviceKinds.IsInWhitelist.
        /// </summary>
        public string IconBaseName { get; set; } = "";
        private Cursor _cursor = Cursors.Arrow;
        /// <summary>
        /// Subscribes to the static theme and language events so an existing item re-raises
        /// PropertyChanged for its theme- and text-dependent properties; each created item adds its
        /// own handlers to both managers.
        /// </summary>
        public PairingItem() 
        {
            ThemeManager.ThemeChanged += OnThemeChanged;
            LanguageManager.LanguageChanged += LanguageManager_LanguageChanged;
        }

        /// <summary>
        /// Icon is announced here because its getter reads ThemeManager.CurrentTheme each time it
        /// runs.
        /// </summary>
        private void OnThemeChanged(ProgramTheme CurrentTheme)
        {
            // Theme가 변경될 때 Icon 프로퍼티에 대한 PropertyChanged 이벤트 발생
            OnPropertyChanged(nameof(Icon));
        }
        /// <summary>
        /// Re-announces DisplayText, DeviceSetting and MatchName so their localized text is fetched
        /// again. Name is not re-read, so a placeholder stored by its setter keeps the language
        /// that was active when it was set.
        /// </summary>
        private void LanguageManager_LanguageChanged()
        {
            OnPropertyChanged(nameof(DisplayText));
            OnPropertyChanged(nameof(DeviceSetting));
            OnPropertyChanged(nameof(MatchName));
        }


        /// <summary>
        /// Changing the stage re-announces the properties that branch on Type or are refreshed with
        /// it. The equality check stops a repeated assignment of the same stage from raising
        /// events.
        /// </summary>
        public PairType Type {
            get => _type;
            set
            {
                if (_type != value)
                {
                    _type = value;
                    OnPropertyChanged(nameof(Type));
                    OnPropertyChanged(nameof(Name));
                    OnPropertyChanged(nameof(DisplayText));
                    OnPropertyChanged(nameof(SuccessText));
                    OnPropertyChanged(nameof(DeviceSetting));
                    OnPropertyChanged(nameof(WhitelistDevices));
                    OnPropertyChanged(nameof(MatchName));
                }
            }
        }

        public string Name {
            get => _name;
            set
            {
                if (_name != value)
                {
                    // A null or empty name is replaced by the localized no-device text before it
                    // is stored; for example, assigning "" stores the NoDeviceFound string, and
                    // DisplayText then shows that text instead of a blank line.
                    if(value == null || value == "")
                    {
                        value = LanguageManager.Instance["PairTypeName.NoDeviceFound"];
                    }
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                    OnPropertyChanged(nameof(DisplayText));
                    OnPropertyChanged(nameof(SuccessText));
                    OnPropertyChanged(nameof(DeviceSetting));
                    OnPropertyChanged(nameof(WhitelistDevices));
                    OnPropertyChanged(nameof(MatchName));
                    OnPropertyChanged(nameof(AlternativeName));
                }
            }
        }
        public bool NotDetected
        {
            get => _notDetected;
            set
            {
                // Of the getters shown, only DisplayText reads this flag: while Type is Identify,
                // it separates the scanning message from the no-device message.
                if (_notDetected != value)
                {
                    _notDetected = value;
                    OnPropertyChanged(nameof(NotDetected));
                    OnPropertyChanged(nameof(Name));
                    OnPropertyChanged(nameof(DisplayText));
                    OnPropertyChanged(nameof(SuccessText));
                    OnPropertyChanged(nameof(DeviceSetting));
                    OnPropertyChanged(nameof(WhitelistDevices));
                    OnPropertyChanged(nameof(MatchName));
                    OnPropertyChanged(nameof(AlternativeName));
                }
            }
        }
        public Cursor Cursor
        {
            get => _cursor;
            set
            {
                if (_cursor != value)
                {
                    _cursor = value;
                    OnPropertyChanged(nameof(Cursor));
                }
            }
        }
        public string BTAddress
        {
            get => _btAddress;
            set
            {
                // MatchName is re-announced because a null, empty or whitespace address makes it
                // return the no-device text whatever the Type.
                if (_btAddress != value)
                {
                    _btAddress = value;
                    OnPropertyChanged(nameof(BTAddress));
                    OnPropertyChanged(nameof(MatchName));
                }
            }
        }

        public ImageSource Icon {
            get {
                // Maps the current theme to a file-name suffix. Night, Aquatic and Dusk share the
                // white icon set, and Undefined or any unlisted value falls back to light.
                string theme;
                ProgramTheme CurTheme = ThemeManager.CurrentTheme;
                switch (CurTheme)
                {
                    case ProgramTheme.Light:
                        theme = "light";
                        break;
                    case ProgramTheme.Dark:
                        theme = "dark";
                        break;

                    case ProgramTheme.ContrastNight:
                    case ProgramTheme.ContrastAquatic:
                    case ProgramTheme.ContrastDusk:
                        theme = "white";
                        break;
                    case ProgramTheme.ContrastDesert:
                        theme = "desert";
                        break;

                    default:
                        theme = "light";
                        break;
                }
                // For example, IconBaseName "btdevices" under the Dark theme names the resource
                // btdevices_dark.png in the DeviceTypeIcon folder.
                string filename = "pack://application:,,,/Resources/image/DeviceTypeIcon/" + IconBaseName + "_" + theme + ".png";
                // A new BitmapImage is built on every read. Any exception while building it yields
                // null, which makes IsIcon false.
                try
                {
                    return new BitmapImage(new Uri(filename));
                }
                catch
                {
                    return null;
                }
            }
            // Assigning a different value raises change events for Icon and IsIcon, so bindings
            // run the getter above again.
            set {
                if(_icon != value)
                {
                    _icon = value;
                    OnPropertyChanged(nameof(Icon));
                    OnPropertyChanged(nameof(IsIcon));
                }
            }
        }

        public bool IsIcon
        {
            get {
                return Icon != null;
            }
        }

        /// <summary>
        /// Picks text by stage. Identify shows the scanning or the no-device text depending on
        /// NotDetected. Loading falls back to no-device when Name is null or empty. Fail inserts
        /// Name into the Failed format string. Both cancel stages show fixed text.
        /// </summary>
        public string DisplayText
        {
            get {
                if (Type == PairType.Identify && NotDetected == false)
                {
                    return LanguageManager.Instance["PairTypeName.DeviceScanningInProgress"];
                }
                if(Type == PairType.Identify && NotDetected == true)
                {
                    return LanguageManager.Instance["PairTypeName.NoDeviceFound"];
                }
                else if(Type == PairType.Loading)
                {
                    if(Name == null || Name == "")
                    {
                        return LanguageManager.Instance["PairTypeName.NoDeviceFound"];
                    }
                    else
                    {
                        return Name;
                    }
                }
                else if (Type == PairType.Fail)
                {
                    // Name fills the {0} slot of the localized format; with a format such as "{0}
                    // failed", Name "Mouse" gives "Mouse failed".
                    return string.Format(LanguageManager.Instance["PairTypeName.Failed"], Name);
                }
                else if (Type == PairType.Cancel)
                {
                    return LanguageManager.Instance["PairTypeName.Canceling"];
                }
                else if (Type == PairType.CancelEnd)
                {
                    return LanguageManager.Instance["PairTypeName.Cancelled"];
                }
                else
                {
                    // Success, Connected, Unpair and Unknown end up here. Only an empty string is
                    // replaced, so a Name that was never set returns null.
                    if(Name == "")
                    {
                        return LanguageManager.Instance["PairTypeName.NoDeviceFound"];
                    }
                    else
                    {
                        return Name;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike DisplayText, this first needs a usable BTAddress: a null, empty or whitespace
        /// address returns the no-device text for every stage.
        /// </summary>
        public string MatchName
        {
            get
            {
                // Treats a whitespace-only name as missing, which is stricter than the plain empty
                // checks in the other getters.
                bool HasName(string value) => !string.IsNullOrWhiteSpace(value);

                // 공통 상수
                var noDevice =     LanguageManager.Instance["PairTypeName.NoDeviceFound"];
                var matchFail =    LanguageManager.Instance["PairTypeName.MatchingFailed"];
                var cancelEnd =    LanguageManager.Instance["PairTypeName.Cancelled"];
                var connected =    LanguageManager.Instance["MatchingWindow.KnownDevices"];
                if (string.IsNullOrWhiteSpace(BTAddress))
                {
                    return noDevice;
                }
                switch (Type)
                {
                    case PairType.Identify:     // 스캔/유도 중
                    case PairType.Loading:
                        if (!HasName(Name)) {       
                            return noDevice;
                        }
                        return Name;

                    case PairType.Success:
                        if (!HasName(Name)) return noDevice;
                        return Name;

                    case PairType.Fail:         // 실패
                        return matchFail;

                    case PairType.Cancel:       // 취소
                    // While cancelling, the raw Name is shown, and null becomes an empty string
                    // rather than a placeholder.
                    return Name ?? string.Empty;

                    case PairType.CancelEnd:       // 취소완료
                        return cancelEnd;

                    // A connected entry without a usable name shows the known-devices label
                    // instead of the no-device text.
                    case PairType.Connected:    // 연결됨
                        if (!HasName(Name)) return connected;
                        return Name;


                    // Unpair and Unknown take this branch.
                    default:
                        return Name ?? string.Empty;
                }
            }

        }
        /// <summary>
        /// Returns an empty string for base names that DeviceKinds.IsInWhitelist rejects. Otherwise
        /// the Icon.DeviceType text comes before the device label: "btdevices" uses the Bluetooth
        /// key, and any other base name is looked up as TapToPairWindow.&lt;name&gt;.
        /// </summary>
        public string DeviceType {
            get {
                if (DeviceKinds.IsInWhitelist(IconBaseName) == false)
                {
                    return "";
                }

                return (LanguageManager.Instance["Icon.DeviceType"]) + ((IconBaseName == "btdevices") ? (LanguageManager.Instance["TapToPairWindow.Bluetooth"]) : (LanguageManager.Instance["TapToPairWindow." + IconBaseName]));

            }
        }

        /// <summary>
        /// Applies the same fallback as the Name setter, but at read time, so it also covers a Name
        /// that was never assigned.
        /// </summary>
        public string AlternativeName
        {
            get
            {
                if(Name != null && Name != "")
                {
                    return Name;
                }
                else
                {
                    return LanguageManager.Instance["PairTypeName.NoDeviceFound"];
                }
                
            }
        }

        /// <summary>
        /// Only the Success stage appends the localized success phrase after a space. Every other
        /// stage returns Name unchanged, including null.
        /// </summary>
        public string SuccessText
        {
            get
            {
                if (Type == PairType.Success)
                {
                    
                    return  Name + " " + LanguageManager.Instance["TapToPairWindow.MatchSuccessful"];
                }
                else
                {
                    return Name;
                }
            }
        }
        /// <summary>
        /// Uses the same whitelist gate as DeviceType. "btdevices" reads DeviceType.Devices and
        /// other base names read DeviceType.&lt;name&gt;, followed by a space and the Settings
        /// text.
        /// </summary>
        public string DeviceSetting
        {
            get {
                if (DeviceKinds.IsInWhitelist(IconBaseName) == false)
                {
                    return "";
                }
                return  ((IconBaseName == "btdevices") ? (LanguageManager.Instance["DeviceType.Devices"]) : (LanguageManager.Instance["DeviceType." + IconBaseName])) + " " + LanguageManager.Instance["DeviceType.Settings"];
            }
        }

        /// <summary>
        /// Collapsed rather than Hidden, so an element bound to this takes no layout space when its
        /// base name is not whitelisted.
        /// </summary>
        public Visibility WhitelistDevices
        {
            get
            {
                if (DeviceKinds.IsInWhitelist(IconBaseName) == false)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
            
        }



        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName would supply the property name when this is called without an argument,
        /// but every call here passes nameof. The null-conditional invoke makes a call with no
        /// subscribers do nothing.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    /// <summary>
    /// Plain data holder for DataReporting.BuildOutput, which reads only its Type.
    /// </summary>
    public class TempDevice
    {
        public string Name { get; set; }
        public string Addr { get; set; }
        public string Type { get; set; }
        public int SortKey { get; set; }
    }



    public static class DataReporting
    {
        /// <summary>
        /// Maps the codes "2", "1" and "3" to 0, 1 and 2. Any other value, including null, maps to
        /// 3, so each device yields exactly one digit.
        /// </summary>
        public static int DeviceType(string Type)
        {
            switch (Type)
            {
                case "2":
                    return 0;
                case "1":
                    return 1;
                case "3":
                    return 2;
                default:
                    return 3;
            }
        }
        /// <summary>
        /// Writes the list count and then one digit per device, in list order; for example, two
        /// devices with Type "1" and "3" give "2", then "1", then "2", producing "212".
        /// </summary>
        public static string BuildOutput(List<TempDevice> deviceList)
        {
            var sb = new StringBuilder();
            sb.Append(deviceList.Count);
            foreach (var d in deviceList)
                sb.Append(DataReporting.DeviceType(d.Type));

            return sb.ToString();
        }
    }

    /// <summary>
    /// Unpair and Unknown have no branch of their own in PairingItem and fall to the default cases
    /// of DisplayText and MatchName.
    /// </summary>
    public enum PairType
    {
        Identify = 0,           // 식별
        Loading = 1,            // 로딩
        Success = 2,            // 성공
        Fail = 3,               // 실패
        Connected = 4,          // 연결됨
        Cancel = 5,             // 취소
        CancelEnd = 6,          // 취소완료
        Unpair = 7,
        Unknown = 8,
    }
}
