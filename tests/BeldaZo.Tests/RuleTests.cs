/*
 * Checks the rules the program's jobs depend on, one rule per test: default profiles per device
 * type and their saving, application locking, string lookup and XLIFF export, the data-folder lock
 * file, process lookup, counter telemetry, plugin crash breadcrumbs and throw-site fingerprints.
 * Every test shares the temporary home and environment that TestApp sets up when the assembly
 * loads. Tests that use stored data first call TestApp.ResetData, so each sees only the files it
 * writes and none depends on test order.
 */
namespace BeldaZo.Tests
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Loader;
    using System.Xml.Linq;

    using BeldaZo.Native;

    using Xunit;

    using Zalbevan;
    using Zalbevan.Service;
    using Zalbevan.Service.Devices.Zalbevan2Devices;

    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// The fixture has defaults only for Zalbevan2. A Zalbevan1 lookup, or a lookup for an
        /// application with no entry, is expected to give null. The first application's default
        /// "read" is its second profile, and Assert.Same checks that the very object from its list
        /// is returned.
        /// </summary>
        [Fact]
        public void ProfileDefaults_ArePerDeviceTypeAndApplication_AndSaved()
        {
            TestApp.ResetData(("Profiles.json", TestApp.Profiles));
            var file = Path.Combine(TestApp.DataDirectory, "Profiles.json");
            var profiles = new ProfileManager(file);

            Assert.Same(profiles.GetApplication("Safari").Profiles[1], profiles.GetDefaultApplicationProfile(DeviceType.Zalbevan2, "Safari"));
            Assert.Null(profiles.GetDefaultApplicationProfile(DeviceType.Zalbevan1, "Safari"));
            Assert.Null(profiles.GetDefaultApplicationProfile(DeviceType.Zalbevan2, "Terminal"));

            // Reading the file again through a fresh ProfileManager checks that setting a default
            // is saved to disk at once. It also checks that the new Zalbevan1 entry leaves the
            // second application's Zalbevan2 default "mail" as it was.
            profiles.SetDefaultApplicationProfile(DeviceType.Zalbevan1, "Mail", "triage");
            var saved = new ProfileManager(file);

            Assert.Equal("triage", saved.GetDefaultApplicationProfileName(DeviceType.Zalbevan1, "Mail"));
            Assert.Equal("mail", saved.GetDefaultApplicationProfileName(DeviceType.Zalbevan2, "Mail"));
        }

        [Fact]
        public void CurrentApplication_IsLockedPerDeviceType_AndKnownByTheProfiles()
        {
            TestApp.ResetData(("Profiles.json", TestApp.Profiles));
            // The current application comes from the activate commands sent through
            // TestApp.Command, not from anything passed to NativeAppMac.
            var service = new ZalbevanService(new NativeAppMac(null));
            var state = service.StateManager;
            TestApp.Command("activate Safari");

            // The lock is expected to hold for Zalbevan2 only, while Zalbevan1 keeps following the
            // active application. Activating an application that has no entry in the profiles then
            // gives null for Zalbevan1.
            state.LockApplication(DeviceType.Zalbevan2, "Mail");

            Assert.Equal("Mail", state.GetCurrentApplicationName(DeviceType.Zalbevan2));
            Assert.Equal("Safari", state.GetCurrentApplicationName(DeviceType.Zalbevan1));

            TestApp.Command("activate Terminal");

            Assert.Null(state.GetCurrentApplication(DeviceType.Zalbevan1));
            // Device states are looked up by the serials in TestApp's ZALBEVAN_DEVICES setting.
            // CT-0001 is listed as Zalbevan2 and should be a DeviceState20, L1-0001 is listed as
            // Zalbevan1 and should not, and an unlisted serial gives null.
            Assert.IsType<DeviceState20>(state.GetDeviceState("CT-0001"));
            Assert.IsNotType<DeviceState20>(state.GetDeviceState("L1-0001"));
            Assert.Null(state.GetDeviceState("XX-0000"));
        }

        [Fact]
        public void FormatString_TakesTheTranslationElseTheResourceElseTheId()
        {
            // The file goes under the current UI culture's folder so the engine created next finds
            // it. Its id carries the "Rules." prefix that the FormatString calls leave off.
            TestApp.ResetData((Path.Combine("Localization", CultureInfo.CurrentUICulture.Name, "Rules.xliff"),
                "<xliff version=\"1.2\"><file><body><trans-unit id=\"Rules.MenuItem.Unlock\"><source>Unlock</source><target>Entsperren</target></trans-unit></body></file></xliff>"));
            var engine = LocalizationManager.Instance.CreatePluginLocalizationEngine("Rules", null, typeof(AppDelegate).Assembly);
            var text = "unchanged";

            Assert.Equal("Entsperren", engine.FormatString("MenuItem.Unlock"));
            // "MenuItem.Version" has no translation, so "Zalbevan 2.4.1" must come from the
            // assembly's resource with the argument filled in. A key found in neither place comes
            // back as the key itself.
            Assert.Equal("Zalbevan 2.4.1", engine.FormatString("MenuItem.Version", "2.4.1"));
            Assert.Equal("MenuItem.Missing", engine.FormatString("MenuItem.Missing"));
            // Even for a key that has a translation, TryGetString is expected to return false and
            // leave the ref argument as it was.
            Assert.False(engine.TryGetString("MenuItem.Unlock", ref text));
            Assert.Equal("unchanged", text);
        }

        [Fact]
        public void XliffFile_NestsSectionsGroupsAndStrings()
        {
            TestApp.ResetData();
            // The path is expected to be Localization/Export/Rules.xliff in the data folder, which
            // is where the document is loaded from below.
            var path = XliffFileWriter.CreateXliffFilePath("Export", "Rules", PluginImageSize.None, false);

            // The file is read only after this block disposes the writer. Sections and groups are
            // opened and closed in nested order.
            using (var writer = new XliffFileWriter("Rules", path, true))
            {
                writer.WriteStartSection("Rules");
                writer.WriteResourceStrings(typeof(AppDelegate).Assembly, "Rules");
                writer.WriteStartGroup("Rules.menu");
                writer.WriteString("Rules.menu.Open", "Open");
                writer.WriteEndGroup();
                writer.WriteEndSection();
            }

            XNamespace xliff = "urn:oasis:names:tc:xliff:document:1.2";
            var document = XDocument.Load(Path.Combine(TestApp.DataDirectory, "Localization", "Export", "Rules.xliff"));
            // The section is the first group under file/body. Resource strings are expected as
            // trans-units directly in it, and the explicitly written string inside a nested group,
            // with its text in source.
            var section = document.Root.Element(xliff + "file").Element(xliff + "body").Element(xliff + "group");

            Assert.Equal("1.2", document.Root.Attribute("version").Value);
            Assert.Equal("Unlock", section.Elements(xliff + "trans-unit").Single(unit => unit.Attribute("id").Value == "Rules.MenuItem.Unlock").Value);
            Assert.Equal("Open", section.Element(xliff + "group").Element(xliff + "trans-unit").Element(xliff + "source").Value);
        }

        [Fact]
        public void LockFile_EmptiesALeftoverFile_IsNotTakenWhileHeld_AndIsReleasedOnce()
        {
            TestApp.ResetData((".lock", "left over"));
            var lockFile = Path.Combine(TestApp.DataDirectory, ".lock");

            // While this process holds the leftover file open with FileShare.None, Lock is
            // expected to fail.
            using (new FileStream(lockFile, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.False(LockFile.Lock());
            }

            // Once the handle is closed, Lock should succeed and leave the file empty, and Unlock
            // should delete it. A second Unlock then reports false.
            Assert.True(LockFile.Lock());
            Assert.Equal(0, new FileInfo(lockFile).Length);
            Assert.True(LockFile.Unlock());
            Assert.False(File.Exists(lockFile));
            Assert.False(LockFile.Unlock());
        }

        [Fact]
        public void ProcessId_IsFoundByNameOrPath_AndZeroWhenNoneRuns()
        {
            var nativeMethods = new NativeMethodsMac();

            // The window is started from its full path, and it should be found both by that path
            // and by its name.
            using (var window = Process.Start(CommonStrings.ConfigWindowPath))
            {
                try
                {
                    Assert.Equal(window.Id, nativeMethods.GetProcessId(CommonStrings.ConfigWindowPath));
                    Assert.Equal(window.Id, nativeMethods.GetProcessId(CommonStrings.ConfigWindowNameMac));
                }
                finally
                {
                    // The exit is in finally so the window stops even when a lookup assertion
                    // fails. WaitForExit makes sure the process is gone before the zero check
                    // below.
                    Assert.True(nativeMethods.ExitProcess(window.Id, 0));
                    window.WaitForExit();
                }
            }

            Assert.Equal(0, nativeMethods.GetProcessId(CommonStrings.ConfigWindowPath));
        }

        [Fact]
        public void CounterEvents_AreQueuedOnceAndReset()
        {
            // What the apps of other tests counted and queued goes out first.
            ServiceTelemetrySender.TrackCounterEvents();
            // This flushes out what is already queued, so the reset on the next line deletes it
            // along with the data folder. The outbox read below then holds only this test's event.
            ScarifTelemetry.Instance.Flush();
            TestApp.ResetData();
            var state = new DeviceState20("CT-0001");
            // Two rotations should add up in one counter. The doubled TrackCounterEvents call then
            // checks that the counter is queued once, with Count 2, and that the second call
            // queues nothing.
            state.SetImageRotation(90);
            state.SetImageRotation(180);

            ServiceTelemetrySender.TrackCounterEvents();
            ServiceTelemetrySender.TrackCounterEvents();
            ScarifTelemetry.Instance.Flush();

            var outbox = File.ReadAllLines(Path.Combine(TestApp.DataDirectory, "Telemetry", "outbox.jsonl"));
            Assert.Contains("\"Event\":\"ImageRotations\"", Assert.Single(outbox));
            Assert.Contains("\"Data\":{\"Count\":2}", outbox[0]);
        }

        [Fact]
        public void PluginBreadcrumb_NamesOnlyAnAssemblyFromOutsideTheApp()
        {
            // A copy of the app assembly loaded from a temporary folder into its own
            // AssemblyLoadContext gives the same ProfileManager type, but from outside the app.
            var plugins = Directory.CreateTempSubdirectory("beldazo-plugin").FullName;
            File.Copy(typeof(AppDelegate).Assembly.Location, Path.Combine(plugins, "BeldaZo.dll"));
            var plugin = new AssemblyLoadContext("plugin").LoadFromAssemblyPath(Path.Combine(plugins, "BeldaZo.dll"));
            // Malformed JSON makes both constructors throw. Reflection wraps the copy's exception
            // in TargetInvocationException, so its InnerException is the one that gets checked.
            TestApp.ResetData(("Profiles.json", "{ not json"));

            var pluginCrash = Assert.Throws<TargetInvocationException>(() => Activator.CreateInstance(plugin.GetType("Zalbevan.Service.ProfileManager"), Path.Combine(TestApp.DataDirectory, "Profiles.json"))).InnerException;
            var appCrash = Record.Exception(() => new ProfileManager(Path.Combine(TestApp.DataDirectory, "Profiles.json")));

            // Only the exception from the outside copy should produce a breadcrumb, naming the
            // assembly and its full path. The app's own exception and null both give null.
            Assert.Equal($"Plugin crash in BeldaZo ({plugins}/BeldaZo.dll)", PluginCrashChecker.FindPluginCrash(pluginCrash));
            Assert.Null(PluginCrashChecker.FindPluginCrash(appCrash));
            Assert.Null(PluginCrashChecker.FindPluginCrash(null));
        }

        [Fact]
        public void ThrowSiteSignature_IsTheThrowingTypeAndMethod()
        {
            var thrown = Record.Exception(ThrowHere);

            Assert.Equal("BeldaZo.Tests.RuleTests.ThrowHere", SentryErrorMonitoring.GetThrowSiteSignature(thrown));
            Assert.Equal(new[] { "MarshalManagedException", "System.InvalidOperationException", "BeldaZo.Tests.RuleTests.ThrowHere" }, SentryErrorMonitoring.BuildMarshalFingerprint(thrown));
            // An exception that was never thrown has no stack trace, so like null it should give
            // no signature.
            Assert.Null(SentryErrorMonitoring.GetThrowSiteSignature(new InvalidOperationException("never thrown")));
            Assert.Null(SentryErrorMonitoring.GetThrowSiteSignature(null));
        }

        /// <summary>
        /// Its full name appears literally in the assertions above, so renaming or moving it means
        /// updating them.
        /// </summary>
        private static void ThrowHere()
        {
            throw new InvalidOperationException("thrown here");
        }
    }
}
