namespace Zalbevan
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Reflection;

    public enum PluginImageSize
    {
        None
    }

    public static class ActionString
    {
        /// <summary>Joins the parts into one id.</summary>
        public static String ToString(params String[] parts)
        {
            return String.Join(".", parts);
        }
    }

    public sealed class LocalizationManager
    {
        private LocalizationManager()
        {
        }

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        /// <summary>The folder of the translation files and the exported XLIFF files.</summary>
        public static String GetLocalizationDirectory()
        {
            return Path.Combine(Helpers.GetZalbevanDataDirectory(), "Localization");
        }

        /// <summary>A null culture is the current UI culture.</summary>
        public PluginLocalizationEngine CreatePluginLocalizationEngine(String pluginName, CultureInfo culture, Assembly assembly)
        {
            return new PluginLocalizationEngine(pluginName, culture ?? CultureInfo.CurrentUICulture, assembly);
        }

        /// <summary>XLIFF files are exported by debug builds.</summary>
        public Boolean CanCreateLocalizationFiles()
        {
            return Helpers.IsDebugBuild();
        }
    }
}
