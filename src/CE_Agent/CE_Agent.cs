using Empower.Module.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using Trimble.Empower.Agent;
using Trimble.Empower.Common;
using Mono.Options;
using System.Threading;
using RegistryUtils;


namespace CE_Agent
{
    /// <summary>
    /// Claims the module through AgentAdapter, watches the registry for the radio's COM port name,
    /// and exports that name as module properties until the module is detached.
    /// </summary>
    public class CE_AgentClass
    {
        private const string RadioPortNameLabel    = "Radio Com Port";
        private const string PropProductName       = "Product";
        private const string PropDescriptionName   = "Description";
        private const string PropClassName         = "Class";
        private const string PropCapabilityName    = "Capability";
        private const string PropResourcesName     = "Resources";
        private const string PropResOneName        = "Resource.1.Name";
        private const string PropResOneType        = "Resource.1.Type";
        private const string PropResOneUri         = "Resource.1.Uri";
        private const string PropResOneState       = "Resource.1.State";

        private const string FirmwareVersionName = "FirmwareVersion";

        private const string PropProductValue = "ORION® CE Receiver";
        /// <summary>
        /// Static initializers run once, when the type is first used, so the text comes from the UI
        /// culture current at that moment.
        /// </summary>
        private static string PropDescriptionValue = CE_AppRes.Strings.PropDescriptionValue;
        private const string PropClassValue = "Radio";
        private const string PropCapabilityValue = "Radio";
        private const string PropResourcesValue = "1";
        private const string PropResOneNameValue = "Radio";
        private const string PropResOneTypeValue = "0";
        private const string PropResOneStateValue = "Active";

        /// <summary>
        /// These defaults are exported until the registry yields a port name; nothing in this class
        /// changes RadioFirmwareVersion afterwards.
        /// </summary>
        private static string FirmwareVersionDefault = CE_AppRes.Strings.DefaultUnavailableValue;
        private static string RadioPortNameDefault = CE_AppRes.Strings.DefaultUnknownValue;

        private const string NameOfLogFile = @"CE_Agent-log.txt";
        private const string PathToLogFile = @"%ProgramData%\Trimble\EMPOWER\Modules\ALLEDEX\Logs";
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Maps a supported VID/PID pair to the embedded XML resource that is sent when claiming
        /// the module.
        /// </summary>
        public struct VidPidMap
        {
            public int VID;
            public int PID;
            public string xmlFile;
        }

        AgentAdapter ModManAgent = null;
        /// <summary>
        /// Set by -t and passed to AgentAdapter to identify this agent.
        /// </summary>
        int agentToken = 0;  // required
        int modulePID = 0;
        int moduleVID = 0;
        int moduleBay = 0;
        string usbInstance = string.Empty;
        string serialNumber = string.Empty;
        string manufacturer = string.Empty;
        string product = string.Empty;

        string RadioFirmwareVersion = FirmwareVersionDefault;
        string UsbPortA_RegPath = string.Empty;
        /// <summary>
        /// Last port name sent by ExportProperties; only a RadioPortName that differs from it
        /// triggers another export.
        /// </summary>
        string cachedRadioPortName = string.Empty;
        string RadioPortName = RadioPortNameDefault;
        string RadioInputData = string.Empty;

        /// <summary>
        /// The order in WaitHandles matters: WaitAny reports the lowest signalled index, so a
        /// pending port change (0) is exported before an exit (1) is acted on.
        /// </summary>
        System.Threading.AutoResetEvent ComNameChangeEvent = null;
        System.Threading.AutoResetEvent TimeToExitEvent = null;
        /// <summary>
        /// Guards RadioPortName and cachedRadioPortName, which both the registry callback and the
        /// monitor thread touch.
        /// </summary>
        object accessLock = new object();

        /// <summary>
        /// Only pairs listed here can be claimed; the lookup matches VID and PID exactly and takes
        /// the first match.
        /// </summary>
        private VidPidMap[] vpMap = new VidPidMap[]
        {
            new VidPidMap
            {
                VID = 0x09A6,
                PID = 0x0707,
                xmlFile = "ALLEDEX_CE_Auth.xml"
            },
        };

        /// <summary>
        /// Logging is configured before anything else runs, so messages from the monitor thread
        /// reach the log file.
        /// </summary>
        public CE_AgentClass()
        {
            Logging.ConfigureLogging(PathToLogFile, NameOfLogFile);
            Logger.Debug("CE_AgentClass constructor");

        }


        private void Dispose()
        {
            Logger.Debug("Dispose");

        }

        /// <summary>
        /// Blocks the caller until the monitor thread finishes, that is, until the module is
        /// detached or setup fails.
        /// </summary>
        public void Run(string[] args)
        {
            Thread MonitorThread = new Thread(() => StartAndMonitorThread(args));
            MonitorThread.Start();
            MonitorThread.Join();
        }


        /// <summary>
        /// Order: parse the arguments, claim the module, find the registry key, start watching,
        /// force one export, then wait. If parsing or claiming fails, the wait loop is skipped and
        /// the finally block cleans up only what was created.
        /// </summary>
        public void StartAndMonitorThread(string[] args)
        {
            Logger.Debug("Monitor thread starting");
            RegistryMonitor monComPortNameChange = null;
            WaitHandle[] WaitHandles = null;
            // Starts true so that the loop runs only once setup has fully succeeded.
            bool fQuitMonitoring = true;

            try
            {
                bool result = ProcessCommandLine(args);
                if (result)
                {
                    result = ClaimModule();
                }

                if (result)
                {
                    ComNameChangeEvent = new System.Threading.AutoResetEvent(false);
                    TimeToExitEvent = new System.Threading.AutoResetEvent(false);
                    WaitHandles = new WaitHandle[] { ComNameChangeEvent, TimeToExitEvent };

                    // X4 gives four uppercase hex digits, e.g. VID 0x1234 and PID 0x56 become
                    // "1234" and "0056", the form used in the FTDIBUS key name.
                    UsbPortA_RegPath = ConstructRegKeyPath(moduleVID.ToString("X4"), modulePID.ToString("X4"), serialNumber, "A", "&1");

                    if (!string.IsNullOrWhiteSpace(UsbPortA_RegPath))
                    {
                        // Reading both before and after Start means a change made before the
                        // monitor was running is still picked up by the second read.
                        ReadComPortName();
                        // RegChanged calls ReadComPortName, which signals ComNameChangeEvent only
                        // for a new, non-blank name.
                        monComPortNameChange = new RegistryMonitor(RegistryHive.LocalMachine, UsbPortA_RegPath);
                        monComPortNameChange.RegChanged += new EventHandler(onRegNameChanged);
                        monComPortNameChange.Start();
                        ReadComPortName();
                    }
                    else
                    {
                        Logger.Error("ConstructRegKeyPath() failed for COM port name.");
                        // Possible solution: Wait a bit, then try again.
                        System.Threading.Thread.Sleep(350);
                        // There is one retry only; if it also fails, nothing watches the port and
                        // the exported port stays at its default.
                        UsbPortA_RegPath = ConstructRegKeyPath(moduleVID.ToString("X4"), modulePID.ToString("X4"), serialNumber, "A", "&1");
                        if (!string.IsNullOrWhiteSpace(UsbPortA_RegPath))
                        {
                            ReadComPortName();
                            monComPortNameChange = new RegistryMonitor(RegistryHive.LocalMachine, UsbPortA_RegPath);
                            monComPortNameChange.RegChanged += new EventHandler(onRegNameChanged);
                            monComPortNameChange.Start();
                            ReadComPortName();
                        }
                        else
                        {
                            Logger.Error("ConstructRegKeyPath() failed again for COM port name.");
                        }
                    }

                    // Forces one ExportProperties so the properties are published even if the port
                    // name never changes.
                    ComNameChangeEvent.Set();

                    ModManAgent.SetAirplaneModeSupport(true, "Orion CE Receiver");

                    // Reached only when every step above completed without throwing.
                    fQuitMonitoring = false;
                }

                while (!fQuitMonitoring)
                {
                    // An AutoResetEvent resets when it wakes a waiter, so several Sets before this
                    // wait cause a single export, which reads the latest name anyway.
                    int ndx = WaitHandle.WaitAny(WaitHandles);
                    Logger.Debug("WaitAny returns: " + ndx.ToString());
                    switch (ndx)
                    {
                        case 0: // Update Com port name and remove old ones
                            ExportProperties();
                            break;
                        // Index 1 is TimeToExitEvent, set by ModManAgent_ModuleDetachedEvent; any
                        // other index also ends monitoring.
                        case 1: // Received SIGTERM signal
                        default:
                            fQuitMonitoring = true;
                            break;
                    }
                }
            }
            catch (System.Exception exc)
            {
                // Any exception ends monitoring; the finally block still releases the module.
                Logger.Error("Error in Monitor thread" + exc.ToString());
                fQuitMonitoring = true;
            }
            finally
            {
                // The monitor is stopped before the events its callback signals are disposed.
                if (monComPortNameChange != null)
                {
                    monComPortNameChange.Stop();
                    monComPortNameChange.Dispose();
                }

                if (ComNameChangeEvent != null) ComNameChangeEvent.Dispose();
                if (TimeToExitEvent != null) TimeToExitEvent.Dispose();

                // ModManAgent is null here when the claim failed, because ClaimModule already
                // disposed it, so Release runs only for a claimed module.
                if (ModManAgent != null)
                {   // Notify modman the module is gone (throw exception if this process has not claimed the module)
                    ModManAgent.Release();

                    // Tell the client to stop using the server
                    ModManAgent.Dispose();
                    ModManAgent = null;
                }
            }

            Logger.Debug("Monitor thread exiting");

        }


        /// <summary>
        /// Returns the "Device Parameters" key path of the device's FTDIBUS entry, trying
        /// serNum+functionIndex first and then serNum+altfunctionIndex; the result is empty when
        /// neither key exists. Example: ("1234", "0056", "AB12", "A", "&amp;1") tries
        /// ...\VID_1234+PID_0056+AB12A\0000\Device Parameters, then ...+AB12&amp;1\0000\Device
        /// Parameters.
        /// </summary>
        public string ConstructRegKeyPath(string VID, string PID, string serNum, string functionIndex, string altfunctionIndex)
        {
            string registryPath = string.Empty;

            RegistryKey registryKey = null;
            try
            {
                registryPath = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS\VID_" + VID + "+PID_" + PID + "+" + serNum + functionIndex + @"\0000\Device Parameters";
                // Ensure the registry entry exists
                registryKey = Registry.LocalMachine.OpenSubKey(registryPath);   // Default is read only
                if (registryKey == null)
                {
                    registryPath = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS\VID_" + VID + "+PID_" + PID + "+" + serNum + altfunctionIndex + @"\0000\Device Parameters";

                    registryKey = Registry.LocalMachine.OpenSubKey(registryPath);    // Default is read only
                    if (registryKey == null)
                    {
                        registryPath = string.Empty;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ErrorFormat("ERROR: Unable to open {0}\r\n{1}", registryPath, e.GetBaseException().ToString());
            }
            finally
            {
                // The key is opened only to test that it exists, so it is always closed before
                // returning.
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }
            return registryPath;
        }


        /// <summary>
        /// Process args.  Required args are token, vid, and pid.   Optional arg is bay.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public bool ProcessCommandLine(string[] args)
        {
            // Fails only when Mono.Options rejects the option syntax.
            if (!ParseCmdLine(args))
            {
                Logger.ErrorFormat("ERROR: invalid command line arguments {0}", args);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the VID/PID is listed in vpMap and the claim succeeds; on false,
        /// ModManAgent is null.
        /// </summary>
        public bool ClaimModule()
        {
            bool result = false;

            // Get XML verify string
            string verifyString = ReadXmlFromResource(moduleVID, modulePID);

            // Empty means no vpMap entry matched.
            if (string.IsNullOrEmpty(verifyString))
            {
                Logger.Error("ERROR: Unsupported VID/PID 0x" + moduleVID.ToString("X4") + "/0x" + modulePID.ToString("X4"));
                return result;
            }

            // Connect to server
            if (!EstablishConnectionToModMan(verifyString))
            {
                Logger.Error("ERROR: cannot connect to ModMan server");
                ModManAgent.Dispose();  // not claimed: nothing to release
                ModManAgent = null;
            }
            else
            {
                Logger.Debug("Connected to ModMan service");
                result = true;
            }
            return result;
        }

        /// <summary>
        /// The parameters shadow the fields of the same names; an empty result means no entry
        /// matched.
        /// </summary>
        public string ReadXmlFromResource(int moduleVID, int modulePID)
        {
            string verifyString = string.Empty;
            foreach (VidPidMap map in vpMap)
            {
                if (map.VID == moduleVID && map.PID == modulePID)
                {
                    verifyString = GetStringFromResourceFile(map.xmlFile);
                    break;
                }
            }
            return verifyString;
        }

        /// <summary>
        /// Manifest resource names are the default namespace plus the file name, e.g.
        /// "CE_Agent.ALLEDEX_CE_Auth.xml". A missing resource gives a null stream, and the
        /// StreamReader constructor then throws ArgumentNullException.
        /// </summary>
        public string GetStringFromResourceFile(string resourceFileName)
        {
            string returnString;
            using (Stream stream = this.GetType().Assembly.GetManifestResourceStream("CE_Agent." + resourceFileName))
            using (StreamReader sr = new StreamReader(stream))
            {
                returnString = sr.ReadToEnd();
            }
            return returnString;

        }


        /// <summary>
        /// Creates ModManAgent even when the claim fails; the caller disposes it in that case. The
        /// handlers are attached before ClaimModule so events raised once the claim succeeds reach
        /// them.
        /// </summary>
        public bool EstablishConnectionToModMan(string verifyString)
        {
            Logger.Debug("EstablishConnectionToModMan");

            bool result = false;
            ModManAgent = new AgentAdapter(agentToken);

            ModManAgent.ModuleDetached += new EventHandler<EventArgs>(ModManAgent_ModuleDetachedEvent);
            ModManAgent.PoweredOn += new EventHandler<EventArgs>(ModManAgent_PostPowerOnEvent);
            ModManAgent.PoweringOff += new EventHandler<EventArgs>(ModManAgent_PrePowerOffEvent);
            ModManAgent.StateChanging += new EventHandler<ModuleBayStateChangingEventArgs>(ModManAgent_StateChangingEvent);
            ModManAgent.StateChanged += new EventHandler<ModuleBayStateChangedEventArgs>(ModManAgent_StateChangedEvent);

            // Stays ModuleConnectionFailed when ClaimModule throws, which is what the log line
            // below then shows.
            ModErrorCode status = ModErrorCode.ModuleConnectionFailed;

            try
            {
                status = ModManAgent.ClaimModule(verifyString);
                if (ModErrorCode.ModuleApiNoError == status)
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                Logger.Error("ClaimModule error: " + e.Message);
            }

            Logger.Debug("ClaimModule result: " + status.ToString());

            return result;
        }

        /// <summary>
        /// SetProperty for every module property
        ///
        /// Module Sample Note: Modules should only call this function when property values change, and
        /// not periodically (e.g. status not related always changing are acceptable to call callback methods).
        /// The updated properties are persisted.
        /// </summary>
        public void ExportProperties()
        {
            Logger.Debug("ExportProperties");

            try
            {
                lock(accessLock)
                {
                   // The compare and the cache update run under the lock so a registry callback
                   // can't change RadioPortName between the check and the export.
                   if (!string.Equals(cachedRadioPortName, RadioPortName))
                   {

                        // Resource.1.Uri and the "Radio Com Port" entry both carry the port name;
                        // the content provider reads Resource.1.Uri first.
                        var updatedProperties = new System.Collections.Generic.Dictionary<String, String>
                        {
                            { PropProductName,          PropProductValue                   },   /* required, for job path                         */
                            { PropDescriptionName,      PropDescriptionValue               },
                            { PropClassName,            PropClassValue                     },   /* required, for job path                         */
                            { PropCapabilityName,       PropCapabilityValue                },
                            { PropResourcesName,        PropResourcesValue                 },   /* required, for module end point sharing         */
                            { PropResOneName,           PropResOneNameValue                },   /* required, For use in Job Estblished Dual Wizard*/
                            { PropResOneType,           PropResOneTypeValue                },   /* required, For use in Job Estblished Dual Wizard*/
                            { PropResOneUri,            RadioPortName                      },   /* required, For use in Job Estblished Dual Wizard*/
                            { PropResOneState,          PropResOneStateValue               },   /* optional, For use in Job Estblished Dual Wizard*/

                            { RadioPortNameLabel,       RadioPortName                      },
                            { FirmwareVersionName,      RadioFirmwareVersion                   }
                        };

                        // Set before SetProperties; if that call throws, the exception is logged
                        // and the same name isn't sent again until the port changes.
                        cachedRadioPortName = RadioPortName;

                        // Export properties to the persisted property file.
                        ModManAgent.SetProperties(updatedProperties);
                   }
                }
            }
            catch (System.Exception e)
            {
                Logger.Error("ExportProperties error: " + e.Message);
            }
        }

        public void DeleteProperties()
        {
            Logger.Debug("DeleteProperties");

            // Remove all properties
            ModManAgent.ClearProperties();
        }

        /// <summary>
        /// Pre-PowerOff callback methods. Execute precleanup of applicable resources like threads, file hanldes, ports and http connections.
        /// </summary>
        private void ModManAgent_PrePowerOffEvent(object sender, EventArgs e)
        {
            Logger.Debug("PrePowerOff Event");
        }

        /// <summary>
        /// Post-PowerOn callback methods. Obtain new resources like threads, file hanldes, ports and http connections.
        /// </summary>
        private void ModManAgent_PostPowerOnEvent(object sender, EventArgs e)
        {
            Logger.Debug("PostPowerOn Event");
        }

        /// <summary>
        /// Module detached event callback
        ///  This callback is called when module is detached from powermanager (usually).   Modman will then
        ///  release this agent.  This is a requirement!
        /// </summary>
        private void ModManAgent_ModuleDetachedEvent(object sender, EventArgs e)
        {
            Logger.Debug("ModuleDetached Event");

            // Wakes the monitor loop, which then releases and disposes the agent in its finally
            // block.
            TimeToExitEvent.Set();
        }

        /// <summary>
        /// State Changing event callback
        /// </summary>
        private void ModManAgent_StateChangingEvent(object sender, ModuleBayStateChangingEventArgs e)
        {
            Logger.DebugFormat("State Changing: {0} --> {1}", Enum.GetName(typeof(ModuleStatus.DetailedState), e.CurrentState), Enum.GetName(typeof(ModuleStatus.DetailedState), e.PendingState));
        }

        /// <summary>
        /// State Changed event callback
        /// </summary>
        private void ModManAgent_StateChangedEvent(object sender, ModuleBayStateChangedEventArgs e)
        {
            Logger.DebugFormat("State Changed: {0} --> {1}", Enum.GetName(typeof(ModuleStatus.DetailedState), e.PreviousState), Enum.GetName(typeof(ModuleStatus.DetailedState), e.CurrentState));
        }

        /// <summary>
        /// ParseCmdLine:    This class parses the command line.  The following switches are REQUIRED.
        ///
        ///                      -t=####     The Token is a hexadecimal number that is given to the module in its power node.
        ///                                      It is used to uniquely identify the module to the ModMan server.
        ///                                      The module must send this token to ModMan over the ModMan socket.
        ///                                      This token is generated by the ModMan service and should not be changed.
        ///                                      The token never changes for a given module and does not need to be saved.
        ///                      -p=####    The PID is a hexidecimal number with 4 digits.
        ///                                 The PID is either given by Trimble or has been assigned by Trimble.
        ///                                      ***Note that a module may have more than one PID (one VID can have up to 255 PIDs)
        ///                      -v=####    The VID is a hexidecimal number with 4 digits.
        ///                                 The VID is either given by Trimble or has been assigned by Trimble.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public bool ParseCmdLine(string[] args)
        {
            // Stays true unless parsing throws OptionException. Options that aren't given leave
            // their fields at 0 or empty, and an unlisted VID/PID is then refused by ClaimModule.
            bool retVal = true;
            // -p and -v are read as hex by Convert.ToInt32; -t and -b are converted to int by
            // Mono.Options, which reports a bad value as OptionException.
            var p = new OptionSet {
                { "t|token=", "the token used on all communication with the server",
                    (int v) => agentToken = v },
                { "p|pid=",   "the PID of the module",
                    v => modulePID = Convert.ToInt32(v, 16) },
                { "v|vid=",   "the VID of the module",
                    v => moduleVID = Convert.ToInt32(v, 16) },
                { "i|instance=",   "the USB instance",
                    v => usbInstance = v },
                { "s|serialnumber=",   "the serial number of the module",
                    v => serialNumber = v },
                { "m|manufacturer=",   "the manufacturer of the module",
                    v => manufacturer = v },
                { "o|product=",   "the product or model of the module",
                    v => product = v },
                { "b|bay=", "the module bay",
                    (int v) => moduleBay = v },
            };

            try
            {
                p.Parse(args);
            }
            catch (OptionException e)
            {
                Logger.Error("Parse error: " + e.Message);
                retVal = false;
            }

            // Logged whether or not parsing succeeded, so the log shows what was received.
            Logger.Info(" Parsed input:");
            Logger.Info("        Token: 0x" + agentToken.ToString("X8"));
            Logger.Info("          PID: 0x" + modulePID.ToString("X4"));
            Logger.Info("          VID: 0x" + moduleVID.ToString("X4"));
            Logger.Info(" Usb Instance: " + usbInstance);
            Logger.Info(" SerialNumber: " + serialNumber);
            Logger.Info(" Manufacturer: " + manufacturer);
            Logger.Info("Product model: " + product);
            Logger.Info("   Module bay: " + moduleBay.ToString());

            return retVal;
        }

        private void onRegNameChanged(object sender, EventArgs e)
        {
            // Called by RegistryMonitor when something under the watched key changes.
            ReadComPortName();
        }

        /// <summary>
        /// A missing or blank PortName never replaces a known port, and the event is signalled only
        /// on a real change. The registry read happens outside the lock.
        /// </summary>
        private void ReadComPortName()
        {
            string comName = string.Empty;

            // A missing key leaves comName empty, which the check below ignores.
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(UsbPortA_RegPath, false);  // True for read/write permissions, false if read only permission.
            if (registryKey != null)
            {
                comName = (string)registryKey.GetValue("PortName");
                registryKey.Close();
            }

            lock (accessLock)
            {
                if (!string.IsNullOrWhiteSpace(comName) && (String.Compare(RadioPortName, comName) != 0))
                {
                    RadioPortName = comName;
                    ComNameChangeEvent.Set();
                }
            }
        }
    }
}
