// Stand-in for the maker's CommonUtils.OsFiles.XmlDocumentWrapper: an XML document behind a small interface.
namespace CommonUtils.OsFiles.XmlDocumentWrapper
{
    using System.Xml;

    public interface IXmlDocumentWrapper
    {
        /// <exception cref="XmlException">The text is not well-formed XML.</exception>
        void LoadFromString(string xml);

        XmlNodeList SelectNodes(string xpath);
    }

    public interface IXmlDocumentWrapperProvider
    {
        IXmlDocumentWrapper GetXmlDocumentWrapper();
    }

    public class XmlDocumentWrapperProvider : IXmlDocumentWrapperProvider
    {
        public IXmlDocumentWrapper GetXmlDocumentWrapper() => new XmlDocumentWrapper();
    }

    public class XmlDocumentWrapper : IXmlDocumentWrapper
    {
        private readonly XmlDocument _document = new XmlDocument();

        public void LoadFromString(string xml) => _document.LoadXml(xml);

        public XmlNodeList SelectNodes(string xpath) => _document.SelectNodes(xpath);
    }
}
