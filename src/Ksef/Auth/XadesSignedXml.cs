using System.Security.Cryptography.Xml;
using System.Xml;

namespace Ksef.Auth
{
    /// <summary>
    /// SignedXml that also finds an Id inside the added ds:Object data (such as the XAdES
    /// SignedProperties), which is not in the document tree while signing.
    /// </summary>
    public class XadesSignedXml : SignedXml
    {
        public XadesSignedXml(XmlDocument document) : base(document)
        {
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            var element = base.GetIdElement(document, idValue);
            if (element != null) return element;

            foreach (DataObject dataObject in Signature.ObjectList)
            {
                foreach (XmlNode node in dataObject.Data)
                {
                    if (node is XmlElement candidate && candidate.GetAttribute("Id") == idValue) return candidate;
                }
            }
            return null;
        }
    }
}
