/*
 * Builds the status-bar menu and rebuilds it every time AppKit asks for an update. The rebuild
 * clears the menu, then adds items for an optional update notice, opening configuration, profiles,
 * devices, help, legal, version, troubleshooting and quitting, and then replaces localizable
 * titles. Each actionable item's handler hands off to the app delegate, the service's state or
 * profile managers, the shared workspace, or the shared application. Items are localized through a
 * plugin localization engine that must exist before the first rebuild; the key is the plugin name,
 * the menu title and the item's RepresentedObject string. When allowed, construction also writes
 * those titles to an XLIFF file.
 */
namespace BeldaZo
{
    using System;
    using System.Reflection;

    using AppKit;

    using Foundation;

    using Zalbevan;
    using Zalbevan.Service;
    using Zalbevan.Service.Devices.Zalbevan2Devices;

    public partial class ZalbevanMenuDelegate : NSObject, INSMenuDelegate
    {
        private readonly ZalbevanService zalbevanService;
        private readonly AppDelegate appDelegate;
        /// <summary>
        /// Created once in the constructor and used by every rebuild to format titles and look up
        /// translations.
        /// </summary>
        private readonly PluginLocalizationEngine localizationEngine;
        private readonly NSMenu menu;

        /// <summary>
        /// Any exception during setup is logged rather than thrown, so construction always
        /// finishes.
        /// </summary>
        public ZalbevanMenuDelegate(NSMenu menu, AppDelegate appDelegate, ZalbevanService zalbevanService)
        {
            this.menu = menu;
            this.appDelegate = appDelegate;
            this.zalbevanService = zalbevanService;

            try
            {
                var assembly = Assembly.GetExecutingAssembly();

                // This must run before UpdateMenuItems, which formats and translates titles
                // through the engine.
                this.localizationEngine = LocalizationManager.Instance.CreatePluginLocalizationEngine(nameof(BeldaZo), null, assembly);

                // The menu is built first so that the XLIFF export below has items to walk.
                this.UpdateMenuItems();

                // Without permission to create localization files, setup ends after the menu is
                // built.
                if (LocalizationManager.Instance.CanCreateLocalizationFiles() == false)
                {
                    return;
                }
                var xliffFilePath = XliffFileWriter.CreateXliffFilePath(nameof(BeldaZo), this.localizationEngine.PluginName, default(PluginImageSize), false);
                // The file is nested as a section for the plugin name, then the assembly's
                // resource strings, then a group named by plugin name and menu title that holds
                // the item strings.
                using (var xliffWriter = new XliffFileWriter(nameof(BeldaZo), xliffFilePath, false))
                {
                    xliffWriter.WriteStartSection(ActionString.ToString(this.localizationEngine.PluginName));

                    xliffWriter.WriteResourceStrings(assembly, this.localizationEngine.PluginName);
                    xliffWriter.WriteStartGroup(ActionString.ToString(this.localizationEngine.PluginName, this.menu.Title));
                    // The titles exported are the ones currently on the items, already passed
                    // through TranslateMenuItems by the rebuild above.
                    this.WriteStringsToLocalize(xliffWriter, this.menu.Items);
                    xliffWriter.WriteEndGroup();

                    xliffWriter.WriteEndSection();
                }
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "Error initializing menu");
            }
        }

        public void MenuWillHighlightItem(NSMenu menu, NSMenuItem item)
        {
        }

        /// <summary>
        /// The Export attribute binds the Objective-C selector, so AppKit calls this before the
        /// menu opens and the menu reflects the current update, device and profile state each time.
        /// </summary>
        [Export("menuNeedsUpdate:")]
        public void MenuNeedsUpdate(NSMenu menu)
        {
            this.UpdateMenuItems();
        }

        private void UpdateMenuItems()
        {
            // Clearing first keeps repeated rebuilds from duplicating items.
            this.menu.RemoveAllItems();

            if (this.appDelegate.UpdateAvailable)
            {
                // This item has no RepresentedObject, so CanBeLocalized rejects it and its
                // formatted version title is never translated or exported.
                var updateMenuItem = new NSMenuItem(this.localizationEngine.FormatString(nameof(Strings.Menu_UpdateZalbevan), this.appDelegate.UpdateAvailableVersion));
                updateMenuItem.Activated += (sender, e) => { this.UpdateMenuItemClicked(); };

                this.menu.AddItem(updateMenuItem);
            }

            // RepresentedObject holds the handler's name, which becomes the last part of the
            // localization key; CanBeLocalized excludes this particular item, so its title stays
            // as the resource string.
            var openZalbevanMenuItem = new NSMenuItem(Strings.Menu_OpenZalbevan) { RepresentedObject = new NSString(nameof(this.OpenZalbevanClicked)) };

            openZalbevanMenuItem.Activated += (sender, e) => { this.OpenZalbevanClicked(); };

            this.menu.AddItem(openZalbevanMenuItem);

            // The profile section appears only when the device manager reports devices of the CT
            // family type.
            if (this.zalbevanService.ZalbevanService2.DeviceManager.HasDevices(DeviceType.ZalbevanCtFamily) == true)
            {
                this.menu.AddItem(NSMenuItem.SeparatorItem);
                // This header has no handler and no RepresentedObject, so it is inert text that is
                // never localized.
                this.menu.AddItem(new NSMenuItem(Strings.Menu_Profiles));
                var applicationProfilesMenuItem = new NSMenuItem(Strings.Menu_Profiles1);

                applicationProfilesMenuItem.RepresentedObject = new NSString("ProfilesMenuItem");
                this.menu.AddItem(applicationProfilesMenuItem);
                // The submenu must exist before AddProfileMenuItems, which adds straight into
                // profilesMenuItem.Submenu.
                applicationProfilesMenuItem.Submenu = new NSMenu(Strings.Menu_Profiles1);
                this.AddProfileMenuItems(applicationProfilesMenuItem);
            }

            this.menu.AddItem(NSMenuItem.SeparatorItem);

            // The literal title is replaced by TranslateMenuItems when the engine has a string for
            // the key ending in "DevicesMenuItem".
            var devicesItem = new NSMenuItem("Devices");

            devicesItem.RepresentedObject = new NSString("DevicesMenuItem");
            this.menu.AddItem(devicesItem);

            this.AddDeviceMenuItems(this.menu);

            this.menu.AddItem(NSMenuItem.SeparatorItem);

            var helpItem = new NSMenuItem(Strings.Menu_HelpSupport);

            helpItem.RepresentedObject = new NSString(nameof(this.SupportMenuItemClicked));
            helpItem.Activated += (sender, e) => { this.SupportMenuItemClicked(); };
            this.menu.AddItem(helpItem);

            var legalItem = new NSMenuItem(Strings.Menu_Legal);

            legalItem.RepresentedObject = new NSString(nameof(this.LegalMenuItemClicked));
            legalItem.Activated += (sender, e) => { this.LegalMenuItemClicked(); };
            this.menu.AddItem(legalItem);

            // The version part is empty when the companion application is not installed; without a
            // RepresentedObject this title is never localized.
            var version = Helpers.IsZalbevanApplicationInstalled() == true ? Helpers.GetZalbevanApplicationVersion() : "";
            var zalbevanAppItem = new NSMenuItem(this.localizationEngine.FormatString("Zalbevan {0}", version));

            this.menu.AddItem(zalbevanAppItem);

            this.menu.AddItem(NSMenuItem.SeparatorItem);

            var troubleItem = new NSMenuItem(Strings.Menu_Troubleshoot);

            troubleItem.RepresentedObject = new NSString(nameof(this.OpenTroubleshooterClicked));
            troubleItem.Activated += (sender, e) => { this.OpenTroubleshooterClicked(); };
            this.menu.AddItem(troubleItem);

            var quitItem = new NSMenuItem(Strings.Menu_StopZalbevanApplication) { RepresentedObject = new NSString(nameof(this.StopZalbevanClicked)) };

            quitItem.Activated += (sender, e) => { this.StopZalbevanClicked(); };
            this.menu.AddItem(quitItem);

            // Translation runs last, after all items and submenus exist, so nested profile items
            // are covered too.
            this.TranslateMenuItems(this.menu.Items);
        }

        /// <summary>
        /// An item is localizable only if it has a RepresentedObject whose description does not
        /// contain the open-item handler name, case-insensitively. For example,
        /// "OpenTroubleshooterClicked" passes and "DevicesMenuItem" passes, but the open item's own
        /// key fails.
        /// </summary>
        private bool CanBeLocalized(NSMenuItem item)
        {
            if (item.RepresentedObject == null)
            {
                return false;
            }

            return item.RepresentedObject.Description.ContainsNoCase(nameof(this.OpenZalbevanClicked)) == false;
        }

        /// <summary>
        /// Recurses into every non-empty submenu even when the parent item itself was not exported.
        /// </summary>
        private void WriteStringsToLocalize(XliffFileWriter xliffWriter, NSMenuItem[] items)
        {
            foreach (var item in items)
            {
                if (this.CanBeLocalized(item) == true)
                {
                    xliffWriter.WriteString(this.GetMenuLocalizationId(item), item.Title);
                }

                if (item.HasSubmenu == true && item.Submenu.Count > 0)
                {
                    this.WriteStringsToLocalize(xliffWriter, item.Submenu.Items);
                }
            }
        }

        /// <summary>
        /// A title is replaced only when TryGetString finds an entry; otherwise the built-in title
        /// stays.
        /// </summary>
        private void TranslateMenuItems(NSMenuItem[] items)
        {
            foreach (var item in items)
            {
                if (this.CanBeLocalized(item) == true)
                {
                    if (this.localizationEngine.TryGetString(this.GetMenuLocalizationId(item), out var title) == true)
                    {
                        item.Title = title;
                    }
                }
                if (item.HasSubmenu == true && item.Submenu.Count > 0)
                {
                    this.TranslateMenuItems(item.Submenu.Items);
                }
            }
        }

        /// <summary>
        /// Callers reach this only after CanBeLocalized, so RepresentedObject is non-null here; the
        /// key is plugin name, menu title and the represented string.
        /// </summary>
        private string GetMenuLocalizationId(NSMenuItem item)
        {
            return ActionString.ToString(this.localizationEngine.PluginName, this.menu.Title, item.RepresentedObject.Description);
        }

        private void SupportMenuItemClicked()
        {
            // Opens a support web page in the default handler; the returned flag and error are
            // both discarded.
            _ = NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl("https://support.zalbevan.com/article/zalbevan-software-for-macos"), NSWorkspaceLaunchOptions.Default, new NSDictionary(), out var error);
        }

        private void LegalMenuItemClicked()
        {
            _ = NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl("https://support.zalbevan.com/article/software-for-mac-legal"), NSWorkspaceLaunchOptions.Default, new NSDictionary(), out var error);
        }

        private void UpdateMenuItemClicked()
        {
            _ = NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl("https://support.zalbevan.com/article/remote-software-update?os=mac"), NSWorkspaceLaunchOptions.Default, new NSDictionary(), out var error);
        }

        private void RotateImageMenuItemClick(RotationRequest representation)
        {
            (this.zalbevanService.StateManager.GetDeviceState(representation.DeviceId) as DeviceState20)?.SetImageRotation(representation.ImageRotation);
        }

        /// <summary>
        /// Passes the device type and tool name to the state manager's LockApplication.
        /// </summary>
        private void LockPluginToolMenuItemClick(DeviceType deviceType, string pluginToolName)
        {
            this.zalbevanService.StateManager.LockApplication(deviceType, pluginToolName);
        }

        private void UnlockPluginToolMenuItemClick(DeviceType deviceType)
        {
            this.zalbevanService.StateManager.UnlockApplication(deviceType);
        }

        /// <summary>
        /// With no current application, the submenu contains only the configure item.
        /// </summary>
        private void AddProfileMenuItems(NSMenuItem profilesMenuItem)
        {
            var currentApplication = this.zalbevanService.StateManager.GetCurrentApplication(DeviceType.ZalbevanCtFamily);

            if (currentApplication != null)
            {
                var currentApplicationProfileName = this.zalbevanService.ProfileManager.GetDefaultApplicationProfileName(DeviceType.ZalbevanCtFamily, currentApplication.Name);
                var currentApplicationProfile = this.zalbevanService.ProfileManager.GetDefaultApplicationProfile(DeviceType.ZalbevanCtFamily, currentApplication.Name);

                foreach (ApplicationProfile applicationProfile in currentApplication.Profiles)
                {
                    var item = new NSMenuItem(applicationProfile.DisplayName);

                    // The profile that matches the default under == gets a checkmark and no
                    // handler, so choosing it does nothing.
                    if (applicationProfile == currentApplicationProfile)
                    {
                        item.State = NSCellStateValue.On;
                    }
                    else
                    {
                        // Each foreach iteration has its own variable, so each lambda passes its
                        // own profile's name.
                        item.Activated += (sender, e) => { this.ProfileChangeMenuItemClick(applicationProfile.Name); };
                        item.State = NSCellStateValue.Off;
                    }

                    profilesMenuItem.Submenu.AddItem(item);
                }

                // The separator goes only after a profile list, never on its own above the
                // configure item.
                profilesMenuItem.Submenu.AddItem(NSMenuItem.SeparatorItem);
            }

            // The configure item is always added, even when there is no current application.
            var configureProfilesItem = new NSMenuItem(Strings.Menu_Profiles_ConfigureProfiles) { RepresentedObject = new NSString(nameof(this.ConfigureProfilesMenuItemClick)) };

            configureProfilesItem.Activated += (sender, e) => { this.ConfigureProfilesMenuItemClick(); };
            profilesMenuItem.Submenu.AddItem(configureProfilesItem);
        }

        private void ConfigureProfilesMenuItemClick()
        {
            this.appDelegate.OpenConfigurationWindow();
        }

        private void ProfileChangeMenuItemClick(string profileName)
        {
            // The current application is read again at click time, so the default is set for
            // whichever application is current then.
            var currentApplicationName = this.zalbevanService.StateManager.GetCurrentApplicationName(DeviceType.ZalbevanCtFamily);

            this.zalbevanService.ProfileManager.SetDefaultApplicationProfile(DeviceType.ZalbevanCtFamily, currentApplicationName, profileName);
        }

        private void StopZalbevanClicked()
        {
            // Passing this delegate as sender asks the shared application to quit.
            NSApplication.SharedApplication.Terminate(this);
        }

        private void OpenTroubleshooterClicked()
        {
            this.appDelegate.OpenTroubleshooter();
        }

        private void OpenZalbevanClicked()
        {
            this.appDelegate.OpenConfigurationWindow();
        }

        private void OpenConfigurationWindow()
        {
            this.appDelegate.OpenConfigurationWindow();
        }

        private bool IsConfigurationWindowOpen()
        {
            return this.appDelegate.IsConfigurationWindowOpen();
        }

        private void CloseConfigurationWindow()
        {
            this.appDelegate.CloseConfigurationWindow();
        }

        /// <summary>
        /// The device list item is added before the device settings items, both directly into the
        /// top menu.
        /// </summary>
        private void AddDeviceMenuItems(NSMenu menu)
        {
            this.AddDeviceListMenuItem();
            this.AddDeviceSettingsMenuItems(menu);
        }

        private void AddDeviceListMenuItem()
        {
            // Only the first device is used, and only to take its type's display name.
            var zalbevan1Devices = this.zalbevanService.ZalbevanService1.DeviceManager.GetDevices();

            // The method returns without adding anything when there are no devices or the first
            // entry is null.
            if (zalbevan1Devices.Length == 0 || zalbevan1Devices[0] == null)
            {
                return;
            }

            var productName = zalbevan1Devices[0].Type.GetDisplayName();
            var deviceListMenuItem = new NSMenuItem(productName);

            // The submenu starts empty, and the item's Tag is set to 1.
            deviceListMenuItem.Submenu = new NSMenu(productName);
            deviceListMenuItem.Tag = 1;
            this.menu.AddItem(deviceListMenuItem);
        }

        /// <summary>
        /// An immutable pair of device id and rotation value that RotateImageMenuItemClick passes
        /// to the device state.
        /// </summary>
        private class RotationRequest
        {
            public RotationRequest(string deviceId, int imageRotation)
            {
                this.DeviceId = deviceId;
                this.ImageRotation = imageRotation;
            }

            public string DeviceId { get; }

            public int ImageRotation { get; }
        }
    }
}
