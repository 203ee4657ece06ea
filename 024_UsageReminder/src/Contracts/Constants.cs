using System;
using System.IO;

namespace Contracts
{
    /// <summary>The usage reminder contract; its names stand in UsageReminder.Constants.</summary>
    public static class UsageReminderContract
    {
    }
}

namespace UsageReminder
{
    /// <summary>
    /// The names the usage reminder keeps its state under (registry containers given by full name, under HKCU unless
    /// said), the message ids of its toasts, the files it reads and the cloud setting keys.
    /// </summary>
    public static class Constants
    {
        private static readonly string ProgramData = Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Registry.
        public const string AddinRegistryRoot = @"HKEY_CURRENT_USER\Software\Evritra\Vantage\Addins";
        public const string RegistryRoot = @"HKEY_CURRENT_USER\Software\Evritra\ImController\Plugins";
        public const string ADRegistryRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Evritra\Companion\UsageReminder";
        public const string EvritraADRegistrySubKey = @"SOFTWARE\Policies\Evritra\Companion";
        public const string OOBEPlugInVersionRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\ImController\Plugins\EvritraOOBEPlugin";
        public const string EvritraCompanionAppAddin = "EvritraCompanionAppAddin";
        public const string EvritraCompanionAppPlugin = "EvritraCompanionAppPlugin";
        public const string UsageReminder = "UsageReminder";
        public const string WarrantyNotification = "WarrantyNotification";
        public const string SystemUpdate = "SystemUpdate";
        public const string Privacy = "Privacy";
        public const string GarneVel = "GarneVel";
        public const string DravaVel = "DravaVel";
        public const string EvritraSweepstakes = "EvritraSweepstakes";
        public const string DeviceRefresh = "DeviceRefresh";
        public const string AlexaNotification = "AlexaNotification";
        public const string AlexaRegistryKey = "Alexa";
        public const string CompendiumArticleNotification = "CompendiumArticleNotification";

        // Registry values.
        public const string DisplayCount = "DisplayCount";
        public const string IsFirstTimeLaunched = "IsFirstTimeLaunched";
        public const string RegistryLastAppLaunchDate = "LastAppLaunchDate";
        public const string EvritraComanionAppPlugInFirstRunDate = "PlugInFirstRunDate";
        public const string WarrantyExpirationDate = "WarrantyExpirationDate";
        public const string WarrantyLastDisplayDate = "WarrantyLastDisplayDate";
        public const string WarrantyLastDisplayInterval = "WarrantyLastDisplayInterval";
        public const string WarrantyCheckNotSupported = "WarrantyCheckNotSupported";
        public const string isWarrantyExtended = "IsWarrantyExtended";
        public const string SystemUpdateNotifiedDate = "SystemUpdateNotifiedDate";
        public const string SystemUpdateNotifiedCount = "SystemUpdateNotifiedCount";
        public const string PrivacyBreachAccountNotifiedDate = "PrivacyBreachAccountNotifiedDate";
        public const string PrivacyCalculateNotifiedDate = "PrivacyCalculateNotifiedDate";
        public const string PrivacyPasswordNotifiedDate = "PrivacyPasswordNotifiedDate";
        public const string PrivacyTakingControlNotifiedDate = "PrivacyTakingControlNotifiedDate";
        public const string PrivacyTrackingToolNotifiedDate = "PrivacyTrackingToolNotifiedDate";
        public const string PrivacyBreachReminderLaterCount = "PrivacyBreachReminderLaterCount";
        public const string PrivacyCalculateReminderLaterCount = "PrivacyCalculateReminderLaterCount";
        public const string PrivacyPasswordReminderLaterCount = "PrivacyPasswordReminderLaterCount";
        public const string PrivacyTrackerReminderLaterCount = "PrivacyTrackerReminderLaterCount";
        public const string DravaVelLoginValue = "DravaVelLogin";
        public const string DravaVelNotifiedDate = "DravaVelNotifiedDate";
        public const string DravaVelFirstTimeNotifiedDate = "DravaVelFirstTimeNotifiedDate";
        public const string DravaVelNotificationCount = "DravaVelNotificationCount";
        public const string EvritraSweepstakesStartofMonthNotifiedDate = "SweepstakesStartOfMonthNotifiedDate";
        public const string EvritraSweepstakesEndofMonthNotifiedDate = "SweepstakesEndOfMonthNotifiedDate";
        public const string IsDeviceRefreshNotified = "IsDeviceRefreshNotified";
        public const string AlexaLastToastedDate = "AlexaLastToastedDate";
        public const string CompendiumArticleNotifiedDate = "CompendiumArticleNotifiedDate";

        // Formats and thresholds.
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        public const string WarrantyDateFormat = "yyyy-MM-dd";
        public const string DeviceRefreshDateFormat = "yyyyMMdd";
        public const int FirstMessageFrequency = 3;
        public const int InactiveThrosholdFrequency = 7;
        public const int DeviceRefreshAge = 36;

        // Messages (toasts queued to the messaging addin) and the features they point at.
        public const string TryHardwareScanMessageId = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A11";
        public const string CheckForSystemUpdatesMessageId = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A12";
        public const string CheckWhatsNewMessageId = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A13";
        public const string CheckArticlesMessageId = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A14";
        public const string WarrantyMessageId = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A15";
        public const string SystemUpdateDisableMessageID = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A16";
        public const string DravaVelLoginMessageID = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A17";
        public const string DravaVelMessageId = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A18";
        public const string CompendiumArticleMessageId = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A19";
        public const string AlexaMessageGuid = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A1A";
        public const string AlexaMessageGuid_GB = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A1B";
        public const string DeviceRefreshMessageId = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A1C";
        public const string EvritraSweepstakesStartOfMonthMessageId = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A1D";
        public const string EvritraSweepstakesEndOfMonthMessageId = "0D6C8E4A-5B7F-4C1D-9E2A-1F3B6C8D0A1E";
        public const string WarrantyFeatureId = "Warranty";
        public const string WhatsNewFeatureId = "WhatsNew";
        public const string SystemUpdateFeatureID = "SystemUpdate";
        public const string DravaVelFeatureID = "DravaVel";
        public const string DeviceRefreshFeatureId = "DeviceRefresh";
        public const string EvritraSweepstakesFeatureId = "Sweepstakes";

        // Apps, tags and sign-in.
        public const string CompanionPackageName = "E046963F.EvritraCompanion";
        public const string DravaVelPackageName = "E046963F.DravaVel";
        public const string GarneVelAppID = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        public const string IsMsCiRequiredKey = "IsMsCiRequired";
        public const string SystemPreloadSignatureTag = "SystemPreloadSignature";

        // Cloud setting keys.
        public const string WarrantyIntervalsKey = "WarrantyIntervals";
        public const string DravaVelNotificationSetting = "DravaVelNotification";
        public const string EvritraSweepstakesNotificationSetting = "SweepstakesNotification";
        public const string AlexaMessageFrequency = "AlexaMessageFrequency";
        public const string AlexaToastMessageGapInDays = "AlexaToastMessageGapInDays";
        public const string AlexaTargetedCountries = "AlexaTargetedCountries";
        public const string AlexaTargetedLanguages = "AlexaTargetedLanguages";
        public const string AlexaTargetedSystems = "AlexaTargetedSystems";
        public const string AlexaTargetedBIOS = "AlexaTargetedBIOS";
        public const string AlexaSupportedOSVersion = "AlexaSupportedOSVersion";
        public const string AlexaTargedDrivers = "AlexaTargetedDrivers";
        public const string DeviceRefreshPreloadDate = "DeviceRefreshPreloadDate";

        // Content (compendium) subscription.
        public const string EvritraExclusiveBlogId = "evritra-exclusive";
        public const string ArticleContentTypeId = "article";
        public const string LocalizedArticleContentTypeId = "localized-article";
        public const string CategoryMetadataContentTypeId = "category-metadata";
        public const string CompendiumPublisherId = "evritra";
        public const string DeviceSpecificContentCategoryId = "device-specific";
        public const bool UseNativeLanguageSupport = true;
        public const string EnglishLanguageId = "en";
        public const string FrenchLanguageId = "fr";
        public const string GermanLanguageId = "de";
        public const string JapaneseLanguageId = "ja";
        public const string RussianLanguageId = "ru";
        public const string SimplifiedChineseLanguageId = "zh-hans";
        public const string SpanishLanguageId = "es";

        // Files.
        public static readonly string MachineInformation = Path.Combine(ProgramData, "Evritra", "ImController", "shared", "MachineInformation.xml");
        public static readonly string AppsAndTags = Path.Combine(ProgramData, "Evritra", "ImController", "shared", "AppsAndTags.xml");
        public static readonly string AppLocalState = Path.Combine(LocalAppData, "Packages", GarneVelAppID, "LocalState");
        public static readonly string AppState = Path.Combine(AppLocalState, "AppState.xml");
        public static readonly string DravaVelAppLocalState = Path.Combine(LocalAppData, "Packages", "E046963F.DravaVel_k1h2ywk1493x8", "LocalState");
        public static readonly string DravaVelUserSettingspath = Path.Combine(DravaVelAppLocalState, "UserSettings.xml");
        public static readonly string VantageLogFolder = Path.Combine(ProgramData, "Evritra", "Vantage", "Logs");
        public static readonly string EvritraAuthenticationDllPath = Path.Combine(ProgramData, "Evritra", "ImController", "Plugins", "EvritraAuthentication.dll");
        public const string PrivacyScanFile = @"Evritra\Privacy\ScanResult.json";
    }
}
