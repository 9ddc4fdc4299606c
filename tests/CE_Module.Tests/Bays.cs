/*
 * Gives every test one bay folder and a few helpers. Its static constructor points
 * EMPOWER_MODMAN_DIR and %ProgramData% at the folder, so the agent, the content provider and their
 * logs all read and write there. The assembly attribute runs the tests one at a time, because all
 * of them share this folder and the registry keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CE_Module.Tests
{
    /// <summary>The stand-in ModMan's folder (modules.txt, bay&lt;N&gt;.properties), fresh for each run; %ProgramData% points there too.</summary>
    internal static class Bays
    {
        /// <summary>
        /// The process id keeps separate test runs from sharing files; for example, process 4242
        /// uses CE_Module.Tests.4242 under the temp path.
        /// </summary>
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "CE_Module.Tests." + Process.GetCurrentProcess().Id);

        /// <summary>
        /// This runs before the first use of any member of Bays, so a test only has to touch Bays
        /// before it starts the code under test.
        /// </summary>
        static Bays()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("EMPOWER_MODMAN_DIR", Folder);
            Environment.SetEnvironmentVariable("ProgramData", Folder);
        }

        /// <summary>
        /// Overwrites the whole file. Called with no lines, it leaves an empty file, which reads as
        /// no module in any bay.
        /// </summary>
        internal static void Modules(params string[] lines) => File.WriteAllLines(Path.Combine(Folder, "modules.txt"), lines);

        internal static string PropertiesFile(int bay) => Path.Combine(Folder, "bay" + bay + ".properties");

        /// <summary>
        /// The condition is checked before each 50 ms sleep, so a condition that is already true
        /// returns at once. Once more than 5000 ms have passed on a failed check, it returns false.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition)
        {
            for (var clock = Stopwatch.StartNew(); !condition(); Thread.Sleep(50))
                if (clock.ElapsedMilliseconds > 5000) return false;
            return true;
        }
    }
}
