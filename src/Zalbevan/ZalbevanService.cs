/*
 * Builds the service object graph: a device service per device family, a profile manager over
 * Profiles.json in the data directory, and a state manager that sees both families' device
 * managers. Stop closes the configuration window first, then releases both device managers.
 */
namespace Zalbevan
{
    using System;
    using System.IO;

    using Zalbevan.Service;

    /// <summary>The Zalbevan device service: devices, profiles and state.</summary>
    public class ZalbevanService
    {
        private readonly INativeApp _nativeApp;

        public ZalbevanService(INativeApp nativeApp)
        {
            this._nativeApp = nativeApp;
            this.ZalbevanService1 = new ZalbevanDeviceService(DeviceType.Zalbevan1);
            this.ZalbevanService2 = new ZalbevanDeviceService(DeviceType.Zalbevan2);
            // ProfileManager must exist before StateManager, which takes it. Its constructor reads
            // the profile file, so a malformed file makes service construction fail.
            this.ProfileManager = new ProfileManager(Path.Combine(Helpers.GetZalbevanDataDirectory(), "Profiles.json"));
            this.StateManager = new StateManager(nativeApp, this.ProfileManager, this.ZalbevanService1.DeviceManager, this.ZalbevanService2.DeviceManager);
        }

        public ZalbevanDeviceService ZalbevanService1 { get; }

        public ZalbevanDeviceService ZalbevanService2 { get; }

        public ProfileManager ProfileManager { get; }

        public StateManager StateManager { get; }

        /// <summary>Tells the configuration window the data directory.</summary>
        public String GetConfigurationWindowCommandLineArguments()
        {
            // The path is quoted so that a data directory containing spaces reaches the
            // configuration window as one argument.
            return $"--data-directory \"{Helpers.GetZalbevanDataDirectory()}\"";
        }

        /// <summary>Closes the configuration window if it is open and releases the devices.</summary>
        public void Stop()
        {
            if (this._nativeApp.Gui.IsConfigurationWindowOpen())
            {
                this._nativeApp.Gui.CloseConfigurationWindow();
            }

            this.ZalbevanService1.DeviceManager.Release();
            this.ZalbevanService2.DeviceManager.Release();
        }
    }

    /// <summary>The service of one device family.</summary>
    public class ZalbevanDeviceService
    {
        public ZalbevanDeviceService(DeviceType deviceType)
        {
            this.DeviceManager = new DeviceManager(deviceType);
        }

        public DeviceManager DeviceManager { get; }
    }
}
