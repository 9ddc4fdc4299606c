// Stand-in for the Empower SDK's ModuleManager (Trimble.Empower.Manager): what the Hub's plug-ins read of
// the bays, from modules.txt and bay<N>.properties, with their changes polled.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Trimble.Empower.Common;
using Trimble.Empower.StandIn;

namespace Trimble.Empower.Manager
{
    public class PropertiesChangeEventArgs
    {
        /// <summary>The pairs that changed; null when the bay's properties are gone.</summary>
        public Dictionary<string, string> KeyValuePairChanges;
    }

    public class StatusChangedEventArgs
    {
        public IModuleStatus Status;
    }

    public delegate void PropertiesChangeEventHandler(object sender, PropertiesChangeEventArgs eventArgs);
    public delegate void StatusChangedEventHandler(object sender, StatusChangedEventArgs eventArgs);

    public class ModuleManager
    {
        public static ModuleManager Instance { get; } = new ModuleManager();

        private Dictionary<string, Dictionary<string, string>> properties = new Dictionary<string, Dictionary<string, string>>();
        private Dictionary<uint, ModuleLine> modules = new Dictionary<uint, ModuleLine>();
        private readonly Timer watcher;

        public event PropertiesChangeEventHandler PropertiesChanged;
        public event StatusChangedEventHandler StatusChanged;

        private ModuleManager()
        {
            watcher = ModManFiles.Poll(Watch);
        }

        public IModuleStatus GetModuleStatus(uint bay) => new ModuleStatus(ModManFiles.ReadModules().Find(m => m.Bay == bay));

        public Dictionary<string, string> GetProperties(uint bay) => ModManFiles.ReadProperties(ModManFiles.PropertiesFile(bay)) ?? new Dictionary<string, string>();

        private void Watch()
        {
            Dictionary<uint, ModuleLine> nowModules = ModManFiles.ReadModules().ToDictionary(m => m.Bay);
            foreach (uint bay in nowModules.Keys.Union(modules.Keys))
            {
                nowModules.TryGetValue(bay, out ModuleLine now);
                modules.TryGetValue(bay, out ModuleLine old);
                if (now?.State != old?.State)
                    StatusChanged?.Invoke(this, new StatusChangedEventArgs { Status = new ModuleStatus(now) });
            }
            modules = nowModules;

            var nowProperties = Directory.GetFiles(ModManFiles.Folder, "bay*.properties").ToDictionary(f => f, ModManFiles.ReadProperties);
            foreach (string file in nowProperties.Keys.Union(properties.Keys))
            {
                nowProperties.TryGetValue(file, out Dictionary<string, string> now);
                properties.TryGetValue(file, out Dictionary<string, string> old);
                Dictionary<string, string> changes = now?.Where(kv => old == null || !old.TryGetValue(kv.Key, out string v) || v != kv.Value).ToDictionary(kv => kv.Key, kv => kv.Value);
                if (now == null || old == null || changes.Count > 0 || now.Count != old.Count)
                    PropertiesChanged?.Invoke(this, new PropertiesChangeEventArgs { KeyValuePairChanges = changes });
            }
            properties = nowProperties;
        }
    }
}
