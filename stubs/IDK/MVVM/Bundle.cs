// Stand-in for the maker's IDK: the bundle as setup.xml describes it.
namespace IDK.MVVM.Model.Data
{
    using System;
    using System.Collections.Generic;
    using System.IO.Abstractions;
    using System.Linq;
    using System.Xml.Linq;

    public class Package
    {
        public string Id { get; set; }
    }

    /// <summary>A driver package installed from its INF.</summary>
    public class InfPackage : Package
    {
        /// <summary>Whether an uninstall of the bundle removes the driver.</summary>
        public bool UninstallEnabled { get; set; }
    }

    public class Bundle
    {
        /// <summary>The oldest Windows the bundle may be installed on.</summary>
        public Version MinSupportedOsVersion { get; private set; }

        /// <summary>The bundle's chain, by package id.</summary>
        public IDictionary<string, Package> Packages { get; private set; }

        public static Bundle Load(IFileSystem fileSystem, string path)
        {
            XElement bundle;
            using (var stream = fileSystem.File.OpenRead(path))
            {
                bundle = XElement.Load(stream);
            }

            return new Bundle
            {
                MinSupportedOsVersion = Version.Parse((string)bundle.Attribute(nameof(MinSupportedOsVersion))),
                Packages = bundle.Element("Chain").Elements().Select(ToPackage).ToDictionary(package => package.Id),
            };
        }

        private static Package ToPackage(XElement element)
        {
            var id = (string)element.Attribute("Id");
            if (element.Name.LocalName == nameof(InfPackage))
            {
                return new InfPackage { Id = id, UninstallEnabled = (string)element.Attribute(nameof(InfPackage.UninstallEnabled)) == "yes" };
            }

            return new Package { Id = id };
        }
    }
}
