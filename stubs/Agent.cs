// Stand-in for the Empower SDK's ModMan agent client (Trimble.Empower.Agent). ModMan itself is not rebuilt:
// the module's line in modules.txt stands for the hardware, and bay<N>.properties for what ModMan persists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Trimble.Empower.Common;
using Trimble.Empower.StandIn;

namespace Trimble.Empower.Agent
{
    public enum ModErrorCode { ModuleApiNoError, ModuleConnectionFailed, ModuleNotFound, ModuleAuthenticationFailed }

    public class ModuleBayStateChangingEventArgs : EventArgs
    {
        public ModuleStatus.DetailedState CurrentState, PendingState;
    }

    public class ModuleBayStateChangedEventArgs : EventArgs
    {
        public ModuleStatus.DetailedState PreviousState, CurrentState;
    }

    public class AgentAdapter : IDisposable
    {
        private readonly int token;
        private ModuleLine claimed;
        private Timer watcher;

        public event EventHandler<EventArgs> ModuleDetached, PoweredOn, PoweringOff;
        public event EventHandler<ModuleBayStateChangingEventArgs> StateChanging;
        public event EventHandler<ModuleBayStateChangedEventArgs> StateChanged;

        public AgentAdapter(int token)
        {
            this.token = token;
        }

        /// <summary>Claims the token's module when the auth XML names its VID and PID; then watches it.</summary>
        public ModErrorCode ClaimModule(string authXml)
        {
            ModuleLine module = ModManFiles.ReadModules().Find(m => m.Token == token);
            if (module == null) return ModErrorCode.ModuleNotFound;
            XElement auth = XElement.Parse(authXml);
            if (Convert.ToInt32((string)auth.Element("VID"), 16) != module.VID || Convert.ToInt32((string)auth.Element("PID"), 16) != module.PID)
                return ModErrorCode.ModuleAuthenticationFailed;
            claimed = module;
            watcher = ModManFiles.Poll(Watch);
            return ModErrorCode.ModuleApiNoError;
        }

        private void Watch()
        {
            ModuleLine now = ModManFiles.ReadModules().Find(m => m.Token == token);
            if (now == null)
            {
                watcher?.Dispose();
                ModuleDetached?.Invoke(this, EventArgs.Empty);
                return;
            }
            ModuleStatus.DetailedState old = claimed.State;
            if (now.State == old) return;
            StateChanging?.Invoke(this, new ModuleBayStateChangingEventArgs { CurrentState = old, PendingState = now.State });
            if (now.State == ModuleStatus.DetailedState.PoweredOff) PoweringOff?.Invoke(this, EventArgs.Empty);
            claimed = now;
            StateChanged?.Invoke(this, new ModuleBayStateChangedEventArgs { PreviousState = old, CurrentState = now.State });
            if (old == ModuleStatus.DetailedState.PoweredOff) PoweredOn?.Invoke(this, EventArgs.Empty);
        }

        public void SetProperties(Dictionary<string, string> properties) => ModManFiles.WriteProperties(claimed.Bay, properties);

        public void ClearProperties() => File.Delete(ModManFiles.PropertiesFile(claimed.Bay));

        public bool AirplaneModeSupported { get; private set; }

        public void SetAirplaneModeSupport(bool supported, string name) => AirplaneModeSupported = supported;

        public void Release()
        {
            if (claimed == null) throw new InvalidOperationException("This agent has not claimed the module");
            claimed = null;
        }

        public void Dispose() => watcher?.Dispose();
    }
}
