/*
 * Two SOAP 1.1 clients over SoapHttpClientProtocol, each sending the request document as one
 * string parameter and returning the service's answer as a string. The query client also sends the
 * SOAP header held in its cabecalho field; the generation client has no member for it.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Clientes SOAP 1.1 do serviço web de NFS-e (document/literal, wrapped).
namespace proxy_governancabrasil2
{
    [WebServiceBinding(Name = "BasicHttpBinding_INFSEGeracao", Namespace = "http://tempuri.org/")]
    public class BasicHttpBinding_INFSEGeracao : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/INFSEGeracao/RecepcionarLoteRps", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string RecepcionarLoteRps(string xmlEnvio)
        {
            // Invoke reads the SoapDocumentMethod attribute for the SOAPAction and wrapper names
            // and posts to the inherited Url, which has to be set first. Element 0 of its result
            // is the return value.
            return (string)this.Invoke("RecepcionarLoteRps", new object[] { xmlEnvio })[0];
        }
    }

    [WebServiceBinding(Name = "BasicHttpBinding_INFSEConsultas", Namespace = "http://tempuri.org/")]
    public class BasicHttpBinding_INFSEConsultas : SoapHttpClientProtocol
    {
        public Cabecalho cabecalho;

        [SoapHeader("cabecalho")]
        [SoapDocumentMethod("http://tempuri.org/INFSEConsultas/ConsultarLoteRps", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string ConsultarLoteRps(string xmlEnvio)
        {
            return (string)this.Invoke("ConsultarLoteRps", new object[] { xmlEnvio })[0];
        }
    }

    // O mesmo cabeçalho que os envelopes montados à mão pelo plug-in escrevem.
    [XmlType(Namespace = "http://tempuri.org/")]
    [XmlRoot("cabecalho", Namespace = "http://tempuri.org/", IsNullable = false)]
    public class Cabecalho : SoapHeader
    {
        /// <summary>
        /// Written as an attribute of cabecalho, while versaoDados becomes a child element.
        /// </summary>
        [XmlAttribute]
        public string versao;
        public string versaoDados;
    }
}
