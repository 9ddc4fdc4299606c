// Stand-in for the Empower SDK (Trimble.Empower.Common): a module bay's status, as the stand-in ModMan reads it from modules.txt.
using System.Collections.Generic;
using Trimble.Empower.StandIn;

namespace Trimble.Empower.Common
{
    public interface IModuleUsbDetails
    {
        string SerialNumber { get; }
    }

    public interface IModuleStatus
    {
        ModuleStatus.DetailedState DetailedState { get; }
        List<IModuleUsbDetails> UsbDetails { get; }
    }

    public class ModuleStatus : IModuleStatus
    {
        public enum DetailedState { None, PoweredOff, PoweredOn }

        private class Usb : IModuleUsbDetails
        {
            public string SerialNumber { get; set; }
        }

        internal ModuleStatus(ModuleLine module)
        {
            state = module?.State ?? DetailedState.None;
            if (module != null) UsbDetails.Add(new Usb { SerialNumber = module.Serial });
        }

        private readonly DetailedState state;
        DetailedState IModuleStatus.DetailedState => state;
        public List<IModuleUsbDetails> UsbDetails { get; } = new List<IModuleUsbDetails>();
    }
}
