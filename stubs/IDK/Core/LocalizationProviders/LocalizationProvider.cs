// Stand-in for the maker's IDK: the BA's texts by id, from a WiX localization file.
namespace IDK.Core.LocalizationProviders
{
    using System.Collections.Generic;
    using System.IO.Abstractions;
    using System.Linq;
    using System.Xml.Linq;
    using CommonUtils.OsDebugLog;

    public class LocalizationProvider
    {
        private readonly Dictionary<string, string> _strings;

        /// <param name="path">A .wxl file: a String element, with Id and Value, for each text.</param>
        public LocalizationProvider(IFileSystem fileSystem, string path)
        {
            using (var stream = fileSystem.File.OpenRead(path))
            {
                _strings = XElement.Load(stream).Elements()
                    .Where(element => element.Name.LocalName == "String")
                    .ToDictionary(element => (string)element.Attribute("Id"), element => (string)element.Attribute("Value"));
            }
        }

        /// <returns>The text of <paramref name="id"/>, or the id itself where it has none.</returns>
        public string GetString(string id)
        {
            if (_strings.TryGetValue(id, out var text))
            {
                return text;
            }

            Logger.Instance.Log(LogLevel.Warning, $"No text for '{id}'");
            return id;
        }
    }
}
