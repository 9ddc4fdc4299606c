// Does the Empower Hub's part, and no more: loads the ORION CE content provider for one bay
// (the argument, default 1), prints what it publishes, and unloads it on Enter.
using System;
using Alledex.Orion.CE;
using Trimble.Empower.Hub.SDK;

namespace HubExample
{
    class Program
    {
        static void Main(string[] args)
        {
            // Sends log4net output to the console before the provider is created, so its log lines
            // appear alongside the printed values.
            log4net.Config.BasicConfigurator.Configure();
            IEmpowerContentProvider provider = new CE_ContentProvider();

            Console.WriteLine("Manufacturer: " + provider.Manufacturer);
            Console.WriteLine("Product: " + provider.ProductName);
            Console.WriteLine("Product image: " + provider.ProductImage.Size);
            // X4 pads each ID to four hex digits, so a vendor ID of 0x1A prints as 0x001A.
            Console.WriteLine("Vendor/product ID: 0x{0:X4}/0x{1:X4}", provider.ModuleVendorID, provider.ModuleProductID);
            foreach (DefaultShortcut shortcut in provider.DefaultShortcuts)
                Console.WriteLine("Shortcut: {0} -> {1}, icon {2}", shortcut.Name, shortcut.Target, shortcut.Icon.Size);

            // All handlers are attached before OnCreate, so events raised while the bay loads are
            // not missed.
            provider.BasicDataChanged += () => Console.WriteLine("Basic data: {0}, firmware '{1}', serial {2}",
                provider.ProductName, provider.ModuleFirmwareVersion, provider.ModuleSerialNumber);
            provider.CustomDataChanged += customData =>
            {
                foreach (CustomData data in customData)
                    Console.WriteLine("Custom data: {0} = {1}", data.Name, data.Value);
            };
            provider.ModuleFirmwareUpdateCheckFailed += () => Console.WriteLine("Firmware update check failed");

            // The bay comes from the first argument, so "3" loads bay 3 and no argument loads bay
            // 1; uint.Parse throws on text like "-1" or "abc".
            provider.OnCreate(args.Length > 0 ? uint.Parse(args[0]) : 1);
            // A failed check is reported only through the handler attached above.
            provider.StartModuleFirmwareUpdateCheck();
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            // Runs only after Enter is pressed, unloading the bay that OnCreate loaded.
            provider.OnDestroy();
        }
    }
}
