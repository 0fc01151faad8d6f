namespace Zalbevan
{
    using System;
    using System.IO;

    public static class CommonStrings
    {
        /// <summary>This program's bundle id, as src/Info.plist gives it.</summary>
        public const String ZalbevanBundleIdentifier = "com.calbelia.BeldaZo";

        public const String CloseConfigWindowMessage = "Closing the configuration window";

        public const String ConfigWindowNameMac = "ZalbevanConfig";

        /// <summary>The configuration window's executable in the Zalbevan app.</summary>
        public static String ConfigWindowPath => Path.Combine(Helpers.GetZalbevanApplicationPath(), "Contents", "MacOS", ConfigWindowNameMac);
    }
}
