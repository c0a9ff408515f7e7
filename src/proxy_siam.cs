using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Client of the city's WCF service (basic binding): the SOAP 1.1 document/literal call that
// carries the lot as a string and brings the reply back in XMLMessage.xmlString.
namespace proxy_siam
{
    [WebServiceBinding(Name = "BasicHttpsBinding_INfse", Namespace = "http://tempuri.org/")]
    public partial class BasicHttpsBinding_INfse : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/INfse/EnviarLoteRpsSincronoEnvio", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement(IsNullable = true)]
        public XMLMessage EnviarLoteRpsSincronoEnvio([XmlElement(IsNullable = true)] string xml)
        {
            object[] resultado = Invoke("EnviarLoteRpsSincronoEnvio", new object[] { xml });
            return (XMLMessage)resultado[0];
        }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class XMLMessage
    {
        [XmlElement(IsNullable = true)]
        public string xmlString;
    }
}
