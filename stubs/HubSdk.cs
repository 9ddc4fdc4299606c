// Stand-in for the Empower Hub SDK (Trimble.Empower.Hub.SDK): the types through which the Hub and a
// module's content provider talk, with only the members that the plug-in and its host call.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Trimble.Empower.Hub.SDK
{
    public enum NotificationCategory { }

    public enum ModuleFirmwareUpdateFlagsType { None }

    public class DefaultShortcut
    {
        public DefaultShortcut(string name, string target, string arguments, Icon icon)
        {
            Name = name;
            Target = target;
            Icon = icon;
        }

        public string Name { get; }
        public string Target { get; }
        public Icon Icon { get; }
    }

    public class CustomData
    {
        public enum CustomDataType { Static }

        public CustomData(CustomDataType type, string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    /// <summary>What the Hub asks of the plug-in that shows a module bay.</summary>
    public interface IEmpowerContentProvider
    {
        string Manufacturer { get; }
        string ProductName { get; }
        Image ProductImage { get; }
        uint ModuleVendorID { get; }
        uint ModuleProductID { get; }
        IReadOnlyCollection<DefaultShortcut> DefaultShortcuts { get; }
        string ModuleFirmwareVersion { get; }
        string ModuleSerialNumber { get; }

        event Action BasicDataChanged;
        event Action<IReadOnlyCollection<CustomData>> CustomDataChanged;
        event Action ModuleFirmwareUpdateCheckFailed;
        event Action ModuleFirmwareDownloadFailed;
        event Action ModuleFirmwareDownloadCancelled;
        event Action ModuleFirmwareInstallFailed;
        event Action ModuleFirmwareInstallCancelled;

        void OnCreate(uint moduleBayIndex);
        void OnDestroy();
        void StartModuleFirmwareUpdateCheck();
        void StartModuleFirmwareDownload(string version);
        void CancelModuleFirmwareDownload();
        void StartModuleFirmwareInstall(string version);
        void CancelModuleFirmwareInstall();
    }
}
