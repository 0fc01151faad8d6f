// Stand-in for macOS AppKit (Xamarin.Mac bindings): only the members the project calls. The app
// loop serves the main thread's queued work and commands read from standard input (menu, select,
// activate, quit); host effects are printed on standard output.
namespace AppKit
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Xml.Linq;

    using Foundation;

    using ObjCRuntime;

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification)
        {
        }

        public virtual void WillTerminate(NSNotification notification)
        {
        }
    }

    public class NSApplication : NSObject
    {
        public static NSApplication SharedApplication { get; } = new NSApplication();

        public NSApplicationDelegate Delegate { get; set; }

        /// <summary>Makes the calling thread the main thread.</summary>
        public static void Init()
        {
            Runtime.MakeMainThread();
        }

        /// <summary>
        /// Creates the delegate the storyboard named in Info.plist gives the application, calls
        /// DidFinishLaunching, then serves the main thread until the app is terminated.
        /// </summary>
        public static void Main(String[] args)
        {
            Runtime.MakeMainThread();
            var info = NSDictionary.FromFile(Path.Combine(AppContext.BaseDirectory, "Info.plist"))
                ?? throw new FileNotFoundException("no Info.plist beside the program");
            var storyboardName = info["NSMainStoryboardFile"]?.Description
                ?? throw new InvalidOperationException("Info.plist names no NSMainStoryboardFile");
            var storyboard = XDocument.Load(Path.Combine(AppContext.BaseDirectory, storyboardName + ".storyboard"));
            var delegateId = storyboard.Descendants("application").Descendants("outlet")
                .FirstOrDefault(o => (String)o.Attribute("property") == "delegate")?.Attribute("destination")?.Value
                ?? throw new InvalidOperationException("the storyboard's application has no delegate outlet");
            var className = storyboard.Descendants().FirstOrDefault(e => (String)e.Attribute("id") == delegateId)?.Attribute("customClass")?.Value
                ?? throw new InvalidOperationException($"the storyboard has no object {delegateId} with a customClass");
            var type = Assembly.GetEntryAssembly().GetTypes()
                .FirstOrDefault(t => typeof(NSApplicationDelegate).IsAssignableFrom(t) && t.GetCustomAttribute<RegisterAttribute>()?.Name == className)
                ?? throw new TypeLoadException($"no application delegate class is registered as {className}");

            NSApplicationDelegate appDelegate = null;
            Runtime.Callback(() => appDelegate = (NSApplicationDelegate)type.GetConstructor(Type.EmptyTypes)
                .Invoke(BindingFlags.DoNotWrapExceptions, null, null, null));
            SharedApplication.Delegate = appDelegate;
            Runtime.Callback(() => appDelegate.DidFinishLaunching(new NSNotification()));

            new Thread(() =>
            {
                String line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    var command = line;
                    Runtime.RunOnMainThread(() => RunCommand(command), false);
                }
            }) { IsBackground = true, Name = "Commands" }.Start();

            Runtime.RunLoop();
        }

        /// <summary>Runs one command: menu, select A/B, activate NAME or quit.</summary>
        public static void RunCommand(String line)
        {
            var command = line.Trim();
            var space = command.IndexOf(' ');
            var verb = space < 0 ? command : command.Substring(0, space);
            var argument = space < 0 ? "" : command.Substring(space + 1).Trim();
            switch (verb)
            {
                case "":
                    break;
                case "menu" when argument.Length == 0:
                    var menu = OpenMenu();
                    if (menu != null)
                    {
                        Console.WriteLine("menu");
                        PrintMenu(menu, 1);
                    }
                    break;
                case "select" when argument.Length > 0:
                    if (OpenMenu() is NSMenu root)
                    {
                        var item = FindItem(root, argument.Split('/'));
                        if (item == null)
                        {
                            Console.WriteLine($"no menu item {argument}");
                        }
                        else
                        {
                            Runtime.Callback(item.Activate);
                        }
                    }
                    break;
                case "activate" when argument.Length > 0:
                    NSWorkspace.SharedWorkspace.FrontmostApplication = new NSRunningApplication { LocalizedName = argument };
                    Console.WriteLine($"frontmost application: {argument}");
                    break;
                case "quit" when argument.Length == 0:
                    SharedApplication.Terminate(SharedApplication);
                    break;
                default:
                    Console.WriteLine($"unknown command: {line}");
                    break;
            }
        }

        /// <summary>Calls WillTerminate on the delegate, if one is set, and exits.</summary>
        public void Terminate(NSObject sender)
        {
            var appDelegate = this.Delegate;
            if (appDelegate != null)
            {
                Runtime.Callback(() => appDelegate.WillTerminate(new NSNotification()));
            }

            Environment.Exit(0);
        }

        /// <summary>The menu of the newest status item, after its delegate's menuNeedsUpdate:.</summary>
        private static NSMenu OpenMenu()
        {
            var menu = NSStatusBar.SystemStatusBar.LastItem?.Menu;
            if (menu == null)
            {
                Console.WriteLine("no menu");
                return null;
            }

            var menuDelegate = menu.Delegate;
            var method = menuDelegate?.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == "menuNeedsUpdate:");
            if (method != null)
            {
                Runtime.Callback(() => method.Invoke(menuDelegate, BindingFlags.DoNotWrapExceptions, null, new Object[] { menu }, null));
            }

            return menu;
        }

        private static void PrintMenu(NSMenu menu, Int32 depth)
        {
            foreach (var item in menu.Items)
            {
                var text = item.IsSeparatorItem ? "---" : (item.State == NSCellStateValue.On ? "[x] " : "") + item.Title;
                Console.WriteLine(new String(' ', 2 * depth) + text);
                if (item.HasSubmenu)
                {
                    PrintMenu(item.Submenu, depth + 1);
                }
            }
        }

        private static NSMenuItem FindItem(NSMenu menu, String[] titles)
        {
            NSMenuItem item = null;
            foreach (var title in titles)
            {
                item = menu?.Items.FirstOrDefault(i => !i.IsSeparatorItem && i.Title == title);
                menu = item?.Submenu;
            }

            return item;
        }
    }

    public enum NSStatusItemLength
    {
        Variable = -1
    }

    public class NSStatusBar : NSObject
    {
        private readonly List<NSStatusItem> items = new List<NSStatusItem>();

        public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();

        internal NSStatusItem LastItem
        {
            get
            {
                lock (this.items)
                {
                    return this.items.LastOrDefault();
                }
            }
        }

        /// <summary>
        /// The length argument is ignored here, while AppKit uses it to size the item. Each call
        /// appends to the list, and the stub's menu commands open the menu of the last entry in it.
        /// </summary>
        public NSStatusItem CreateStatusItem(NSStatusItemLength length)
        {
            var item = new NSStatusItem();
            lock (this.items)
            {
                this.items.Add(item);
            }

            return item;
        }
    }

    public class NSStatusItem : NSObject
    {
        private Boolean visible = true;

        internal NSStatusItem()
        {
            this.Button = new NSStatusBarButton(this);
        }

        public Boolean Visible
        {
            get => this.visible;
            set
            {
                if (this.visible != value)
                {
                    this.visible = value;
                    this.PrintState();
                }
            }
        }

        public String Title { get; set; }

        public Boolean HighlightMode { get; set; }

        public NSStatusBarButton Button { get; }

        public NSMenu Menu { get; set; }

        internal void PrintState()
        {
            Console.WriteLine($"status item {(this.visible ? "shown" : "hidden")}, image {this.Button.Image?.Name ?? "none"}");
        }
    }

    public class NSStatusBarButton : NSObject
    {
        private readonly NSStatusItem item;
        private NSImage image;

        internal NSStatusBarButton(NSStatusItem item)
        {
            this.item = item;
        }

        public NSImage Image
        {
            get => this.image;
            set
            {
                if (this.image != value)
                {
                    this.image = value;
                    this.item.PrintState();
                }
            }
        }
    }

    public class NSImage : NSObject
    {
        private static readonly Dictionary<String, NSImage> images = new Dictionary<String, NSImage>();

        private NSImage(String name)
        {
            this.Name = name;
        }

        public String Name { get; }

        /// <summary>The image of the file &lt;name&gt;.png beside the program, one instance per name; null when there is none.</summary>
        public static NSImage ImageNamed(String name)
        {
            lock (images)
            {
                if (!images.TryGetValue(name, out var image) && File.Exists(Path.Combine(AppContext.BaseDirectory, name + ".png")))
                {
                    image = images[name] = new NSImage(name);
                }

                return image;
            }
        }
    }

    /// <summary>The delegate's menuNeedsUpdate: is found through its [Export].</summary>
    public interface INSMenuDelegate
    {
    }

    public class NSMenu : NSObject
    {
        private readonly List<NSMenuItem> items = new List<NSMenuItem>();

        public NSMenu(String title)
        {
            this.Title = title;
        }

        public String Title { get; set; }

        public INSMenuDelegate Delegate { get; set; }

        public NSMenuItem[] Items => this.items.ToArray();

        public nint Count => this.items.Count;

        public void RemoveAllItems()
        {
            this.items.Clear();
        }

        public void AddItem(NSMenuItem item)
        {
            this.items.Add(item);
        }
    }

    public enum NSCellStateValue
    {
        Off,
        On
    }

    public class NSMenuItem : NSObject
    {
        public NSMenuItem(String title)
        {
            this.Title = title;
        }

        public event EventHandler Activated;

        /// <summary>A new separator item on each call.</summary>
        public static NSMenuItem SeparatorItem => new NSMenuItem("") { IsSeparatorItem = true };

        public String Title { get; set; }

        public NSObject RepresentedObject { get; set; }

        public NSMenu Submenu { get; set; }

        public Boolean HasSubmenu => this.Submenu != null;

        public NSCellStateValue State { get; set; }

        public nint Tag { get; set; }

        public Boolean IsSeparatorItem { get; private set; }

        internal void Activate()
        {
            this.Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    public enum NSAlertStyle
    {
        Informational
    }

    public class NSAlert : NSObject
    {
        public NSAlertStyle AlertStyle { get; set; }

        public String MessageText { get; set; }

        public String InformativeText { get; set; }

        /// <summary>Prints the alert and answers with the first button (1000) at once.</summary>
        public nint RunModal()
        {
            // AppKit shows a dialog and blocks until a button is pressed. This stub shows nothing
            // and never waits, so code after RunModal goes straight on.
            Console.WriteLine($"alert: {this.MessageText} {this.InformativeText}");
            return 1000;
        }
    }

    [Flags]
    public enum NSWorkspaceLaunchOptions : UInt64
    {
        WithoutActivation = 1 << 9
    }

    public class NSWorkspace : NSObject
    {
        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

        /// <summary>Null until the activate command names one.</summary>
        public NSRunningApplication FrontmostApplication { get; internal set; }

        /// <summary>
        /// AppKit hands the URL to the system to open it, and that can fail with an error. This
        /// stub ignores the options and the configuration, only prints the URL, and always reports
        /// success.
        /// </summary>
        public Boolean OpenUrl(NSUrl url, NSWorkspaceLaunchOptions options, NSDictionary configuration, out NSError error)
        {
            Console.WriteLine($"URL opened: {url.AbsoluteString}");
            error = null;
            return true;
        }
    }

    public class NSRunningApplication : NSObject
    {
        public String LocalizedName { get; internal set; }

        public String BundleIdentifier { get; internal set; }

        /// <summary>Running processes whose executable has an Info.plist beside it with this bundle id.</summary>
        public static NSRunningApplication[] GetRunningApplications(String bundleIdentifier)
        {
            var found = new List<NSRunningApplication>();
            // Unlike AppKit, which asks the system for its running applications, this stub walks
            // /proc. It only finds processes on a system with procfs whose executable sits beside
            // an Info.plist.
            foreach (var folder in Directory.EnumerateDirectories("/proc"))
            {
                try
                {
                    var executable = Int32.TryParse(Path.GetFileName(folder), out _) ? new FileInfo(Path.Combine(folder, "exe")).LinkTarget : null;
                    var info = executable == null ? null : NSDictionary.FromFile(Path.Combine(Path.GetDirectoryName(executable), "Info.plist"));
                    var id = info?["CFBundleIdentifier"]?.Description;
                    if (id != null && id == bundleIdentifier)
                    {
                        found.Add(new NSRunningApplication { LocalizedName = info["CFBundleName"]?.Description ?? Path.GetFileName(executable), BundleIdentifier = id });
                    }
                }
                catch (Exception)
                {
                    // A process that is gone or cannot be read is skipped.
                }
            }

            return found.ToArray();
        }
    }

    [Flags]
    public enum NSEventModifierMask : UInt64
    {
        ShiftKeyMask = 1 << 17,
        ControlKeyMask = 1 << 18,
        AlternateKeyMask = 1 << 19,
        CommandKeyMask = 1 << 20
    }

    /// <summary>
    /// CurrentModifierFlags has a setter here. In AppKit it is read-only and reports the keys held
    /// down.
    /// </summary>
    public class NSEvent : NSObject
    {
        /// <summary>This machine has no keyboard: the flags are whatever was last set (none at first).</summary>
        public static NSEventModifierMask CurrentModifierFlags { get; set; }
    }
}
