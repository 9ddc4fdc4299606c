/*
 * Supplies a hub with the identity, properties and shortcuts of one module in a bay, and keeps
 * them in step with what the module manager reports. OnCreate stores the bay index, subscribes to
 * the manager's property and status events, and queues a thread-pool read. Each later property
 * change that carries a change set queues the same read. The read builds a fresh CE_Properties
 * from the manager's properties and the first USB details entry; only when it differs from the
 * current snapshot does it replace the snapshot and raise BasicDataChanged and CustomDataChanged.
 * Firmware requests raise their failed or cancelled events at once, and OnDestroy relies on the
 * manager that OnCreate set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Reflection;
using System.Threading;
using Trimble.Empower.Common;
using Trimble.Empower.Hub.SDK;
using Trimble.Empower.Manager;

namespace Alledex.Orion.CE
{
    public class CE_ContentProvider : IEmpowerContentProvider, IDisposable
    {
        /// <summary>
        /// These static fields are read from the resource strings when the class is first used, and
        /// serve as fallbacks wherever a property is absent.
        /// </summary>
        private static string DefaultSerialNumberValue = CE_AppRes.Strings.DefaultUnknownValue;
        private static string DefaultRadioPortValue = CE_AppRes.Strings.DefaultUnknownValue;
        private static string DefaultDescriptionValue = CE_AppRes.Strings.PropDescriptionValue;

        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const string PropProductName = "Product";
        private const string PropFirmwareVersionName = "FirmwareVersion";
        private const string PropRadioPortName = "ORION CE Module Port";
        private const string PropDescriptionName = "Description";
        private const string PropResOneUri = @"Resource.1.Uri";

        private const string ManufacturerValue = "Sample Instruments Corp.";
        private const string DefaultProductValue = "ORION® CE Radio";
        private const string DefaultFirmwareVersionValue = "";

        /// <summary>
        /// Holds uint.MaxValue until OnCreate stores the bay index that every manager query uses.
        /// </summary>
        private uint _moduleBayIndex = uint.MaxValue;
        private ModuleManager _moduleManager;
        private string _manufacturer = ManufacturerValue;
        private Image _productImage = new Bitmap(Properties.Resources.Logo);
        /// <summary>
        /// Filled in the constructor; DefaultShortcuts wraps this list in a new read-only view on
        /// each get, so callers cannot add to it.
        /// </summary>
        private IList<DefaultShortcut> _defaultShortcuts = new List<DefaultShortcut>();

        private const int _moduleVendorID = 0x09a6;		// Vendor ID
        private const int _moduleProductID = 0x0705;		// CE Radio's Product ID

        /// <summary>
        /// Snapshot of the values shown to the hub; the copy constructor lets a freshly extracted
        /// set be stored as a separate instance from the one ExtractProperties built.
        /// </summary>
        public class CE_Properties
        {
            public string _productName;
            public string _moduleFirmwareVersion;
            public string _moduleSerialNumber;
            public string _CE_ComPort;
            public string _description;

            public CE_Properties()
            { }

            // Copy Constructor
            public CE_Properties(CE_Properties old)
            {
                _productName = old._productName;
                _moduleFirmwareVersion = old._moduleFirmwareVersion;
                _moduleSerialNumber = old._moduleSerialNumber;
                _CE_ComPort = old._CE_ComPort;
                _description = old._description;
            }
        }

        /// <summary>
        /// Not null after construction, since the constructor calls SetPropertiesToDefaultValues;
        /// the property getters and CompareProperties depend on that. Pool threads replace it after
        /// a read, while a reset overwrites its fields in place.
        /// </summary>
        public CE_Properties _CE_Properties = null;

        /// <summary>
        /// Latest detailed state reported through StatusChanged, starting at None.
        /// </summary>
        private ModuleStatus.DetailedState _detailedState = ModuleStatus.DetailedState.None;
        
        public CE_ContentProvider()
        {
            Logger.Debug("CE_ContentProvider constructor");

            // Defaults are set here so the getters return usable values before the first read
            // completes.
            SetPropertiesToDefaultValues();

            Icon shortcutIcon = Properties.Resources.ieIcon;
            _defaultShortcuts.Add(new DefaultShortcut("ORION Mobile Read", @"https://mobileread.example", null, shortcutIcon));
            _defaultShortcuts.Add(new DefaultShortcut("Sample Instruments Tech Support", @"https://support.example/contact-us/", null, shortcutIcon));
        }

        #region Interface Implementation

        public event Action UnrecoverableErrorOccurred;

        public event Action<NotificationCategory, string> NotifyUser;

        public event Action ModuleFirmwareUpdateCheckStarted;

        public event Action<string> ModuleFirmwareUpdateCheckCompleted;

        public event Action ModuleFirmwareDownloadVersionUnavailable;

        public event Action ModuleFirmwareDownloadStarted;

        public event Action<int> ModuleFirmwareDownloadProgress;

        public event Action<string> ModuleFirmwareDownloadCompleted;

        public event Action ModuleFirmwareInstallStarted;

        public event Action<int, string> ModuleFirmwareInstallProgress;

        public event Action ModuleFirmwareInstallCompleted;

        /// <summary>
        /// These getters read the current snapshot, so once BasicDataChanged fires they return the
        /// new values.
        /// </summary>
        public string ProductName => _CE_Properties._productName;

        public string ModuleFirmwareVersion => _CE_Properties._moduleFirmwareVersion;

        public string ModuleSerialNumber => _CE_Properties._moduleSerialNumber;

        /// <summary>
        /// Reports no update flags; the firmware methods below perform no update.
        /// </summary>
        public ModuleFirmwareUpdateFlagsType ModuleFirmwareUpdateFlags => ModuleFirmwareUpdateFlagsType.None;

        public string Manufacturer => _manufacturer;

        public Image ProductImage => _productImage;

        public uint ModuleVendorID => _moduleVendorID;

        public uint ModuleProductID => _moduleProductID;

        public event Action<string> NewModuleFirmwareAvailable;

        public IReadOnlyCollection<DefaultShortcut> DefaultShortcuts => new ReadOnlyCollection<DefaultShortcut>(_defaultShortcuts);

        public event Action ModuleFirmwareUpdateCheckFailed;

        public event Action ModuleFirmwareDownloadFailed;

        public event Action ModuleFirmwareInstallFailed;

        public event Action ModuleFirmwareInstallCancelled;

        public event Action ModuleFirmwareDownloadCancelled;

        public event Action BasicDataChanged;

        public event Action<IReadOnlyCollection<CustomData>> CustomDataChanged;
        #endregion

        /// <summary>
        /// Subscribes before queuing the first read, so a change that arrives while that read runs
        /// still queues another read. The read runs on the thread pool, so OnCreate returns without
        /// waiting on the manager.
        /// </summary>
        public void OnCreate(uint moduleBayIndex)
        {
            _moduleBayIndex = moduleBayIndex;
            _moduleManager = ModuleManager.Instance;
            _moduleManager.PropertiesChanged += new PropertiesChangeEventHandler(_moduleManager_PropertiesChanged);
            _moduleManager.StatusChanged += new StatusChangedEventHandler(_moduleManager_StatusChanged);

            ThreadPool.QueueUserWorkItem(c =>
            {
                OnCreated();
            });
        }

        private void _moduleManager_StatusChanged(object sender, StatusChangedEventArgs eventArgs)
        {
            Logger.DebugFormat("StatusChanged: {0}", eventArgs.Status.DetailedState.ToString());
            _detailedState = eventArgs.Status.DetailedState;
        }

        /// <summary>
        /// A null change set is a reset: the snapshot is overwritten with defaults on the calling
        /// thread and no event is raised. Any non-null set, even an empty one, queues a full
        /// re-read.
        /// </summary>
        void _moduleManager_PropertiesChanged(object sender, PropertiesChangeEventArgs eventArgs)
        {
            if (eventArgs.KeyValuePairChanges == null)
            {
                Logger.Debug("PropertiesChanged: reset to default values");
                SetPropertiesToDefaultValues();
            }
            else
            {
                Logger.Debug("PropertiesChanged --> starting work thread");
                ThreadPool.QueueUserWorkItem(c =>
                {
                    PropertiesChanged();
                });
            }
        }

        public void OnDestroy()
        {
            // Removing a new delegate over the same handler and instance matches the one added in
            // OnCreate, because delegates compare by target and method. A pool read still pending
            // after the manager is cleared would throw on null, and that exception is logged.
            _moduleManager.PropertiesChanged -= new PropertiesChangeEventHandler(_moduleManager_PropertiesChanged);
            _moduleManager.StatusChanged -= new StatusChangedEventHandler(_moduleManager_StatusChanged);
            _moduleManager = null;
        }

        /// <summary>
        /// Reports failure at once without any check. The download and install starts do the same,
        /// and the cancel methods only raise their cancelled events.
        /// </summary>
        public void StartModuleFirmwareUpdateCheck()
        {
            ModuleFirmwareUpdateCheckFailed?.Invoke();
        }

        public void StartModuleFirmwareDownload(string version)
        {
            ModuleFirmwareDownloadFailed?.Invoke();
        }

        public void CancelModuleFirmwareDownload()
        {
            ModuleFirmwareDownloadCancelled?.Invoke();
        }

        public void StartModuleFirmwareInstall(string version)
        {
            ModuleFirmwareInstallFailed?.Invoke();
        }

        public void CancelModuleFirmwareInstall()
        {
            ModuleFirmwareInstallCancelled?.Invoke();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Performs the first read. Any exception, including one from an empty USB details list, is
        /// logged and dropped, so the earlier snapshot stays and no events are raised.
        /// </summary>
        private void OnCreated()
        {
            try
            {
                Logger.Debug("OnCreated worker thread");

                IModuleStatus status = _moduleManager.GetModuleStatus(_moduleBayIndex);
                Dictionary<string, string> modulePropertiesKvp = _moduleManager.GetProperties(_moduleBayIndex);

                CE_Properties thisCE_Props;
                ExtractProperties(status, modulePropertiesKvp, out thisCE_Props);

                // Events fire only when a field differs, so repeated notifications with the same
                // values publish nothing. For example, a firmware version that changes from "" to
                // a new string publishes both events.
                if (!CompareProperties(thisCE_Props, _CE_Properties))
                {
                    _CE_Properties = new CE_Properties(thisCE_Props);
                    PublishBasicData();
                    PublishCustomData();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("OnCreated thread error: " + ex.Message);
            }

            Logger.Debug("OnCreated worker thread exit");
        }

        /// <summary>
        /// Runs the same steps as OnCreated for each later change notification. Two of these reads
        /// can run at once on separate pool threads.
        /// </summary>
        private void PropertiesChanged()
        {
            // Process PropertiesChange event
            try
            {
                Logger.Debug("PropertiesChanged worker thread");

                IModuleStatus status = _moduleManager.GetModuleStatus(_moduleBayIndex);
                Dictionary<string, string> modulePropertiesKvp = _moduleManager.GetProperties(_moduleBayIndex);

                CE_Properties thisCE_Props;
                ExtractProperties(status, modulePropertiesKvp, out thisCE_Props);

                if (!CompareProperties(thisCE_Props, _CE_Properties))
                {
                    _CE_Properties = new CE_Properties(thisCE_Props);
                    PublishBasicData();
                    PublishCustomData();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("PropertiesChanged thread error: " + ex.Message);
            }

            Logger.Debug("PropertiesChanged worker thread exit");
        }

        /// <summary>
        /// Compares the five fields with string ==, which is ordinal and case-sensitive and treats
        /// two nulls as equal. propB is the current snapshot in every call.
        /// </summary>
        private bool CompareProperties(CE_Properties propA, CE_Properties propB)
        {
            bool areEqual = false;

            if ((propA._CE_ComPort == propB._CE_ComPort)
                && (propA._description == propB._description)
                && (propA._moduleFirmwareVersion == propB._moduleFirmwareVersion)
                && (propA._moduleSerialNumber == propB._moduleSerialNumber)
                && (propA._productName == propB._productName))
            {
                areEqual = true;
            }

            return areEqual;
        }

        /// <summary>
        /// Creates the snapshot only if it is absent; otherwise it overwrites the fields in place,
        /// so any holder of that reference sees the defaults.
        /// </summary>
        public void SetPropertiesToDefaultValues()
        {
            if (_CE_Properties == null)
            {
                _CE_Properties = new CE_Properties();
            }

            _CE_Properties._productName = DefaultProductValue;
            _CE_Properties._moduleFirmwareVersion = DefaultFirmwareVersionValue;
            _CE_Properties._moduleSerialNumber = DefaultSerialNumberValue;
            _CE_Properties._CE_ComPort = DefaultRadioPortValue;
            _CE_Properties._description = DefaultDescriptionValue;
        }

        /// <summary>
        /// A miss in TryGetValue sets the out field to null, so the following assignment is what
        /// puts the default in place.
        /// </summary>
        private void ExtractProperties(IModuleStatus s, Dictionary<string, string> modProperties, out CE_Properties CE_Props)
        {
            CE_Props = new CE_Properties();

            if (!modProperties.TryGetValue(PropProductName, out CE_Props._productName))
                CE_Props._productName = DefaultProductValue;

            if (!modProperties.TryGetValue(PropDescriptionName, out CE_Props._description))
                CE_Props._description = DefaultDescriptionValue;

            if (!modProperties.TryGetValue(PropFirmwareVersionName, out CE_Props._moduleFirmwareVersion))
                CE_Props._moduleFirmwareVersion = DefaultFirmwareVersionValue;

            // The resource URI key takes precedence over the port name key, and the default
            // applies only when both keys are missing. For example, with only "ORION CE Module
            // Port" = "COM5" present, the port becomes COM5.
            if (!modProperties.TryGetValue(PropResOneUri, out CE_Props._CE_ComPort))
            {
                if (!modProperties.TryGetValue(PropRadioPortName, out CE_Props._CE_ComPort))
                    CE_Props._CE_ComPort = DefaultRadioPortValue;

            }

            // The serial number comes from the first USB entry, not from the dictionary, so no
            // default applies here. An empty list throws, and the caller logs the exception.
            List<IModuleUsbDetails> usbCol = s.UsbDetails;
            CE_Props._moduleSerialNumber = usbCol[0].SerialNumber;
        }

        /// <summary>
        /// Formats the port through the resource format string and publishes it with the
        /// description as two static entries. The log line reads index 1, which is the port entry.
        /// </summary>
        private void PublishCustomData()
        {
            var comPortValueStr = string.Format(CE_AppRes.Strings.CE_RadioPortValue, _CE_Properties._CE_ComPort);

            var customData = new List<CustomData>
            {
                new CustomData(CustomData.CustomDataType.Static, PropDescriptionName, _CE_Properties._description),
                new CustomData(CustomData.CustomDataType.Static, "Serial Port List", comPortValueStr)
            };

            Logger.DebugFormat("Publishing new custom properties {0}", customData[1].Value);

            CustomDataChanged?.Invoke(customData);
        }

        /// <summary>
        /// The event carries no data; subscribers read the new values through the getters.
        /// </summary>
        private void PublishBasicData()
        {
            Logger.Debug("Publishing new basic properties");
            BasicDataChanged?.Invoke();
        }

    }
}
