/*
 * Streams an XLIFF document for translators. The constructor creates the folder and opens the
 * xliff, file and body elements. Each group or section call opens one more element that the
 * matching end call closes, and Dispose ends the document. The ids written by WriteResourceStrings
 * match the keys PluginLocalizationEngine looks up.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Xml;

    /// <summary>
    /// Writes an XLIFF 1.2 file of texts to translate: sections and groups become &lt;group&gt;,
    /// strings &lt;trans-unit&gt; with their &lt;source&gt;. Dispose finishes the file.
    /// </summary>
    public sealed class XliffFileWriter : IDisposable
    {
        private const String XliffNamespace = "urn:oasis:names:tc:xliff:document:1.2";

        private readonly XmlWriter _writer;

        public XliffFileWriter(String pluginName, String filePath, Boolean indent)
        {
            // XmlWriter.Create then replaces any file already at the path.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            this._writer = XmlWriter.Create(filePath, new XmlWriterSettings { Indent = indent });
            this._writer.WriteStartElement("xliff", XliffNamespace);
            this._writer.WriteAttributeString("version", "1.2");
            this._writer.WriteStartElement("file", XliffNamespace);
            this._writer.WriteAttributeString("original", pluginName);
            this._writer.WriteAttributeString("source-language", "en");
            this._writer.WriteAttributeString("datatype", "plaintext");
            this._writer.WriteStartElement("body", XliffNamespace);
        }

        /// <summary>&lt;data&gt;/Localization/&lt;folder&gt;/&lt;plugin&gt;[.&lt;image size&gt;].xliff</summary>
        public static String CreateXliffFilePath(String folderName, String pluginName, PluginImageSize imageSize, Boolean withImageSize)
        {
            // For folder "de-DE" and plugin "Demo" without an image size, this gives
            // <localization>/de-DE/Demo.xliff, the same path PluginLocalizationEngine reads for
            // culture de-DE.
            var fileName = withImageSize ? $"{pluginName}.{imageSize}.xliff" : $"{pluginName}.xliff";

            return Path.Combine(LocalizationManager.GetLocalizationDirectory(), folderName, fileName);
        }

        public void WriteStartSection(String id)
        {
            this.WriteStartGroup(id);
        }

        public void WriteEndSection()
        {
            this.WriteEndGroup();
        }

        public void WriteStartGroup(String id)
        {
            this._writer.WriteStartElement("group", XliffNamespace);
            this._writer.WriteAttributeString("id", id);
        }

        public void WriteEndGroup()
        {
            // This closes whichever element is innermost, so start and end calls must pair up; an
            // extra end call would close body.
            this._writer.WriteEndElement();
        }

        public void WriteString(String id, String text)
        {
            this._writer.WriteStartElement("trans-unit", XliffNamespace);
            this._writer.WriteAttributeString("id", id);
            this._writer.WriteElementString("source", XliffNamespace, text);
            this._writer.WriteEndElement();
        }

        /// <summary>The assembly's resx strings, with the ids FormatString looks up.</summary>
        public void WriteResourceStrings(Assembly assembly, String pluginName)
        {
            foreach (var resourceString in PluginLocalizationEngine.ReadResourceStrings(assembly))
            {
                this.WriteString(ActionString.ToString(pluginName, resourceString.Key), resourceString.Value);
            }
        }

        public void Dispose()
        {
            // WriteEndDocument closes every element still open, so the file is well-formed even
            // when groups were left open.
            this._writer.WriteEndDocument();
            this._writer.Dispose();
        }
    }
}
