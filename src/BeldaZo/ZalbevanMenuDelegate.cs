/*
 * Builds the items of an AppKit menu and rebuilds them each time AppKit asks the delegate through
 * menuNeedsUpdate:. The constructor stores the menu, the app delegate and the service, creates a
 * plugin localization engine, builds the items once and, when the localization manager allows it,
 * exports the localizable item titles to an XLIFF file. Each rebuild clears the menu, adds items
 * in a fixed order, then replaces titles with translations. Translations are looked up by an id
 * made of the plugin name, the menu title and the item's RepresentedObject description. Activated
 * items forward to AppDelegate, open URLs through NSWorkspace, or change device state, application
 * locks and default profiles through the service's StateManager and ProfileManager.
 */
namespace BeldaZo
{
    using System;
    using System.Linq;
    using System.Reflection;

    using Foundation;

    using AppKit;

    using Zalbevan;
    using Zalbevan.Service;
    using Zalbevan.Service.Devices.Zalbevan1Devices;
    using Zalbevan.Service.Devices.Zalbevan2Devices;

    public partial class ZalbevanMenuDelegate : NSObject, INSMenuDelegate
    {
        /// <summary>
        /// Gives access to both device managers and to the state and profile managers that the menu
        /// reads on every rebuild and changes from item handlers.
        /// </summary>
        private readonly ZalbevanService zalbevanService;
        private readonly AppDelegate appDelegate;
        private readonly PluginLocalizationEngine translations;
        /// <summary>
        /// The menu this delegate fills. Every rebuild clears and refills it, and its Title is part
        /// of every localization id, including the ids of submenu items.
        /// </summary>
        private readonly NSMenu menu;
        
        /// <summary>
        /// Any exception from localization setup, the first build or the XLIFF export is passed to
        /// Tracer.Error and swallowed, so the constructor itself does not throw.
        /// </summary>
        public ZalbevanMenuDelegate(NSMenu menu, AppDelegate appDelegate, ZalbevanService zalbevanService)
        {
            this.menu = menu;
            this.appDelegate = appDelegate;
            this.zalbevanService = zalbevanService;

            try
            {
                var assembly = Assembly.GetExecutingAssembly();

                // Must be assigned before UpdateMenuItems runs, because the build formats titles
                // with FormatString and ends with TryGetString lookups.
                this.translations = LocalizationManager.Instance.CreatePluginLocalizationEngine(StringResources.Lookup(35682), null, assembly);

                // The menu must be built before the export below, because the export walks the
                // current items. Only entries present at construction are written, so the profiles
                // submenu is exported only if a Zalbevan2 device is connected at that moment.
                this.UpdateMenuItems();

                if(LocalizationManager.Instance.CanCreateLocalizationFiles())
                {
                    var filePath = XliffFileWriter.CreateXliffFilePath(StringResources.Lookup(35423), this.translations.PluginName, PluginImageSize.None, false);

                    // The using block disposes the writer both after the section is finished and
                    // when a write throws part-way.
                    using(var writer = new XliffFileWriter(StringResources.Lookup(35682), filePath, false))
                    {
                        // Calls are nested: the section holds the assembly's resource strings and
                        // one group named after the plugin and the menu title. That group holds
                        // the menu's item titles, and each start call is closed by the matching
                        // end call below.
                        writer.WriteStartSection(ActionString.ToString(this.translations.PluginName));
                        writer.WriteResourceStrings(assembly, this.translations.PluginName);
                        writer.WriteStartGroup(ActionString.ToString(this.translations.PluginName, this.menu.Title));
                        // The titles written are the ones left after UpdateMenuItems ran
                        // TranslateMenuItems, so an item that already had a translation is
                        // exported under its translated title.
                        this.WriteStringsToLocalize(writer, this.menu.Items);
                        writer.WriteEndGroup();
                        writer.WriteEndSection();
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "ZalbevanMenuDelegate");
            }
        }

        public void MenuWillHighlightItem(NSMenu menu, NSMenuItem item) { }

        /// <summary>
        /// The export maps the Objective-C selector, so AppKit calls this before it shows the menu.
        /// Update availability, connected devices and the current application are therefore read
        /// fresh each time the menu opens.
        /// </summary>
        [Foundation.Export("menuNeedsUpdate:")]
        public void MenuNeedsUpdate(NSMenu o)
        {
            this.UpdateMenuItems();
        }

        /// <summary>
        /// Rebuilds the whole menu from scratch. Handlers are attached only to newly created items,
        /// and RemoveAllItems drops the previous ones, so handlers do not pile up across rebuilds.
        /// </summary>
        private void UpdateMenuItems()
        {
            NSMenuItem openZalbevanMenuItem, devicesMenuItem, supportMenuItem, legalMenuItem, versionMenuItem, troubleshooterMenuItem, quitMenuItem;

            this.menu.RemoveAllItems();

            // This item has no RepresentedObject, so the translation pass at the end leaves its
            // already formatted title as it is.
            if(this.appDelegate.UpdateAvailable)
            {
                var updateAvailableMenuItem = new NSMenuItem(this.translations.FormatString("MenuItem.UpdateAvailable", this.appDelegate.UpdateAvailableVersion));
                
                updateAvailableMenuItem.Activated += this.UpdateMenuItem_Activated;
                
                this.menu.AddItem(updateAvailableMenuItem);
            }

            openZalbevanMenuItem = new NSMenuItem(StringResources.Lookup(36226));
            // A RepresentedObject both marks an item as localizable and supplies the last part of
            // its localization id.
            openZalbevanMenuItem.RepresentedObject = new NSString("OpenZalbevan");
            openZalbevanMenuItem.Activated += this.OpenZalbevanMenuItem_Activated;
            this.menu.AddItem(openZalbevanMenuItem);

            // The profile section appears only while a Zalbevan2 device is connected.
            if(this.zalbevanService.ZalbevanService2.DeviceManager.HasDevices(DeviceType.Zalbevan2))
            {
                this.menu.AddItem(NSMenuItem.SeparatorItem);
                // A plain heading with no RepresentedObject and no handler; the translation pass
                // and the XLIFF export skip it.
                this.menu.AddItem(new NSMenuItem(StringResources.Lookup(33571)));

                var applicationProfilesMenuItem = new NSMenuItem(StringResources.Lookup(36070));
                applicationProfilesMenuItem.RepresentedObject = new NSString(StringResources.Lookup(36053));
                this.menu.AddItem(applicationProfilesMenuItem);
                // The submenu must exist before the next call, because
                // AddCurrentApplicationProfilesMenuItem adds its entries to
                // appProfileMenu.Submenu.
                applicationProfilesMenuItem.Submenu = new NSMenu(StringResources.Lookup(36070));

                this.AddCurrentApplicationProfilesMenuItem(applicationProfilesMenuItem);
            }

            this.menu.AddItem(NSMenuItem.SeparatorItem);

            devicesMenuItem = new NSMenuItem(StringResources.Lookup(33708));
            devicesMenuItem.RepresentedObject = new NSString(StringResources.Lookup(33741));
            this.menu.AddItem(devicesMenuItem);

            // Device entries are appended to the same top-level menu, directly after the devices
            // heading.
            this.AddDeviceSection(this.menu);

            this.menu.AddItem(NSMenuItem.SeparatorItem);
            
            supportMenuItem = new NSMenuItem(StringResources.Lookup(33751));
            supportMenuItem.RepresentedObject = new NSString("Support");
            supportMenuItem.Activated += this.SupportMenuItem_Activated;
            this.menu.AddItem(supportMenuItem);

            legalMenuItem = new NSMenuItem(StringResources.Lookup(33702));
            legalMenuItem.RepresentedObject = new NSString("Legal");
            legalMenuItem.Activated += this.LegalMenuItem_Activated;
            this.menu.AddItem(legalMenuItem);

            string zalbevanVersion;

            // When the application is not installed, FormatString receives an empty version
            // string.
            if(!Helpers.IsZalbevanApplicationInstalled())
            {
                zalbevanVersion = "";
            }
            else
            {
                zalbevanVersion = Helpers.GetZalbevanApplicationVersion();
            }

            versionMenuItem = new NSMenuItem(this.translations.FormatString("MenuItem.Version", zalbevanVersion));
            this.menu.AddItem(versionMenuItem);

            this.menu.AddItem(NSMenuItem.SeparatorItem);

            troubleshooterMenuItem = new NSMenuItem(StringResources.Lookup(33525));
            troubleshooterMenuItem.RepresentedObject = new NSString("Troubleshooter");
            troubleshooterMenuItem.Activated += this.TroubleShooterMenuItem_Activated;
            this.menu.AddItem(troubleshooterMenuItem);

            quitMenuItem = new NSMenuItem(StringResources.Lookup(33412));
            quitMenuItem.RepresentedObject = new NSString("Quit");
            quitMenuItem.Activated += this.StopZalbevanMenuItem_Activated;
            this.menu.AddItem(quitMenuItem);
           
            // Runs last, so that every item, including every submenu item, exists before titles
            // are replaced.
            this.TranslateMenuItems(this.menu.Items);
        }

        /// <summary>
        /// Items without a RepresentedObject are skipped. So are items whose description passes
        /// ContainsNoCase with "Static". For example, "OpenZalbevan" is localizable.
        /// </summary>
        private bool CanBeLocalized(NSMenuItem item)
        {
            return (item.RepresentedObject is null) ? false : !item.RepresentedObject.Description.ContainsNoCase("Static");
        }

        /// <summary>
        /// Walks the item tree depth first. An item that is not localizable still has its submenu
        /// walked, which is how the device and profile submenus are reached. Submenus with zero
        /// items are not entered.
        /// </summary>
        private void WriteStringsToLocalize(XliffFileWriter writer, NSMenuItem[] menuItems)
        {
            foreach(var menuItem in menuItems)
            {
                if(this.CanBeLocalized(menuItem))
                {
                    writer.WriteString(this.GetMenuLocalizationId(menuItem), menuItem.Title);
                }

                if(menuItem.HasSubmenu && menuItem.Submenu.Count > 0)
                {
                    this.WriteStringsToLocalize(writer, menuItem.Submenu.Items);
                }
            }
        }

        /// <summary>
        /// Mirrors WriteStringsToLocalize. An item keeps its current title when TryGetString finds
        /// no entry for its id.
        /// </summary>
        private void TranslateMenuItems(NSMenuItem[] menuItems)
        {
            foreach(var menuItem in menuItems)
            {
                if(this.CanBeLocalized(menuItem))
                {
                    string translation = null;
                    if(this.translations.TryGetString(this.GetMenuLocalizationId(menuItem), ref translation))
                    {
                        menuItem.Title = translation;
                    }
                }

                if(menuItem.HasSubmenu && menuItem.Submenu.Count > 0)
                {
                    this.TranslateMenuItems(menuItem.Submenu.Items);
                }
            }
        }

        /// <summary>
        /// Called only for items that passed CanBeLocalized, so RepresentedObject is not null here.
        /// Submenu items also use the top-level menu's Title, not their own submenu's title.
        /// </summary>
        private string GetMenuLocalizationId(NSMenuItem menuItem)
        {
            return ActionString.ToString(this.translations.PluginName, this.menu.Title, menuItem.RepresentedObject.Description);
        }

        private void SupportMenuItemClicked()
        {
            // WithoutActivation asks NSWorkspace not to bring the opened application to the front.
            // The returned flag and the error out-parameter are both discarded.
            _ = NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(StringResources.Lookup(34641)), NSWorkspaceLaunchOptions.WithoutActivation, new NSDictionary(), out _);
        }

        private void LegalMenuItemClicked()
        {
            _ = NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(StringResources.Lookup(34608)), NSWorkspaceLaunchOptions.WithoutActivation, new NSDictionary(), out _);
        }

        private void UpdateMenuItemClicked()
        {
            _ = NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(StringResources.Lookup(34581)), NSWorkspaceLaunchOptions.WithoutActivation, new NSDictionary(), out _);
        }

        /// <summary>
        /// When the device has no state, or its state is not a DeviceState20, the null-conditional
        /// call does nothing.
        /// </summary>
        private void RotateImageMenuItemClick(RotateImageMenuItem deviceParam)
        {
            (this.zalbevanService.StateManager.GetDeviceState(deviceParam.DeviceId) as DeviceState20)?.SetImageRotation(deviceParam.ImageRotation);
        }

        private void LockPluginToolMenuItemClick(DeviceType type, string pluginName)
        {
            this.zalbevanService.StateManager.LockApplication(type, pluginName);
        }

        private void UnlockPluginToolMenuItemClick(DeviceType type)
        {
            this.zalbevanService.StateManager.UnlockApplication(type);
        }

        private void ConfigureProfilesMenuItemClick()
        {
            this.appDelegate.OpenConfigurationWindow();
        }

        /// <summary>
        /// Makes the chosen profile the default for whichever application StateManager reports as
        /// current for Zalbevan2 at the moment of the click.
        /// </summary>
        private void ProfileChangeMenuItemClick(string profileName)
        {
            var currentDeviceType = DeviceType.Zalbevan2;
            var currentApplicationName = this.zalbevanService.StateManager.GetCurrentApplicationName(currentDeviceType);

            this.zalbevanService.ProfileManager.SetDefaultApplicationProfile(currentDeviceType, currentApplicationName, profileName);
        }

        private void StopZalbevanClicked()
        {
            // Passes this delegate as the sender of the terminate request.
            NSApplication.SharedApplication.Terminate(this);
        }
        private void OpenTroubleshooterClicked()
        {
            appDelegate.OpenTroubleshooter();
        }
        private void OpenZalbevanClicked()
        {
            appDelegate.OpenConfigurationWindow();
        }

        private void OpenConfigurationWindow()
        {
            appDelegate.OpenConfigurationWindow();
        }

        private bool IsConfigurationWindowOpen()
        {
            return appDelegate.IsConfigurationWindowOpen();
        }

        private void CloseConfigurationWindow()
        {
            appDelegate.CloseConfigurationWindow();
        }

        /// <summary>
        /// Each *_Activated handler has the EventHandler signature that NSMenuItem.Activated needs,
        /// and forwards to a parameterless method.
        /// </summary>
        private void UpdateMenuItem_Activated(object sender, EventArgs e)
        {
            this.UpdateMenuItemClicked();
        }

        private void OpenZalbevanMenuItem_Activated(object sender, EventArgs e)
        {
            this.OpenZalbevanClicked();
        }

        private void SupportMenuItem_Activated(object sender, EventArgs e)
        {
            this.SupportMenuItemClicked();
        }

        private void LegalMenuItem_Activated(object sender, EventArgs e)
        {
            this.LegalMenuItemClicked();
        }

        private void TroubleShooterMenuItem_Activated(object sender, EventArgs e)
        {
            this.OpenTroubleshooterClicked();
        }

        private void StopZalbevanMenuItem_Activated(object sender, EventArgs e)
        {
            this.StopZalbevanClicked();
        }

        /// <summary>
        /// With no current application, the submenu holds only the manage-profiles item. Otherwise
        /// it lists that application's profiles, then a separator, then that item.
        /// </summary>
        private void AddCurrentApplicationProfilesMenuItem(NSMenuItem appProfileMenu)
        {
            var currentDeviceType = DeviceType.Zalbevan2;
            var currentApplication = this.zalbevanService.StateManager.GetCurrentApplication(currentDeviceType);

            if(currentApplication != null)
            {
#pragma warning disable CS0219 // Variable is assigned but its value is never used
                var preselectedProfileName = this.zalbevanService.ProfileManager.GetDefaultApplicationProfileName(currentDeviceType, currentApplication.Name);
#pragma warning restore CS0219 // Variable is assigned but its value is never used
                // Compared with == against each listed profile. The matching entry is shown
                // checked and gets no handler, so choosing it again changes nothing.
                var preselectedProfile = this.zalbevanService.ProfileManager.GetDefaultApplicationProfile(currentDeviceType, currentApplication.Name);

                foreach(var profile in currentApplication.Profiles)
                {
                    var profileMenuItem = new NSMenuItem(profile.DisplayName);
                    //the preselected profile is shown as selected
                    if(profile == preselectedProfile)
                    {
                        profileMenuItem.State = NSCellStateValue.On;
                    }
                    else
                    {
                        // The foreach variable is fresh on each iteration, so every lambda sets
                        // the default to its own profile's Name, not to the last one in the loop.
                        profileMenuItem.Activated += (o, e) =>
                        {
                            this.ProfileChangeMenuItemClick(profile.Name);
                        };
                        profileMenuItem.State = NSCellStateValue.Off;
                    }
                    appProfileMenu.Submenu.AddItem(profileMenuItem);
                }

                appProfileMenu.Submenu.AddItem(NSMenuItem.SeparatorItem);
            }

            var manageProfilesMenuItem = new NSMenuItem(StringResources.Lookup(34807));
            // Gives this item a localization id, so the recursive translation pass reaches it
            // inside the profiles submenu.
            manageProfilesMenuItem.RepresentedObject = new NSString("ManageProfiles");
            manageProfilesMenuItem.Activated += (o, e) =>
            {
                this.ConfigureProfilesMenuItemClick();
            };
            appProfileMenu.Submenu.AddItem(manageProfilesMenuItem);
        }

        /// <summary>
        /// Zalbevan1 heading entries are added first, then one entry per Zalbevan2 device, all at
        /// the current end of the given menu.
        /// </summary>
        private void AddDeviceSection(NSMenu submenu)
        {
            SubmenuHolder holder;
            holder.Menu = submenu;

            this.AddDevicesMenuItems();
            this.AddZalbevan2DevicesMenuItems(ref holder);
        }

        /// <summary>
        /// One item per Zalbevan2 device, with a submenu of image rotations (the current one
        /// checked), locking to the current application (when there is one) and unlocking.
        /// </summary>
        private void AddZalbevan2DevicesMenuItems(ref SubmenuHolder holder)
        {
            var deviceType = DeviceType.Zalbevan2;
            // Read once before the loop, so every device's lock item and lambda use the same
            // application name.
            var currentApplicationName = this.zalbevanService.StateManager.GetCurrentApplicationName(deviceType);

            foreach(var device in this.zalbevanService.ZalbevanService2.DeviceManager.GetDevices())
            {
                // Device items have no RepresentedObject, so their formatted titles are not
                // replaced, but their submenus are still walked by the translation pass.
                var deviceMenuItem = new NSMenuItem(this.translations.FormatString("MenuItem.Device", device.Type.GetDisplayName(), device.Id));
                deviceMenuItem.Submenu = new NSMenu(deviceMenuItem.Title);
                var deviceState = this.zalbevanService.StateManager.GetDeviceState(device.Id) as DeviceState20;

                // Exactly one of the four fixed angles is checked when it equals the state's
                // ImageRotation. For example, a rotation of 90 checks the second item. When
                // deviceState is null, comparing null with the angle is false, so all four stay
                // off.
                foreach(var imageRotation in new[] { 0, 90, 180, 270 })
                {
                    // Created per iteration, so each lambda carries its own device id and angle.
                    var rotateImageMenuItem = new RotateImageMenuItem(device.Id, imageRotation);
                    var rotationMenuItem = new NSMenuItem(this.translations.FormatString("MenuItem.ImageRotation", imageRotation));
                    rotationMenuItem.State = deviceState?.ImageRotation == imageRotation ? NSCellStateValue.On : NSCellStateValue.Off;
                    rotationMenuItem.Activated += (o, e) =>
                    {
                        this.RotateImageMenuItemClick(rotateImageMenuItem);
                    };
                    deviceMenuItem.Submenu.AddItem(rotationMenuItem);
                }

                deviceMenuItem.Submenu.AddItem(NSMenuItem.SeparatorItem);

                // Locking needs an application name, so the lock item is left out when the name is
                // null or empty. The unlock item is added in every case.
                if(!currentApplicationName.IsNullOrEmpty())
                {
                    var lockMenuItem = new NSMenuItem(this.translations.FormatString("MenuItem.LockToApplication", currentApplicationName));
                    lockMenuItem.Activated += (o, e) =>
                    {
                        this.LockPluginToolMenuItemClick(deviceType, currentApplicationName);
                    };
                    deviceMenuItem.Submenu.AddItem(lockMenuItem);
                }

                var unlockMenuItem = new NSMenuItem(this.translations.FormatString("MenuItem.Unlock"));
                unlockMenuItem.Activated += (o, e) =>
                {
                    this.UnlockPluginToolMenuItemClick(deviceType);
                };
                deviceMenuItem.Submenu.AddItem(unlockMenuItem);

                // holder.Menu is the menu given to AddDeviceSection, which is the top-level menu
                // in the only call shown.
                holder.Menu.AddItem(deviceMenuItem);
            }
        }

        /// <summary>
        /// Adds at most one heading for all Zalbevan1 devices, named after the first device's type
        /// display name, with an empty submenu. Nothing is added when the array is empty or its
        /// first entry is null.
        /// </summary>
        private void AddDevicesMenuItems()
        {
            var zalbevan1Devices = this.zalbevanService.ZalbevanService1.DeviceManager.GetDevices();
            // The length test runs first, so an empty array is never indexed.
            if(zalbevan1Devices.Length == 0 || zalbevan1Devices[0] == null)
            {
                return;
            }

            //Create LD 1.0 menu
            var deviceHeadingTitle = zalbevan1Devices[0].Type.GetDisplayName();
            var deviceHeadingMenuItem = new NSMenuItem(deviceHeadingTitle);
            deviceHeadingMenuItem.Submenu = new NSMenu(deviceHeadingTitle);
            deviceHeadingMenuItem.Tag = 1;

            this.menu.AddItem(deviceHeadingMenuItem);
        }

        /// <summary>
        /// Immutable pair of device id and angle, captured by each rotation item's handler.
        /// </summary>
        private class RotateImageMenuItem
        {
            private readonly string deviceId;
            private readonly int imageRotation;

            public RotateImageMenuItem(string deviceId, int imageRotation)
            {
                this.deviceId = deviceId;
                this.imageRotation = imageRotation;
            }

            public string DeviceId
            {
                get
                {
                    return this.deviceId;
                }
            }

            public int ImageRotation
            {
                get
                {
                    return this.imageRotation;
                }
            }
        }

        /// <summary>
        /// Wraps the target menu in a struct passed by ref to AddZalbevan2DevicesMenuItems.
        /// </summary>
        private struct SubmenuHolder
        {
            public NSMenu Menu;
        }
    }
}
