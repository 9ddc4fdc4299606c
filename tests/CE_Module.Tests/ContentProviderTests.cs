/*
 * Creates CE_ContentProvider through IEmpowerContentProvider and calls OnCreate and OnDestroy
 * around each test. The receiver sits in bay 2, and bay2.properties plays the agent's export.
 * Every BasicDataChanged and CustomDataChanged call is turned into one string in a queue, so tests
 * can compare what was published and in what order. log4net writes to a MemoryAppender, which lets
 * a test look for logged text. The bay is polled every 250 ms, so tests wait with WaitFor, or
 * sleep well past a poll when they expect nothing to happen.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Alledex.Orion.CE;
using log4net.Appender;
using log4net.Config;
using Trimble.Empower.Hub.SDK;
using Xunit;

namespace CE_Module.Tests
{
    public class ContentProviderTests
    {
        /// <summary>
        /// Bay 2, token 2B3C and serial FT5678: this serial is the one expected in the published
        /// basic data.
        /// </summary>
        private const string Receiver = "2 2B3C 09A6 0707 FT5678 PoweredOn";
        /// <summary>
        /// One appender is shared by all tests in this class, so a test that checks for a new
        /// message clears it first.
        /// </summary>
        private static readonly MemoryAppender Log = new MemoryAppender();

        static ContentProviderTests() => BasicConfigurator.Configure(Log);

        private static bool Logged(string text) => Log.GetEvents().Any(e => e.RenderedMessage.Contains(text));

        /// <summary>
        /// Overwrites bay2.properties. With no arguments it leaves a file with no pairs.
        /// </summary>
        private static void Export(params string[] properties) => File.WriteAllLines(Bays.PropertiesFile(2), properties);

        /// <summary>The provider for the receiver in bay 2, created as the Hub does; what it publishes goes into published.</summary>
        private static IEmpowerContentProvider Created(ConcurrentQueue<string> published, params string[] properties)
        {
            Bays.Modules(Receiver);
            Export(properties);
            Thread.Sleep(500);  // the stand-in ModMan has seen the bay before the provider follows it
            IEmpowerContentProvider provider = new CE_ContentProvider();
            // Basic data is recorded as product|firmware|serial, read from the provider at the
            // moment the event fires.
            provider.BasicDataChanged += () => published.Enqueue(provider.ProductName + "|" + provider.ModuleFirmwareVersion + "|" + provider.ModuleSerialNumber);
            provider.CustomDataChanged += data => published.Enqueue(string.Join("|", data.Select(d => d.Name + "=" + d.Value)));
            provider.OnCreate(2);
            // OnCreate is expected to publish exactly twice, basic data and then custom data,
            // before any further change is made.
            Assert.True(Bays.WaitFor(() => published.Count == 2));
            return provider;
        }

        [Fact]
        public void OnCreatePublishesTheModuleAndItsPort()
        {
            var published = new ConcurrentQueue<string>();
            Created(published, "Product=ORION® CE Receiver", "Description=Receiver in bay 2", "FirmwareVersion=1.2", "Resource.1.Uri=COM5").OnDestroy();
            // The product and firmware come from the properties and the serial from modules.txt.
            // The custom data adds the description and the port entry.
            Assert.Equal(new[] { "ORION® CE Receiver|1.2|FT5678", "Description=Receiver in bay 2|Serial Port List=ORION CE radio on COM5" }, published);
        }

        /// <summary>
        /// The first case shows that Resource.1.Uri wins over ORION CE Module Port. The second
        /// shows that Radio Com Port is not used for the port. The third shows that with neither
        /// key the port is "Unknown".
        /// </summary>
        [Theory]
        [InlineData("ORION CE Module Port=COM9", "Resource.1.Uri=COM5", "COM5")]
        [InlineData("ORION CE Module Port=COM9", "Radio Com Port=COM5", "COM9")]
        [InlineData("Radio Com Port=COM5", "Class=Radio", "Unknown")]
        public void PortIsResourceUriElseModulePortElseUnknown(string property, string otherProperty, string port)
        {
            var published = new ConcurrentQueue<string>();
            Created(published, property, otherProperty).OnDestroy();
            Assert.EndsWith("Serial Port List=ORION CE radio on " + port, published.Last());
        }

        [Fact]
        public void ChangedPropertiesArePublishedOnlyWhenTheyDifferAndClearedOnesRestoreDefaults()
        {
            var published = new ConcurrentQueue<string>();
            IEmpowerContentProvider provider = Created(published, "Resource.1.Uri=COM5");
            // A changed Uri is expected to cause two more publications, for a total of 4.
            Export("Resource.1.Uri=COM7");
            Assert.True(Bays.WaitFor(() => published.Count == 4));
            Assert.EndsWith("on COM7", published.Last());
            // Adding Class=Radio still raises PropertiesChanged, since the count of pairs goes
            // from 1 to 2. Nothing shown changes, so the count must stay at 4.
            Export("Resource.1.Uri=COM7", "Class=Radio");
            Thread.Sleep(1000);
            Assert.Equal(4, published.Count);
            // A deleted file is reported with null changes, and the provider is expected to fall
            // back to "Unknown" and the default product name.
            File.Delete(Bays.PropertiesFile(2));
            Assert.True(Bays.WaitFor(() => provider.ModuleSerialNumber == "Unknown"));
            Assert.Equal("ORION® CE Radio", provider.ProductName);
            provider.OnDestroy();
        }

        [Fact]
        public void StatusChangesAreFollowed()
        {
            IEmpowerContentProvider provider = Created(new ConcurrentQueue<string>(), "Resource.1.Uri=COM5");
            // Clearing first keeps messages from Created from meeting the wait below.
            Log.Clear();
            Bays.Modules(Receiver.Replace("PoweredOn", "PoweredOff"));
            Assert.True(Bays.WaitFor(() => Logged("StatusChanged: PoweredOff")));
            provider.OnDestroy();
        }

        [Fact]
        public void AnEmptyBayLogsTheErrorAndPublishesNothing()
        {
            // No module is in any bay, so bay 3 is empty. The test expects an error in the log and
            // no published data.
            Bays.Modules();
            var published = new ConcurrentQueue<string>();
            var provider = new CE_ContentProvider();
            provider.CustomDataChanged += data => published.Enqueue("custom data");
            provider.OnCreate(3);
            Assert.True(Bays.WaitFor(() => Logged("OnCreated thread error")));
            Assert.Empty(published);
            provider.OnDestroy();
        }

        [Fact]
        public void TileInfoHasTheProductImageAndShortcutsWithIcons()
        {
            IEmpowerContentProvider provider = new CE_ContentProvider();
            // The product image is expected to be 64 pixels wide and each of the two shortcut
            // icons 16 pixels wide.
            Assert.Equal(64, provider.ProductImage.Width);
            Assert.Equal(new[] { 16, 16 }, provider.DefaultShortcuts.Select(s => s.Icon.Width));
        }

        [Fact]
        public void FirmwareActionsAnswerFailedOrCancelled()
        {
            IEmpowerContentProvider provider = new CE_ContentProvider();
            var answers = new ConcurrentQueue<string>();
            provider.ModuleFirmwareUpdateCheckFailed += () => answers.Enqueue("check failed");
            provider.ModuleFirmwareDownloadFailed += () => answers.Enqueue("download failed");
            provider.ModuleFirmwareDownloadCancelled += () => answers.Enqueue("download cancelled");
            provider.ModuleFirmwareInstallFailed += () => answers.Enqueue("install failed");
            provider.ModuleFirmwareInstallCancelled += () => answers.Enqueue("install cancelled");
            provider.StartModuleFirmwareUpdateCheck();
            provider.StartModuleFirmwareDownload("2.0");
            provider.CancelModuleFirmwareDownload();
            provider.StartModuleFirmwareInstall("2.0");
            provider.CancelModuleFirmwareInstall();
            // No wait is used: each call is expected to raise its answer before it returns, in the
            // order of the calls.
            Assert.Equal(new[] { "check failed", "download failed", "download cancelled", "install failed", "install cancelled" }, answers);
        }

        [Fact]
        public void OnDestroyStopsFollowingTheBay()
        {
            var published = new ConcurrentQueue<string>();
            Created(published, "Resource.1.Uri=COM5").OnDestroy();
            // The change comes after OnDestroy. The 1 s sleep spans four polls, yet the count must
            // still be the two publications made by Created.
            Export("Resource.1.Uri=COM8");
            Thread.Sleep(1000);
            Assert.Equal(2, published.Count);
        }
    }
}
