/*
 * Runs CE_AgentClass against a bay folder and the HKLM registry. The helpers write the receiver's
 * line in modules.txt and the FTDI port keys under PortKey, start Run on its own thread, and wait
 * until bay1.properties shows the port. Detach then empties modules.txt, which is expected to end
 * that thread. Most assertions read the agent's log file, which lies under the folder that Bays
 * sets as %ProgramData%. All tests share these files and registry keys, so they rely on Bays
 * turning off parallel test runs.
 */
using System;
using System.IO;
using System.Threading;
using CE_Agent;
using CustomExtensions;
using Microsoft.Win32;
using Xunit;

namespace CE_Module.Tests
{
    public class AgentTests
    {
        private const string Serial = "TEST42";
        /// <summary>
        /// The device key is built from VID 09A6, PID 0707 and the serial, and the helpers append a
        /// function index ("A" or "&amp;1"). Writing under HKLM needs rights to create keys there,
        /// or CreateSubKey throws.
        /// </summary>
        private const string PortKey = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS\VID_09A6+PID_0707+" + Serial;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts with an empty modules.txt.
        /// </summary>
        public AgentTests() => Bays.Modules();  // no module attached; %ProgramData% set before the agent logs

        /// <summary>
        /// The default token 0x1A2B matches the 1A2B in Receiver's line, so a claim can find the
        /// module. "zz" is not a number, and "0x9999" names no line. The VID "1234" is not the
        /// receiver's 09A6.
        /// </summary>
        private static string[] Args(string token = "0x1A2B", string vid = "09A6") => new[] { "-t=" + token, "-v=" + vid, "-p=0707", "-s=" + Serial, "-b=1" };

        /// <summary>The receiver's line in modules.txt, in bay 1 with the given state.</summary>
        private static string Receiver(string state) => "1 1A2B 09A6 0707 " + Serial + " " + state;

        /// <summary>
        /// CreateSubKey also makes any missing parent keys. A byte[] value is stored as a binary
        /// value, which is what MonitorSeesABinaryValueChange needs.
        /// </summary>
        private static void SetPort(string functionIndex, object value, string name = "PortName")
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PortKey + functionIndex + @"\0000\Device Parameters"))
                key.SetValue(name, value);
        }

        /// <summary>
        /// Passing false lets either key be absent without an exception, so each test can start
        /// from "no port key at all".
        /// </summary>
        private static void DeletePorts()
        {
            Registry.LocalMachine.DeleteSubKeyTree(PortKey + "A", false);
            Registry.LocalMachine.DeleteSubKeyTree(PortKey + "&1", false);
        }

        /// <summary>
        /// The path below the log folder is the one the agent is expected to use once %ProgramData%
        /// points at Bays.Folder. FileShare.ReadWrite lets the file be read while the agent's
        /// appender may still write to it.
        /// </summary>
        private static string Log()
        {
            string file = Path.Combine(Bays.Folder, "Trimble", "EMPOWER", "Modules", "ALLEDEX", "Logs", "CE_Agent-log.txt");
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Returns "" when the bay has no properties file, so Contains checks simply fail and
        /// WaitFor keeps polling instead of throwing.
        /// </summary>
        private static string Exported() => File.Exists(Bays.PropertiesFile(1)) ? File.ReadAllText(Bays.PropertiesFile(1)) : "";

        /// <summary>Starts the agent as ModMan does, for the receiver in bay 1 on COM5.</summary>
        private static Thread Start(out CE_AgentClass agent)
        {
            // The port key and any old export are set up before modules.txt names the receiver.
            // The wait below can then only be met by an export from this run.
            DeletePorts();
            SetPort("A", "COM5");
            File.Delete(Bays.PropertiesFile(1));
            Bays.Modules(Receiver("PoweredOn"));
            // An out parameter cannot be used inside a lambda, so the thread captures the local
            // copy started.
            CE_AgentClass started = agent = new CE_AgentClass();
            var thread = new Thread(() => started.Run(Args()));
            thread.Start();
            // WaitFor gives up after about 5 s, which fails the test if the agent never exported
            // the port.
            Assert.True(Bays.WaitFor(() => Exported().Contains("Resource.1.Uri=COM5")));
            return thread;
        }

        private static void Detach(Thread agent)
        {
            // An empty modules.txt means no module in any bay, which the agent sees as a detach.
            // Join then expects Run to return within 5 s.
            Bays.Modules();
            Assert.True(agent.Join(5000));
        }

        [Fact]
        public void LaunchArgumentsAreLoggedAndABadValueEndsTheAgent()
        {
            // A token of "zz" fails to parse. The test expects StartAndMonitorThread to log the
            // parse error and return instead of running on.
            new CE_AgentClass().StartAndMonitorThread(Args(token: "zz"));
            Assert.Contains("Parse error: Could not convert string `zz'", Log());
            Assert.True(new CE_AgentClass().ParseCmdLine(Args()));
            // The token is expected to be logged as eight hex digits: "0x1A2B" becomes
            // "0x00001A2B".
            Assert.Contains("Token: 0x00001A2B", Log());
            Assert.Contains("SerialNumber: " + Serial, Log());
        }

        [Fact]
        public void UnsupportedOrRefusedClaimEndsTheAgentCleanly()
        {
            // Both calls must return for the test to go on. modules.txt is empty here, so the
            // second claim finds no module for token 0x9999.
            new CE_AgentClass().StartAndMonitorThread(Args(vid: "1234"));
            Assert.Contains("ERROR: Unsupported VID/PID 0x1234/0x0707", Log());
            new CE_AgentClass().StartAndMonitorThread(Args(token: "0x9999"));
            Assert.Contains("ClaimModule result: ModuleNotFound", Log());
        }

        [Fact]
        public void PortKeyIsTheSerialWithAElseWithAmpersand1()
        {
            DeletePorts();
            var agent = new CE_AgentClass();
            // With neither key present, the path is "".
            Assert.Equal("", agent.ConstructRegKeyPath("09A6", "0707", Serial, "A", "&1"));
            SetPort("&1", "COM3");
            // Once "A" exists it is chosen, even though "&1" is still there.
            Assert.Equal(PortKey + @"&1\0000\Device Parameters", agent.ConstructRegKeyPath("09A6", "0707", Serial, "A", "&1"));
            SetPort("A", "COM5");
            Assert.Equal(PortKey + @"A\0000\Device Parameters", agent.ConstructRegKeyPath("09A6", "0707", Serial, "A", "&1"));
        }

        [Fact]
        public void PropertiesAreExportedAgainWhenThePortChanges()
        {
            Thread agent = Start(out _);
            Assert.Contains("Radio Com Port=COM5", Exported());
            // Only the registry value changes. The test expects the agent to notice this and
            // rewrite both the Uri and the Radio Com Port entries.
            SetPort("A", "COM7");
            Assert.True(Bays.WaitFor(() => Exported().Contains("Resource.1.Uri=COM7") && Exported().Contains("Radio Com Port=COM7")));
            Detach(agent);
        }

        [Fact]
        public void MonitorSeesABinaryValueChange()
        {
            // The key and its first value are written before the monitor starts, so the wait
            // depends on the later write of 2.
            SetPort("A", new byte[] { 1 }, "Data");
            bool changed = false;
            using (var monitor = new RegistryUtils.RegistryMonitor(RegistryHive.LocalMachine, PortKey + @"A\0000\Device Parameters"))
            {
                monitor.RegChanged += (sender, e) => changed = true;
                monitor.Start();
                SetPort("A", new byte[] { 2 }, "Data");
                Assert.True(Bays.WaitFor(() => changed));
            }
        }

        [Fact]
        public void StateAndPowerEventsAreLoggedAndDetachEndsTheAgent()
        {
            Thread agent = Start(out _);
            // Each state change is written and then awaited, because the bay is polled every 250
            // ms. Writing PoweredOff and PoweredOn back to back could leave the poll seeing no
            // change at all.
            Bays.Modules(Receiver("PoweredOff"));
            Assert.True(Bays.WaitFor(() => Log().Contains("PrePowerOff Event")));
            Bays.Modules(Receiver("PoweredOn"));
            Assert.True(Bays.WaitFor(() => Log().Contains("PostPowerOn Event")));
            Assert.Contains("State Changing: PoweredOn --> PoweredOff", Log());
            Detach(agent);
            Assert.Contains("ModuleDetached Event", Log());
        }

        [Fact]
        public void DeletePropertiesClearsTheBay()
        {
            Thread thread = Start(out CE_AgentClass agent);
            // No wait follows, so DeleteProperties is expected to have removed bay1.properties by
            // the time it returns.
            agent.DeleteProperties();
            Assert.False(File.Exists(Bays.PropertiesFile(1)));
            Detach(thread);
        }

        [Fact]
        public void ContainsIgnoresCaseOnlyWhenAsked()
        {
            Assert.True("ORION CE Receiver".Contains("ce receiver", StringComparison.OrdinalIgnoreCase));
            Assert.False("ORION CE Receiver".Contains("ce receiver", StringComparison.Ordinal));
            // A null receiver gives false rather than a NullReferenceException; an extension
            // method can be called on null.
            Assert.False(((string)null).Contains("ce", StringComparison.OrdinalIgnoreCase));
        }
    }
}
