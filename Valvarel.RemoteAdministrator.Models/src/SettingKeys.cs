/*
 * String keys for settings, each a const that holds its own identifier through nameof, except
 * DatabaseVersion. The values are fixed at compile time, so they can serve as switch case labels
 * and attribute arguments. The class holds no state and has no methods; blank lines only group
 * related keys.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    /// <summary>
    /// Because these are const, each value is copied at compile time into every assembly that uses
    /// it, so a changed value reaches other assemblies only after they are rebuilt.
    /// </summary>
    public static class SettingKeys
    {
        /// <summary>
        /// nameof yields the bare identifier, so NodeUuid holds "NodeUuid"; renaming a member also
        /// changes its key text, and anything saved earlier under the old text no longer matches.
        /// </summary>
        public const string NodeUuid = nameof(NodeUuid);
        public const string NodeSecret = nameof(NodeSecret);
        public const string ParentNodeHostAddress = nameof(ParentNodeHostAddress);
        public const string ParentNodeSecret = nameof(ParentNodeSecret);
        public const string ExcludedExtensions = nameof(ExcludedExtensions);
        public const string ExcludedPaths = nameof(ExcludedPaths);
        public const string ExcludedWindowsProcesses = nameof(ExcludedWindowsProcesses);
        public const string ExcludedLinuxProcesses = nameof(ExcludedLinuxProcesses);
        public const string MaxFileSizeForScanning = nameof(MaxFileSizeForScanning);
        public const string UpdateSettings = nameof(UpdateSettings);
        public const string ClientUninstallPassword = nameof(ClientUninstallPassword);
        public const string AskBeforeDownloadUpdate = nameof(AskBeforeDownloadUpdate);
        public const string UpdateModuleAuto = nameof(UpdateModuleAuto);
        public const string UpdateModuleServer = nameof(UpdateModuleServer);
        public const string UpdateModuleUsername = nameof(UpdateModuleUsername);
        public const string UpdateModulePassword = nameof(UpdateModulePassword);
        public const string AllowAutoUpdate = nameof(AllowAutoUpdate);
        public const string AutoUpdatePeriod = nameof(AutoUpdatePeriod);
        public const string CloseNotifications = nameof(CloseNotifications);
        public const string ThreatDetectionAction = nameof(ThreatDetectionAction);

        public const string RealTimeAtStart = nameof(RealTimeAtStart);
        public const string AutoScanUsb = nameof(AutoScanUsb);

        public const string SystemProtectionActive = nameof(SystemProtectionActive);
        public const string WebProtectionActive = nameof(WebProtectionActive);
        public const string FirewallActive = nameof(FirewallActive);
        public const string EmailProtectionActive = nameof(EmailProtectionActive);

        public const string LicenseKey = nameof(LicenseKey);
        public const string LicenseActivationTime = nameof(LicenseActivationTime);
        public const string LicenseExpireTime = nameof(LicenseExpireTime);
        public const string LicenseCloudScanType = nameof(LicenseCloudScanType);

        public const string TotalLicenseCount = nameof(TotalLicenseCount);
        public const string UsedLicenseCount = nameof(UsedLicenseCount);
        public const string AvailableLicenseCount = nameof(AvailableLicenseCount);
        public const string OfflineLicense = nameof(OfflineLicense);

        public const string LicenseAppType = nameof(LicenseAppType);

        public const string CloudScanHashMB = nameof(CloudScanHashMB);
        public const string CloudScanFileMB = nameof(CloudScanFileMB);

        public const string BlackList = nameof(BlackList);
        public const string WhiteList = nameof(WhiteList);

        public const string TimerDuties = nameof(TimerDuties);
        public const string FileTypeToScan = nameof(FileTypeToScan);

        public const string UpdateServers = nameof(UpdateServers);

        public const string SystemTrayTimerCountLimit = nameof(SystemTrayTimerCountLimit);

        public const string RemovableMediaScanType = nameof(RemovableMediaScanType);

        public const string DashboardLastThirtyDays = nameof(DashboardLastThirtyDays);

        public const string MailInformation = nameof(MailInformation);

        public const string TrustedUsbList = nameof(TrustedUsbList);
        public const string ExternalBlackList = nameof(ExternalBlackList);
        public const string EnableDeviceControl = nameof(EnableDeviceControl);

        public const string MaximumLocationHistory = nameof(MaximumLocationHistory);

        public const string RegisterMobileLink = nameof(RegisterMobileLink);

        public const string ApplicationForMobiles = nameof(ApplicationForMobiles);

        public const string MaxDayForNotConnectedDevicesToDelete = nameof(MaxDayForNotConnectedDevicesToDelete);
        public const string MaxInactivityDays = nameof(MaxInactivityDays);

        public const string OnlyUserRegisterDevice = nameof(OnlyUserRegisterDevice);

        public const string CloudScanEnable = nameof(CloudScanEnable);

        public const string MaxDeviceRegistrationRight = nameof(MaxDeviceRegistrationRight);

        public const string IpBasedAuthEnabled = nameof(IpBasedAuthEnabled);
        public const string MaxFailedLoginAttemptsEnableCaptcha = nameof(MaxFailedLoginAttemptsEnableCaptcha);
        public const string MaxFailedLoginAttemptsEnable = nameof(MaxFailedLoginAttemptsEnable);
        public const string MaxFailedLoginAttempts = nameof(MaxFailedLoginAttempts);
        public const string MaxFailedLoginAttemptsCaptcha = nameof(MaxFailedLoginAttemptsCaptcha);

        public const string SyslogLogSourceIdentifler = nameof(SyslogLogSourceIdentifler);
        
        public const string DatabaseCleanup = nameof(DatabaseCleanup);

        public const string DoesHaveLocalUpdate = nameof(DoesHaveLocalUpdate);
        public const string RemoteTitleAndColor = nameof(RemoteTitleAndColor);

        public const string ClientCommunicationVersion = nameof(ClientCommunicationVersion);

        public const string IsArchiveScanEnabled = nameof(IsArchiveScanEnabled);
        
        public const string FirewallRules = nameof(FirewallRules);

        public const string ReportTemplates = nameof(ReportTemplates);

        /// <summary>
        /// This is the only key whose text differs from its member name: DatabaseVersion holds
        /// "DbVersion", so renaming the member leaves the key unchanged.
        /// </summary>
        public const string DatabaseVersion = "DbVersion";

        public const string ProxyInformation = nameof(ProxyInformation);

        public const string ClientRestrictionPassword = nameof(ClientRestrictionPassword);

        public const string ClientRestrictionPasswordPlaces = nameof(ClientRestrictionPasswordPlaces);

        public const string QDelInterval = nameof(QDelInterval);

        public const string AutomaticSuperAgent = nameof(AutomaticSuperAgent);

        public const string IsOutOfOfficeEnabled = nameof(IsOutOfOfficeEnabled);
        public const string IsAssignToUserEnabled = nameof(IsAssignToUserEnabled);

        public const string ProtectionType = nameof(ProtectionType);

        public const string DefaultExternalMediaType = nameof(DefaultExternalMediaType);

        public const string CustomSandboxUrl = nameof(CustomSandboxUrl);

        public const string ScheduledTasks = nameof(ScheduledTasks);

        public const string RequestSyncTimeInterval = nameof(RequestSyncTimeInterval);

        public const string RemoteCheckRequestTimeInterval = nameof(RemoteCheckRequestTimeInterval);
        public const string MinDevicesForAutoSuperAgent = nameof(MinDevicesForAutoSuperAgent);
        public const string MaxAutoSuperAgents = nameof(MaxAutoSuperAgents);

        /// <summary>
        /// The space after nameof does not change the result, so the key is
        /// "UpdateServerSchedulable".
        /// </summary>
        public const string UpdateServerSchedulable = nameof (UpdateServerSchedulable);

        public const string LogInformation = nameof(LogInformation);
        public const string RealtimeProtectionActive = nameof(RealtimeProtectionActive);
        public const string PasswordPolicySettings = nameof(PasswordPolicySettings);
        public const string LoginRestrictionSettings = nameof(LoginRestrictionSettings);
    }
}
