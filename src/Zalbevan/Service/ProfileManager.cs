/*
 * Keeps the profile data in one JSON file: the applications with their profiles, and, per device
 * type, a map from application name to default profile name. The file is read once in the
 * constructor and held in memory. Lookups read only that copy, while each default change rewrites
 * the whole file, counts a telemetry event and traces the change.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;

    public class Profile
    {
        public String Name { get; set; }

        public String DisplayName { get; set; }
    }

    public class Application
    {
        public String Name { get; set; }

        public List<Profile> Profiles { get; set; } = new List<Profile>();
    }

    /// <summary>
    /// The applications with their profiles and the default profile per device type and
    /// application, kept in Profiles.json.
    /// </summary>
    public class ProfileManager
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        private readonly String _filePath;
        private readonly ProfilesFile _profiles;

        public ProfileManager(String filePath)
        {
            this._filePath = filePath;
            // A missing file, or one holding JSON null, starts an empty model; malformed JSON
            // makes JsonSerializer, and so this constructor, throw.
            this._profiles = File.Exists(filePath)
                ? JsonSerializer.Deserialize<ProfilesFile>(File.ReadAllText(filePath), JsonOptions) ?? new ProfilesFile()
                : new ProfilesFile();
        }

        public Application GetApplication(String applicationName)
        {
            return this._profiles.Applications.FirstOrDefault(application => application.Name == applicationName);
        }

        public String GetDefaultApplicationProfileName(DeviceType deviceType, String applicationName)
        {
            // Null when the device type has no defaults yet or the application has none.
            return this._profiles.DefaultProfiles.TryGetValue(deviceType, out var defaults) && defaults.TryGetValue(applicationName, out var profileName)
                ? profileName
                : null;
        }

        /// <summary>The default profile, the same instance the application's Profiles hold; or null.</summary>
        public Profile GetDefaultApplicationProfile(DeviceType deviceType, String applicationName)
        {
            var profileName = this.GetDefaultApplicationProfileName(deviceType, applicationName);

            // Null when the application is unknown or no profile carries the stored name.
            return this.GetApplication(applicationName)?.Profiles.FirstOrDefault(profile => profile.Name == profileName);
        }

        public void SetDefaultApplicationProfile(DeviceType deviceType, String applicationName, String profileName)
        {
            if (!this._profiles.DefaultProfiles.TryGetValue(deviceType, out var defaults))
            {
                // The inner map is created on first use, so setting (Zalbevan1, "A", "P") on an
                // empty model gives DefaultProfiles[Zalbevan1]["A"] = "P".
                defaults = this._profiles.DefaultProfiles[deviceType] = new Dictionary<String, String>();
            }

            defaults[applicationName] = profileName;
            // The file is written synchronously on every call; if the write throws, the change
            // already made in memory stays.
            File.WriteAllText(this._filePath, JsonSerializer.Serialize(this._profiles, JsonOptions));
            ServiceTelemetrySender.Count(ServiceTelemetrySender.ProfileChangesCounter);
            Tracer.Trace($"Default {deviceType} profile of {applicationName}: {profileName}");
        }

        private class ProfilesFile
        {
            public List<Application> Applications { get; set; } = new List<Application>();

            public Dictionary<DeviceType, Dictionary<String, String>> DefaultProfiles { get; set; } = new Dictionary<DeviceType, Dictionary<String, String>>();
        }
    }
}
