/*
 * Adds XML-DSig signatures to an XmlDocument in place. The caller sees the changed document
 * through the ref parameter, and the key and certificate come from the X509Certificate2 given.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    public static class AssinadorXml
    {
        /// <summary>
        /// Signs, inside each element named tag, its child tagReferencia: an enveloped RSA-SHA1
        /// signature whose reference is "#" + the child's atributoId attribute, with the
        /// certificate in KeyInfo, appended to the tag element.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagReferencia, ref XmlDocument doc)
        {
            // The matches are copied to a list first, because the node list from
            // GetElementsByTagName is live and the loop adds nodes to the document.
            List<XmlElement> elementos = new List<XmlElement>();
            // "*" matches the tag's local name in any namespace.
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*"))
                elementos.Add(elemento);
            foreach (XmlElement elemento in elementos)
            {
                foreach (XmlNode filho in elemento.ChildNodes)
                {
                    // Only the first child with that local name is signed, and the break below
                    // ends the search, so each tag element gets at most one Signature.
                    if (filho.LocalName != tagReferencia)
                        continue;
                    SignedXml assinatura = new SignedXml(doc);
                    assinatura.SigningKey = certificado.PrivateKey;
                    assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                    // A child without the atributoId attribute makes Attributes[atributoId] null
                    // and this line throws NullReferenceException.
                    Reference referencia = new Reference("#" + filho.Attributes[atributoId].Value);
                    referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                    referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                    referencia.AddTransform(new XmlDsigC14NTransform());
                    assinatura.AddReference(referencia);
                    assinatura.KeyInfo = new KeyInfo();
                    assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                    assinatura.ComputeSignature();
                    // The Signature is appended to the tag element as the last child, a sibling of
                    // the element it references.
                    elemento.AppendChild(doc.ImportNode(assinatura.GetXml(), true));
                    break;
                }
            }
        }
    }
}
