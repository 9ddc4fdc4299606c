///////////////////////////////////////////////////////////////////////
//
// Name: RegistryMonitor.cs
//
// Purpose: monitor the registry for changes
//
// https://stackoverflow.com/questions/9794562/can-we-watch-the-registry-in-c-sharp
// https://stackoverflow.com/questions/500829/how-to-wait-until-registry-value-is-changed-in-windows-using-c
//
//
///////////////////////////////////////////////////////////////////////
using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

#pragma warning disable 1591
namespace RegistryUtils
{
    /// <summary>
    /// These are bit values, so members can be OR-ed together; for example Key | Value gives 5.
    /// </summary>
    [Flags]
    public enum RegChangeNotifyFilter
    {
        Key = 1,
        Attribute = 2,
        Value = 4,
        Security = 8,
    }

    /// <summary>
    /// Raises RegChanged when a value under the key changes. It polls, opening the key anew each time,
    /// so that a change made by another process is seen too (Mono's registry is kept in files).
    /// </summary>
    public class RegistryMonitor : IDisposable
    {
        private const int PollMilliseconds = 500;
        private readonly RegistryHive hive;
        private readonly string subKey;
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private Thread thread;
        /// <summary>
        /// Holds the snapshot from the previous read, which the next poll compares against; it is
        /// null while the key does not exist.
        /// </summary>
        private string lastValues;

        public event EventHandler RegChanged;

        public RegistryMonitor(RegistryHive registryHive, string subKey)
        {
            hive = registryHive;
            this.subKey = subKey;
        }

        public void Start()
        {
            // Takes the baseline before the thread starts, so values already present never raise
            // RegChanged and only later differences do.
            lastValues = ReadValues();
            // Clearing the event lets the monitor be started again after an earlier Stop.
            stopEvent.Reset();
            thread = new Thread(Monitor) { IsBackground = true, Name = "RegistryMonitor " + subKey };
            thread.Start();
        }

        public void Stop()
        {
            stopEvent.Set();
            // Join waits for the current poll and any running RegChanged handler, so no further
            // events come from this thread once Stop returns.
            thread?.Join();
            thread = null;
        }

        public void Dispose()
        {
            Stop();
            // Stop runs first so the thread has exited before the handle it waits on is closed.
            stopEvent.Close();
        }

        private void Monitor()
        {
            // WaitOne returns false after each 500 ms timeout, giving two polls a second; it
            // returns true once Stop sets the event. RegChanged is raised on this background
            // thread.
            while (!stopEvent.WaitOne(PollMilliseconds))
            {
                string values = ReadValues();
                // String != compares contents, and a switch between null and text also counts as a
                // change, so creating or deleting the key raises the event.
                if (values != lastValues)
                {
                    lastValues = values;
                    RegChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private string ReadValues()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey key = baseKey.OpenSubKey(subKey))
            {
                // Each value becomes one name=value line, such as PortName=COM5. Array values are
                // joined item by item, so a change inside a multi-string or binary value alters
                // the snapshot.
                return key == null ? null : string.Join("\n", key.GetValueNames().Select(name => name + "=" + (key.GetValue(name) is Array array ? string.Join("\0", array.Cast<object>()) : key.GetValue(name))));
            }
        }
    }
}
