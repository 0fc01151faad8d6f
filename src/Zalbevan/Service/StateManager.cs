/*
 * Tracks which application each device type works with, plus a lazily built state object per
 * device. The current application is the one locked through LockApplication, or else the frontmost
 * app, resolved to a profile-manager entry by name. Device states are created on first request
 * from the devices the device managers report, then cached by id.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Zalbevan.Service.Devices.Zalbevan1Devices;
    using Zalbevan.Service.Devices.Zalbevan2Devices;

    /// <summary>The current application per device type and the state of each device.</summary>
    public class StateManager
    {
        private readonly INativeApp _nativeApp;
        private readonly ProfileManager _profileManager;
        private readonly DeviceManager[] _deviceManagers;
        private readonly Dictionary<DeviceType, String> _lockedApplications = new Dictionary<DeviceType, String>();
        private readonly Dictionary<String, DeviceState> _deviceStates = new Dictionary<String, DeviceState>();

        public StateManager(INativeApp nativeApp, ProfileManager profileManager, params DeviceManager[] deviceManagers)
        {
            this._nativeApp = nativeApp;
            this._profileManager = profileManager;
            this._deviceManagers = deviceManagers;
        }

        /// <summary>The application locked for the type, else the frontmost one.</summary>
        public String GetCurrentApplicationName(DeviceType deviceType)
        {
            // A lock stays until UnlockApplication removes it, and locking again for the same type
            // replaces the application.
            return this._lockedApplications.TryGetValue(deviceType, out var applicationName)
                ? applicationName
                : this._nativeApp.GetNativeMethods().GetFrontmostApplicationName();
        }

        /// <summary>The current application as the profile manager knows it, or null.</summary>
        public Application GetCurrentApplication(DeviceType deviceType)
        {
            var applicationName = this.GetCurrentApplicationName(deviceType);

            // The frontmost name is null when no app is frontmost, which makes the result null
            // here too.
            return applicationName is null ? null : this._profileManager.GetApplication(applicationName);
        }

        public void LockApplication(DeviceType deviceType, String applicationName)
        {
            this._lockedApplications[deviceType] = applicationName;
            ServiceTelemetrySender.Count(ServiceTelemetrySender.ApplicationLocksCounter);
            Tracer.Trace($"{deviceType} locked to {applicationName}");
        }

        public void UnlockApplication(DeviceType deviceType)
        {
            this._lockedApplications.Remove(deviceType);
            Tracer.Trace($"{deviceType} unlocked");
        }

        /// <summary>The state of a connected device, made on first use; null for an unknown id.</summary>
        public DeviceState GetDeviceState(String deviceId)
        {
            if (!this._deviceStates.TryGetValue(deviceId, out var state))
            {
                // Searches every device manager for the id. A miss is not cached, so a device that
                // connects later is found on the next call.
                var device = this._deviceManagers.SelectMany(manager => manager.GetDevices()).FirstOrDefault(found => found.Id == deviceId);

                if (device is null)
                {
                    return null;
                }

                // Zalbevan2 devices get DeviceState20 and every other type gets DeviceState10.
                // Entries are never removed, so a state stays cached for its id.
                state = this._deviceStates[deviceId] = device.Type == DeviceType.Zalbevan2
                    ? new DeviceState20(deviceId)
                    : new DeviceState10(deviceId);
            }

            return state;
        }
    }
}
