// Stand-in for the Empower SDK: the files in which the stand-in ModMan keeps its state, in the folder
// named by EMPOWER_MODMAN_DIR (default: EmpowerModMan under the temp path).
//   modules.txt       one attached module a line: bay token VID PID serial state (token, VID, PID in hex)
//   bay<N>.properties key=value lines: the properties that the bay's agent exported
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Trimble.Empower.Common;

namespace Trimble.Empower.StandIn
{
    internal class ModuleLine
    {
        public uint Bay;
        public int Token, VID, PID;
        public string Serial;
        public ModuleStatus.DetailedState State;
    }

    internal static class ModManFiles
    {
        internal static string Folder => Environment.GetEnvironmentVariable("EMPOWER_MODMAN_DIR") ?? Path.Combine(Path.GetTempPath(), "EmpowerModMan");

        internal static List<ModuleLine> ReadModules()
        {
            string file = Path.Combine(Folder, "modules.txt");
            if (!File.Exists(file)) return new List<ModuleLine>();
            return ReadLines(file)
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length == 6)
                .Select(f => new ModuleLine
                {
                    Bay = uint.Parse(f[0]),
                    Token = Convert.ToInt32(f[1], 16),
                    VID = Convert.ToInt32(f[2], 16),
                    PID = Convert.ToInt32(f[3], 16),
                    Serial = f[4],
                    State = (ModuleStatus.DetailedState)Enum.Parse(typeof(ModuleStatus.DetailedState), f[5], true)
                }).ToList();
        }

        /// <summary>Reads a file that a person, an agent or a plug-in may be writing meanwhile.</summary>
        private static string[] ReadLines(string file)
        {
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static string PropertiesFile(uint bay) => Path.Combine(Folder, "bay" + bay + ".properties");

        internal static Dictionary<string, string> ReadProperties(string file)
        {
            if (!File.Exists(file)) return null;
            return ReadLines(file).Where(l => l.Contains("=")).Select(l => l.Split(new[] { '=' }, 2))
                .ToDictionary(kv => kv[0], kv => kv[1]);
        }

        internal static void WriteProperties(uint bay, Dictionary<string, string> properties)
        {
            string file = PropertiesFile(bay), temp = Path.ChangeExtension(file, ".tmp");
            File.WriteAllLines(temp, properties.Select(kv => kv.Key + "=" + kv.Value));
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }

        /// <summary>Runs tick now and then every 250 ms, one at a time, until the timer is disposed.</summary>
        internal static Timer Poll(Action tick)
        {
            TimerCallback safeTick = _ => { lock (tick) try { tick(); } catch (IOException) { } };
            safeTick(null);
            return new Timer(safeTick, null, 250, 250);
        }
    }
}
