/*
 * Resolves a plugin's texts in two layers: an XLIFF translation file for the culture, keyed by
 * plugin-qualified ids, and the string resources compiled into the plugin assembly, keyed by bare
 * ids. Resource strings are read once in the constructor. The translation file's write time is
 * checked on every lookup, and the file is reparsed only when that time changes, so edits show up
 * without a restart.
 */
namespace Zalbevan
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Resources;
    using System.Xml.Linq;

    /// <summary>
    /// The texts of one plugin: translations from &lt;data&gt;/Localization/&lt;culture&gt;/&lt;plugin&gt;.xliff
    /// (read again when the file changes), else the assembly's resx texts.
    /// </summary>
    public class PluginLocalizationEngine
    {
        private readonly CultureInfo _culture;
        private readonly Dictionary<String, String> _resourceStrings;
        private readonly String _translationFilePath;
        private Dictionary<String, String> _translations = new Dictionary<String, String>();
        private DateTime _translationFileTime;

        public PluginLocalizationEngine(String pluginName, CultureInfo culture, Assembly assembly)
        {
            this.PluginName = pluginName;
            this._culture = culture;
            this._resourceStrings = ReadResourceStrings(assembly);
            this._translationFilePath = Path.Combine(LocalizationManager.GetLocalizationDirectory(), culture.Name, pluginName + ".xliff");
        }

        public String PluginName { get; }

        /// <summary>The translation of the plugin's id, else the resx text, else the id; then formatted.</summary>
        public String FormatString(String id, params Object[] args)
        {
            String text = null;

            // The translation is looked up by the id qualified with the plugin name, but the
            // resource text by the bare id, so the two sources key the same string differently.
            if (!this.TryGetString(ActionString.ToString(this.PluginName, id), ref text) && !this._resourceStrings.TryGetValue(id, out text))
            {
                text = id;
            }

            // With no arguments the text is returned untouched, so braces in it stay literal. With
            // arguments, String.Format uses the engine's culture: "{0} items" with 3 gives "3
            // items", and a malformed format throws FormatException.
            return args.Length == 0 ? text : String.Format(this._culture, text, args);
        }

        public Boolean TryGetString(String id, ref String text)
        {
            this.LoadTranslations();

            if (!this._translations.TryGetValue(id, out var translation))
            {
                return false;
            }

            text = translation;
            return true;
        }

        /// <summary>The string resources of the assembly's resx files.</summary>
        internal static Dictionary<String, String> ReadResourceStrings(Assembly assembly)
        {
            var strings = new Dictionary<String, String>();

            foreach (var name in assembly.GetManifestResourceNames().Where(name => name.EndsWith(".resources", StringComparison.Ordinal)))
            {
                using (var reader = new ResourceReader(assembly.GetManifestResourceStream(name)))
                {
                    foreach (DictionaryEntry entry in reader)
                    {
                        if (entry.Value is String text)
                        {
                            // When two resource files hold the same key, the one enumerated later
                            // wins.
                            strings[(String)entry.Key] = text;
                        }
                    }
                }
            }

            return strings;
        }

        private void LoadTranslations()
        {
            // For a missing file this returns a fixed placeholder time that differs from the
            // field's default. So the first call always loads, and after that a missing file is
            // rechecked cheaply until it appears.
            var fileTime = File.GetLastWriteTimeUtc(this._translationFilePath);

            if (fileTime == this._translationFileTime)
            {
                return;
            }

            // The time is stored before parsing, so a file that fails to parse leaves the
            // translations empty until the file is written again.
            this._translationFileTime = fileTime;
            this._translations = new Dictionary<String, String>();

            if (!File.Exists(this._translationFilePath))
            {
                return;
            }

            try
            {
                foreach (var unit in XDocument.Load(this._translationFilePath).Descendants().Where(element => element.Name.LocalName == "trans-unit"))
                {
                    var target = unit.Elements().FirstOrDefault(element => element.Name.LocalName == "target");

                    if (target != null && unit.Attribute("id") != null)
                    {
                        // A trans-unit without an id or a target is skipped, and a repeated id
                        // keeps the last target.
                        this._translations[unit.Attribute("id").Value] = target.Value;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Warning($"Translations not read from {this._translationFilePath}", e);
            }
        }
    }
}
