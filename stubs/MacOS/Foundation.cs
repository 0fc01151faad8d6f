// Stand-in for macOS Foundation (Xamarin.Mac bindings): only the members the project calls, done on
// Linux (property lists read as XML, file owners from stat, host effects printed on stdout).
namespace Foundation
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;

    using ObjCRuntime;

    /// <summary>Names a class for the runtime (storyboards find the delegate class by it).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(String name)
        {
            this.Name = name;
        }

        public String Name { get; }
    }

    /// <summary>Names the selector a method answers to.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(String selector)
        {
            this.Selector = selector;
        }

        public String Selector { get; }
    }

    public class NSObject : IDisposable
    {
        private static Int64 lastHandle;

        /// <summary>The value a plain object stands for (text, number, boolean); null for others.</summary>
        private readonly Object value;

        public NSObject()
        {
            this.Handle = new IntPtr(Interlocked.Increment(ref lastHandle));
        }

        internal NSObject(Object value) : this()
        {
            this.value = value;
        }

        public IntPtr Handle { get; private set; }

        public virtual String Description => this.value != null
            ? Convert.ToString(this.value, CultureInfo.InvariantCulture)
            : $"<{this.GetType().Name}: 0x{this.Handle.ToInt64():x}>";

        public static NSObject FromObject(Object obj)
        {
            return obj switch
            {
                null => null,
                NSObject o => o,
                String s => new NSString(s),
                _ => new NSObject(obj)
            };
        }

        /// <summary>Runs the action on the main thread and waits for it.</summary>
        public void InvokeOnMainThread(Action action)
        {
            Runtime.RunOnMainThread(action, true);
        }

        /// <summary>Queues the action for a later turn of the main loop and returns at once.</summary>
        public void BeginInvokeOnMainThread(Action action)
        {
            Runtime.RunOnMainThread(action, false);
        }

        public void Dispose()
        {
            this.Handle = IntPtr.Zero;
        }

        public override String ToString() => this.Description;
    }

    public class NSString : NSObject
    {
        public NSString(String text) : base(text ?? throw new ArgumentNullException(nameof(text)))
        {
        }
    }

    public class NSUrl : NSObject
    {
        public NSUrl(String text) : base(text ?? throw new ArgumentNullException(nameof(text)))
        {
            this.AbsoluteString = text;
        }

        public String AbsoluteString { get; }
    }

    public class NSNotification : NSObject
    {
    }

    public class NSError : NSObject
    {
        internal NSError(String message) : base(message)
        {
        }
    }

    public class NSDictionary : NSObject
    {
        private readonly Dictionary<String, NSObject> entries = new Dictionary<String, NSObject>();

        public NSObject this[String key] => this.entries.TryGetValue(key, out var value) ? value : null;

        public static NSDictionary FromObjectsAndKeys(NSObject[] objects, NSObject[] keys)
        {
            if (objects.Length != keys.Length)
            {
                throw new ArgumentException("objects and keys differ in length");
            }

            var dictionary = new NSDictionary();
            for (var i = 0; i < keys.Length; i++)
            {
                dictionary.entries[keys[i].Description] = objects[i];
            }

            return dictionary;
        }

        /// <summary>Reads an XML property list whose root is a dict of string, boolean and integer values; null when the file is missing.</summary>
        public static NSDictionary FromFile(String path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            XElement root;
            using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
            {
                root = XDocument.Load(reader).Root?.Element("dict") ?? throw new FormatException($"{path} is no property list dict");
            }

            var dictionary = new NSDictionary();
            String key = null;
            foreach (var element in root.Elements())
            {
                switch (element.Name.LocalName)
                {
                    case "key": key = element.Value; continue;
                    case "string": dictionary.entries[key] = new NSString(element.Value); break;
                    case "true": dictionary.entries[key] = new NSObject(true); break;
                    case "false": dictionary.entries[key] = new NSObject(false); break;
                    case "integer": dictionary.entries[key] = new NSObject(Int64.Parse(element.Value, CultureInfo.InvariantCulture)); break;
                }
            }

            return dictionary;
        }
    }

    public class NSFileAttributes
    {
        public String OwnerAccountName { get; set; }
    }

    public class NSFileManager : NSObject
    {
        /// <summary>The owner as `stat -c %U` prints it (a final symlink is not followed); on failure null and error set.</summary>
        public NSFileAttributes GetAttributes(String path, out NSError error)
        {
            var info = new ProcessStartInfo("stat") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "-c", "%U", "--", path })
            {
                info.ArgumentList.Add(argument);
            }

            using (var process = Process.Start(info))
            {
                var errorText = process.StandardError.ReadToEndAsync();
                var owner = process.StandardOutput.ReadToEnd().TrimEnd('\n');
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    error = new NSError(errorText.Result.Trim());
                    return null;
                }

                error = null;
                return new NSFileAttributes { OwnerAccountName = owner };
            }
        }
    }

    [Flags]
    public enum NSActivityOptions : UInt64
    {
        UserInitiated = 1
    }

    public class NSProcessInfo : NSObject
    {
        public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();

        public String OperatingSystemVersionString => RuntimeInformation.OSDescription;

        public NSObject BeginActivity(NSActivityOptions options, String reason)
        {
            Console.WriteLine($"sleep activity begun: {reason}");
            return new NSObject(reason);
        }

        public void EndActivity(NSObject activity)
        {
            Console.WriteLine("sleep activity ended");
        }
    }

    public class NSUserDefaults : NSObject
    {
        public static NSUserDefaults StandardUserDefaults { get; } = new NSUserDefaults();

        /// <summary>This machine has no defaults store, so no key has a value.</summary>
        public String StringForKey(String key) => null;
    }
}
