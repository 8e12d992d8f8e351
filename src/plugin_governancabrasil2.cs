/*
 * Translates the integrator's generic NFS-e requests (nfsetipos types) into the ABRASF 2.x
 * messages of one municipal web service, and turns its answers back into ABRASF response text.
 * Each public Beltaro operation follows the same path: a Converte method builds the service
 * object, XmlSerializer writes it out, string replacements adjust namespaces, Ids and versions,
 * AssinadorXml signs where needed, and the XML goes out inside a hand-built SOAP envelope through
 * Transmite or through a generated proxy. The answer is entity-unescaped, searched by element name
 * and rebuilt as a response string handed back through the ref parameter. Every operation except
 * the synchronous send rereads versaoAbrasf from the per-CpfCnpj configurator value VersaoAbrasf,
 * and an empty value selects version 2.02 for the SOAP header. In those five operations a failure
 * while parsing the answer becomes an E99 message, while a failure while sending reaches the
 * caller.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.Web.Services.Protocols;
using System.Web.Services;
using System.Net;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using nfse_governancabrasil2;
using nfsecomum;
using Funcoes;

namespace plugins

{
    /// <summary>
    /// Plugin entry point for this provider. The instance fields below are overwritten by the
    /// operations, so concurrent calls on one instance share and overwrite the same versaoAbrasf,
    /// cabecalhoSoap and protocolo values.
    /// </summary>
    public class plugin_governancabrasil2 : IPluginSolucao
    {

        /// <summary>
        /// Plugin version reported to the host through Versao; VERSAO is only written to the log
        /// when each operation starts.
        /// </summary>
        private const string VERSAONOVA = "10";
        private const string VERSAO = "v10 25/04/2025";
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        private const string PLUGIN = "plugin_governancabrasil2";
        private const string CABECALHO = "<cabecalho versao=\"2.02\"><versaoDados>2.02</versaoDados></cabecalho>";
        /// <summary>
        /// Set by ConverteEnviarLoteRpsResposta when the converted answer item is a Protocolo; it
        /// keeps the last protocol seen by this instance.
        /// </summary>
        private string protocolo;
        /// <summary>
        /// Last value read from the configurator key VersaoAbrasf for the current prestador; the
        /// empty string means the 2.02 defaults are used.
        /// </summary>
        private string versaoAbrasf;
        /// <summary>
        /// SOAP header fragment with the tem: prefix; it is rebuilt by each operation before being
        /// placed into its envelope, so a value left from an earlier call is never sent.
        /// </summary>
        private string cabecalhoSoap;

        /// <summary>
        /// Hands the plugin version back through the ref parameter; the value passed in is ignored.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Fills both ref parameters with the WSDL addresses used for production and for
        /// homologation; the incoming values are discarded.
        /// </summary>
        public void RetornaURLs(ref string producao,ref string homologacao)
        {
            producao = "http://HOST OU IP/NFSe.Portal.Integracao/Services.svc?wsdl";
            homologacao = "http://HOST OU IP/NFSe.Portal.Integracao.Teste/Services.svc?wsdl";
        }

        /// <summary>
        /// Has the signature of a RemoteCertificateValidationCallback. It accepts a server
        /// certificate only when the TLS handshake reported no policy error, and logs the
        /// certificate name first.
        /// </summary>
        private static bool ValidaCertificado(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            // Any flag in SslPolicyErrors, such as a name mismatch or an untrusted chain, makes
            // this return false and rejects the connection.
            return sslPolicyErrors == SslPolicyErrors.None;
        }


        /// <summary>
        /// Sends a batch of RPS. The XML is adjusted for the configured ABRASF version, the lone
        /// foreign taker's address is trimmed when configured, the lot is signed if a certificate
        /// is given, and the result goes to RecepcionarLoteRps through Transmite. On success
        /// resposta holds NumeroLote, DataRecebimento and Protocolo; otherwise it holds the
        /// returned messages.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {

            Log.WriteLine(PLUGIN + " BeltaroEnviarLoteRps " + VERSAO);

            // The configurator is keyed here by the lot's CpfCnpj, while VersaoAbrasf below is
            // keyed by the prestador CpfCnpj from ComplementoLote. Only the text "sim" in any
            // letter case switches on the foreign-taker handling.
            string tomadorEstrangeiro = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "TomadorEstrangeiro");
            // Conversion reads the same TomadorEstrangeiro flag again and uses it to fill
            // CodigoPais for takers whose Uf is EX.
            nfse_governancabrasil2.EnviarLoteRpsEnvio EnviarLoteRpsEnvio = ConverteEnviarLoteRpsEnvio(envio);
            // Gera o XML a ser transmitido
            Stream stream = new MemoryStream(512000);
            // The 512000 passed to MemoryStream is only an initial capacity; the stream grows if
            // the serialized lot is larger.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_governancabrasil2.EnviarLoteRpsEnvio));
            xmlSerializer.Serialize(stream, EnviarLoteRpsEnvio);
            // Rewinds before reading, because Serialize leaves the position at the end of the
            // written data.
            stream.Seek(0, SeekOrigin.Begin);
            byte[] byteArray = new byte[stream.Length];
            stream.Read(byteArray, 0, (int)stream.Length);
            // The bytes are decoded as UTF-8, which matches the encoding XmlSerializer writes to a
            // stream when no writer settings are given.
            string Xml = Encoding.UTF8.GetString(byteArray);

            // Two spellings are removed because the serializer may write the xsd and xsi
            // declarations in either order. Dropping the default namespace puts every element in
            // no namespace, which lets the unprefixed XPath queries further down match.
            Xml = Xml.Replace("<EnviarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<EnviarLoteRpsEnvio>");
            Xml = Xml.Replace("<EnviarLoteRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<EnviarLoteRpsEnvio>");

            // A null ComplementoLote, DadosPrestador or IdentificacaoPrestador makes this line
            // throw before anything is sent.
            string cpfCnpj = envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item;
            versaoAbrasf = FunGenericas.BuscaComplementosConfigurador(cpfCnpj, "VersaoAbrasf");


            // A configured version switches to the "lote:" Id form and to that version number.
            // Example: Id="15" with VersaoAbrasf "2.04" becomes Id="lote:15", and every
            // versao="2.00" becomes versao="2.04".
            if (versaoAbrasf != "")
            {
                // Only the text right after the opening quote changes, so the original Id value is
                // kept and only gains the prefix.
                Xml = Xml.Replace("<LoteRps Id=\"", "<LoteRps Id=\"lote:");
                Xml = Xml.Replace("versao=\"2.00\"", "versao=\"" + versaoAbrasf + "\"");
                cabecalhoSoap = "<tem:cabecalho versao=\"" + versaoAbrasf + "\"><tem:versaoDados>" + versaoAbrasf + "</tem:versaoDados></tem:cabecalho>";
            }
            else
            {
                // Without a configured version, any "lote:" prefix is removed and every
                // versao="2.00" becomes versao="2.02".
                Xml = Xml.Replace("<LoteRps Id=\"lote:", "<LoteRps Id=\"");
                Xml = Xml.Replace("versao=\"2.00\"", "versao=\"2.02\"");
                // Each InfDeclaracaoPrestacaoServico opening tag, in order, receives the Id built
                // from its own RPS number. Example: Numero "123" gives Id="rps123".
                foreach (nfse_governancabrasil2.tcDeclaracaoPrestacaoServico rps in EnviarLoteRpsEnvio.LoteRps.ListaRps)
                {
                    string numeroRps = rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                    // With a count of 1, only the first tag still without attributes is replaced.
                    // The tag it rewrites now has an Id, so the next pass of the loop reaches the
                    // following RPS; this needs ListaRps to be in the same order as the serialized
                    // XML.
                    Xml = new Regex("<InfDeclaracaoPrestacaoServico>").Replace(Xml, "<InfDeclaracaoPrestacaoServico Id=\"rps" + numeroRps + "\">", 1);
                    // Both the plain form and the "rps:" form of an Rps Id are stripped, but only
                    // when the value equals the RPS number exactly. Example: Numero "123" turns
                    // <Rps Id="123"> and <Rps Id="rps:123"> into <Rps>.
                    Xml = Xml.Replace("<Rps Id=\"" + numeroRps + "\">", "<Rps>");
                    Xml = Xml.Replace("<Rps Id=\"rps:" + numeroRps + "\">", "<Rps>");
                }
                // Only this branch removes the declaration; with a configured version it stays in
                // the text and LoadXml below accepts it.
                Xml = Xml.Replace("<?xml version=\"1.0\"?>", "");
                // The default header states 2.02 for both versao and versaoDados, matching the
                // attribute rewrite a few lines above.
                cabecalhoSoap = "<tem:cabecalho versao=\"2.02\"><tem:versaoDados>2.02</tem:versaoDados></tem:cabecalho>";
            }


            // This first parse is needed for the XPath edit of the foreign taker. Malformed XML
            // throws here, outside the try block, so the caller receives the exception.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Xml);

            // StringComparison.OrdinalIgnoreCase makes "SIM", "Sim" and "sim" all enable the
            // removal.
            if (tomadorEstrangeiro.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {

                // SelectSingleNode returns the first match in document order, so only the Tomador
                // of the first RPS in the lot is examined and trimmed.
                XmlNode Cep = doc.SelectSingleNode("//Tomador/Endereco/Cep");
                XmlNode Uf = doc.SelectSingleNode("//Tomador/Endereco/Uf");
                XmlNode IdentificacaoTomador = doc.SelectSingleNode("//Tomador/IdentificacaoTomador");

                // The three elements are removed only when the first taker's Uf is EX in any
                // letter case; any other Uf leaves the document untouched.
                if (Uf.InnerText != null && Uf.InnerText.Equals("EX", StringComparison.OrdinalIgnoreCase))
                {
                    // Each node is removed through its own parent, so the Endereco element keeps
                    // its remaining children.
                    Cep.ParentNode.RemoveChild(Cep);
                    Uf.ParentNode.RemoveChild(Uf);
                    IdentificacaoTomador.ParentNode.RemoveChild(IdentificacaoTomador);

                    Log.WriteLine("Tag <Cep/> removida");
                    Log.WriteLine("Tag <Uf> removida");
                    Log.WriteLine("Tag <IdentificacaoTomador> removida");

                    // Xml is refreshed only after a removal; in every other case the string from
                    // before the parse is signed.
                    Xml = doc.OuterXml;
                }

            }

            Log.WriteLine("ENVIO convertido\r\n" + Xml);

            // A second document is parsed from the final string so the signature is computed over
            // exactly the text that will be sent.
            XmlDocument signedDoc = new XmlDocument();
            signedDoc.LoadXml(Xml);

            // Without a certificate the lot goes out unsigned, and Transmite also attaches no
            // client certificate.
            if (certificado != null)
            {

                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());

                // AssinadorXml receives the element name LoteRps and the attribute name Id and
                // writes its result into signedDoc through the ref parameter.
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref signedDoc);
            }

            // OuterXml serializes the document without added indentation, so the text placed in
            // the envelope is the signed text itself.
            Xml = signedDoc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + Xml);


            // The lot travels as text inside a CDATA section of xmlEnvio, so the envelope parser
            // does not read its markup; the version header built above goes into soapenv:Header.
            string XmlStringComCabec = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\"><soapenv:Header>" +
            cabecalhoSoap + "</soapenv:Header><soapenv:Body><tem:RecepcionarLoteRps><tem:xmlEnvio><![CDATA[" +
            Xml + "]]></tem:xmlEnvio></tem:RecepcionarLoteRps></soapenv:Body></soapenv:Envelope>";

            Log.WriteLine("ENVELOPE SOAP\r\n" + XmlStringComCabec);

            // The last argument becomes the SOAPAction HTTP header. Transport errors and HTTP
            // error statuses raise exceptions here, outside the try block.
            string Xmlresposta = this.Transmite(url, certificado, "RecepcionarLoteRps", XmlStringComCabec, "http://tempuri.org/INFSEGeracao/RecepcionarLoteRps");

            // The raw answer is logged before unescaping so the service's own escaped form can be
            // checked.
            Log.WriteLine("RESPOSTA_Transmite \r\n" + Xmlresposta);
            // The service returns the inner answer entity-escaped inside the SOAP body. Unescaping
            // &lt; and &gt; lets it be parsed as real XML.
            Xmlresposta = Xmlresposta.Replace("&lt;", "<").Replace("&gt;", ">");
            // Escaped carriage returns are removed, and the inner declaration is cut because after
            // unescaping it would sit in the middle of the envelope, where XML allows no
            // declaration. Only the exact lowercase "utf-8" form matches.
            Xmlresposta = Xmlresposta.Replace("&#xD;", "");
            Xmlresposta = Xmlresposta.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
            Log.WriteLine("RESPOSTA_Transmite2 \r\n" + Xmlresposta);

            // All lists start as null so the checks below stay valid even though they are only
            // assigned inside the try.
            XmlDocument EnviarLoteRpsResposta = new XmlDocument();
            XmlNodeList listaProtocolos = null;
            XmlNodeList listaNumerolote = null;
            XmlNodeList listaData = null;
            XmlNodeList listaNodoMensagem = null;
            XmlNodeList listaCodigos = null;
            XmlNodeList listaMensagens = null;
            try
            {
                // The envelope and the unescaped inner answer are now one document, so a failure
                // to parse it goes straight to the catch and gives E99.
                EnviarLoteRpsResposta.LoadXml(Xmlresposta);
                // The "*" namespace argument matches elements by local name in any namespace, so
                // prefixed and unprefixed answers are both found.
                listaProtocolos = EnviarLoteRpsResposta.GetElementsByTagName("Protocolo", "*");
                listaNumerolote = EnviarLoteRpsResposta.GetElementsByTagName("NumeroLote", "*");
                listaData = EnviarLoteRpsResposta.GetElementsByTagName("DataRecebimento", "*");
                listaNodoMensagem = EnviarLoteRpsResposta.GetElementsByTagName("MensagemRetorno", "*");
                listaCodigos = EnviarLoteRpsResposta.GetElementsByTagName("Codigo", "*");
                listaMensagens = EnviarLoteRpsResposta.GetElementsByTagName("Mensagem", "*");

                // A Protocolo anywhere in the answer counts as success. If NumeroLote or
                // DataRecebimento is absent, indexing the list gives null and the resulting
                // exception ends in the E99 branch.
                if (listaProtocolos != null && listaProtocolos.Count > 0)
                {
                    // Only the first NumeroLote, DataRecebimento and Protocolo are used, and their
                    // texts are placed into the new response as they are.
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + listaNumerolote[0].InnerText + "</NumeroLote><DataRecebimento>" + listaData[0].InnerText + "</DataRecebimento><Protocolo>" + listaProtocolos[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                }
                else
                {
                    // When the answer has neither a Protocolo nor a MensagemRetorno, resposta
                    // keeps whatever value the caller passed in.
                    if (listaNodoMensagem != null && listaNodoMensagem.Count > 0)
                    {
                        Xmlresposta = "";
                        // Xmlresposta, emptied just above, is reused to collect one
                        // MensagemRetorno block per error.
                        foreach (XmlNode erro in listaNodoMensagem)
                        {
                            // The children are taken by position: first as Codigo, second as
                            // Mensagem, third as Correcao. A message with fewer than three
                            // children gives a null item and ends in the E99 branch.
                            Xmlresposta = Xmlresposta + "<MensagemRetorno><Codigo>" + erro.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + erro.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + erro.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                        }
                        resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + Xmlresposta + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception text is logged and also returned to the caller inside Correcao.
                Log.WriteLine("Nota com erro 2: catch: " + ex.Message);
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>" + ex.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Sends the lot synchronously through the generated INFSEGeracao proxy. The RPS and the
        /// lot are both signed, the XML is checked against the provider schema, and the answer is
        /// returned in the shape of a ConsultarLoteRpsResposta with Situacao 4 for invoices and 3
        /// for errors. Nothing in this method catches exceptions.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine(PLUGIN + " BeltaroEnviarLoteRpsSincrono " + VERSAO);
            // Converte a estrutura para a de serviço web
            nfse_governancabrasil2.EnviarLoteRpsEnvio EnviarLoteRpsEnvio = ConverteEnviarLoteRpsEnvio(envio);

            // Gera o XML a ser transmitido
            Stream stream = new MemoryStream(512000);
            // Serialization is the same as in the asynchronous send, but here the namespace
            // declarations are kept.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_governancabrasil2.EnviarLoteRpsEnvio));
            xmlSerializer.Serialize(stream, EnviarLoteRpsEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] byteArray = new byte[stream.Length];
            stream.Read(byteArray, 0, (int)stream.Length);
            string Xml = Encoding.UTF8.GetString(byteArray);

            // Governança necessita do lote 
            Xml = Xml.Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");
            // The rename is a plain text replace, so the opening and closing tags both become
            // EnviarLoteRpsSincronoEnvio, as would any other text containing that name.
            Log.WriteLine("ENVIO convertido\r\n" + Xml);

            // Assina separadamente os RPS
            XmlDocument doc = new XmlDocument();
            // Parsing happens before signing because AssinadorXml works on an XmlDocument.
            doc.LoadXml(Xml);
            // The certificate is used without a null check, unlike the other operations.
            AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref doc);
            // Each RPS is signed first and the lot last, so the lot signature is computed over
            // content that already holds the RPS signatures.
            AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);

            // The signed document text is what gets logged and then sent.
            Xml = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + Xml);

            // Valida o XML com relação ao Schema
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_governancabrasil2.xsd", doc);

            // Envia o XML para o Webservice
            proxy_governancabrasil2.BasicHttpBinding_INFSEGeracao ws = new proxy_governancabrasil2.BasicHttpBinding_INFSEGeracao();
            // The URL comes from the caller and replaces the proxy's built-in address.
            ws.Url = url;
            // The client certificate is attached only for addresses starting with "https"; this
            // test is case-sensitive, so "HTTPS" does not match.
            if (url.StartsWith("https"))
                ws.ClientCertificates.Add(certificado);
            // The proxy builds the envelope itself and is given the bare signed XML.
            string respostaWS = ws.RecepcionarLoteRps(Xml);
            Log.WriteLine("RESPOSTA\r\n" + respostaWS);

            // The request document is reused to parse the answer.
            doc.LoadXml(respostaWS);
            // The three branches are tried in order: invoice list first, then the general message
            // list, then the per-lot message list; each only counts when it has at least one
            // child.
            XmlNodeList nfses = doc.GetElementsByTagName("ListaNfse", "*");
            // An empty ListaNfse element falls through to the message checks.
            if (nfses != null && nfses.Count > 0 && nfses[0].HasChildNodes)
            {
                // This branch does not return, so the deserialization below still runs and its
                // result replaces resposta.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao>" + nfses[0].OuterXml + "</ConsultarLoteRpsResposta>";
            }
            else
            {
                // Like the invoice branch, this one does not return, and resposta is replaced by
                // the converted answer below.
                XmlNodeList mensagens = doc.GetElementsByTagName("ListaMensagemRetorno", "*");
                if (mensagens != null && mensagens.Count > 0 && mensagens[0].HasChildNodes)
                {
                    // The messages are copied as raw OuterXml, with whatever namespace the service
                    // gave them.
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao>" + mensagens[0].OuterXml + "</ConsultarLoteRpsResposta>";
                }
                else
                {
                    // Only the per-lot message branch ends the method early, keeping its Situacao
                    // 3 response.
                    XmlNodeList lista = doc.GetElementsByTagName("ListaMensagemRetornoLote", "*");
                    if (lista != null && lista.Count > 0 && lista[0].HasChildNodes)
                    {
                        resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao>" + lista[0].OuterXml + "</ConsultarLoteRpsResposta>";
                        // Returning here skips deserialization, which may not accept this form of
                        // answer.
                        return;
                    }
                }
            }

            // Grava a resposta
            stream = new MemoryStream(512000);
            // The raw answer is encoded back to UTF-8 bytes so XmlSerializer can read it from a
            // stream.
            byteArray = Encoding.UTF8.GetBytes(respostaWS);
            stream.Write(byteArray, 0, byteArray.Length);
            stream.Seek(0, SeekOrigin.Begin);

            // Deserialize throws InvalidOperationException when the root element or the content
            // does not match ConsultarLoteRpsResposta, and that exception reaches the caller.
            xmlSerializer = new XmlSerializer(typeof(nfse_governancabrasil2.ConsultarLoteRpsResposta));

            nfse_governancabrasil2.ConsultarLoteRpsResposta respostaServico = (nfse_governancabrasil2.ConsultarLoteRpsResposta)xmlSerializer.Deserialize(stream);
            // The conversion keeps at most the first CompNfse of the list.
            nfsetipos.ConsultarLoteRpsResposta respostaIntegrador = ConverteConsultarLoteRpsResposta(respostaServico);
            stream = new MemoryStream(512000);
            // Serializing with the integrator type gives the response the integrator's own XML
            // shape.
            xmlSerializer = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
            xmlSerializer.Serialize(stream, respostaIntegrador);
            stream.Seek(0, SeekOrigin.Begin);
            byteArray = new byte[stream.Length];
            stream.Read(byteArray, 0, (int)stream.Length);

            // The bytes written by the serializer become the final resposta string.
            resposta = Encoding.UTF8.GetString(byteArray);

        }

        /// <summary>
        /// Queries the result of a lot by protocol through the generated INFSEConsultas proxy. The
        /// version goes into the proxy's cabecalho object instead of a hand-built header. The
        /// answer becomes Situacao 4 with the invoices, or Situacao 2 or 3 with the returned
        /// messages.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine(PLUGIN + " BeltaroConsultarLoteRps " + VERSAO);
            //Converte a estrutura para a de serviço web
            nfse_governancabrasil2.ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio = ConverteConsultarLoteRpsEnvio(envio);

            //Gera o XML a ser transmitido
            Stream stream = new MemoryStream(512000);
            // Same serialization as the other operations, namespace declarations included until
            // the replacements below.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_governancabrasil2.ConsultarLoteRpsEnvio));
            xmlSerializer.Serialize(stream, ConsultarLoteRpsEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] byteArray = new byte[stream.Length];
            stream.Read(byteArray, 0, (int)stream.Length);
            // The name reflects that this text has no SOAP envelope; the proxy adds one.
            string XmlStringSemCabec = Encoding.UTF8.GetString(byteArray);

            // Both attribute orders are handled for the same reason as in the lot send.
            XmlStringSemCabec = XmlStringSemCabec.Replace("<ConsultarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarLoteRpsEnvio>");
            XmlStringSemCabec = XmlStringSemCabec.Replace("<ConsultarLoteRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarLoteRpsEnvio>");

            Log.WriteLine("ENVIO convertido\r\n" + XmlStringSemCabec);

            // The proxy is created per call, so its Url, certificates and header never carry over
            // between calls.
            proxy_governancabrasil2.BasicHttpBinding_INFSEConsultas SoapCliente = new proxy_governancabrasil2.BasicHttpBinding_INFSEConsultas();
            SoapCliente.Url = url;
            // Client certificates are attached only for https addresses.
            if (url.StartsWith("https"))
            {
                SoapCliente.ClientCertificates.Add(certificado);
            }

            // The cabecalho object must exist before its fields are set below and before the call
            // that sends it.
            SoapCliente.cabecalho = new proxy_governancabrasil2.Cabecalho();

            // The prestador CpfCnpj is both the configurator key here and the argument to
            // MontaCompNfse later.
            string cpfCnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            versaoAbrasf = FunGenericas.BuscaComplementosConfigurador(cpfCnpj, "VersaoAbrasf");

            // An empty configurator value means 2.02 is sent for both versao and versaoDados.
            if (versaoAbrasf != "")
            {
                SoapCliente.cabecalho.versao = versaoAbrasf;
                SoapCliente.cabecalho.versaoDados = versaoAbrasf;
            }
            else
            {
                SoapCliente.cabecalho.versao = "2.02";
                SoapCliente.cabecalho.versaoDados = "2.02";
            }

            // The proxy call sits outside the try block, so faults from the service reach the
            // caller.
            string Xmlresposta = SoapCliente.ConsultarLoteRps(XmlStringSemCabec);
            // RetiraCaracterBOM runs before any other replacement so that the first-character test
            // below sees the real first character.
            Xmlresposta = FunGenericas.RetiraCaracterBOM(Xmlresposta);

            // Unescaping turns the inner answer, delivered as escaped text, into markup that can
            // be parsed with the envelope.
            Xmlresposta = Xmlresposta.Replace("&lt;", "<").Replace("&gt;", ">");
            // The inner declaration is removed so it cannot appear in the middle of the document
            // after unescaping.
            Xmlresposta = Xmlresposta.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
            Xmlresposta = Xmlresposta.Replace("&#xD;", "");
            Log.WriteLine("RESPOSTA\r\n" + Xmlresposta);

            // When the answer starts with anything but "<", one "<" is added in front. Example:
            // "ConsultarLoteRpsResposta>..." becomes "<ConsultarLoteRpsResposta>...". An empty
            // answer makes Substring throw here, before the try block.
            if (Xmlresposta.Substring(0, 1) != "<")
            {
                Xmlresposta = "<" + Xmlresposta;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                // Parse errors in the repaired answer go to the catch block and become the E99
                // reply.
                doc.LoadXml(Xmlresposta);

                // Any ListaNfse element, even an empty one, selects the success branch.
                XmlNodeList nfses = doc.GetElementsByTagName("ListaNfse", "*");
              
                // The first Codigo element in document order decides between Situacao 2 and 3.
                XmlNodeList erros = doc.GetElementsByTagName("Codigo", "*");


                // The invoice list is not read from the parsed document; MontaCompNfse is given
                // the whole answer text and the prestador CpfCnpj.
                if (nfses != null && nfses.Count > 0)
                {
                    //Situacao = 4 com listaNfse
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse>" + FunGenericas.MontaCompNfse(Xmlresposta, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item) + "</ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {

                    // Situacao 3 is the default for an answer without invoices.
                    string situacao = "3";

                    // Only the exact code "E178" changes the situation to 2. An answer without any
                    // Codigo element gives a null item here, which ends in the E99 branch.
                    if (erros[0].InnerText == "E178")
                    {
                        situacao = "2";
                    }

                    // Unlike the other operations, this loop reads children by name, so their
                    // order in the answer does not matter.
                    XmlNodeList mensagens = doc.GetElementsByTagName("MensagemRetorno", "*");
                    Xmlresposta = "";
                    string codigo = "";
                    string mensagem = "";
                    string correcao = "";

                    // Nao trata o id da mensagem

                    foreach (XmlNode erro in mensagens)
                    {
                       
                        // Cleared on every pass so a Correcao from one message is not carried into
                        // a message that has none.
                        correcao = "";

                        // A MensagemRetorno without Codigo or Mensagem makes the indexer return
                        // null, and the exception ends in the E99 branch.
                        codigo = erro["Codigo"].InnerText;
                        mensagem = erro["Mensagem"].InnerText;

                        // Correcao is optional here; only a missing element is checked.
                        if (erro["Correcao"] != null)
                        {
                            correcao = erro["Correcao"].InnerText;
                        }

                        // Texts are copied without escaping, so they reach resposta exactly as
                        // they were after the earlier unescaping.
                        Xmlresposta = Xmlresposta + "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem + "</Mensagem>";

                        // An empty Correcao element yields no Correcao tag at all in the rebuilt
                        // message.
                        if (correcao != "")
                        {
                            Xmlresposta = Xmlresposta + "<Correcao>" + correcao + "</Correcao>";
                        }

                        Xmlresposta = Xmlresposta + "</MensagemRetorno>";
                    }

                    //Situacao = 3 com ListaMensagemRetorno
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + situacao + "</Situacao><ListaMensagemRetorno>" + Xmlresposta + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }

            }
            catch (Exception ex)
            {
                Log.WriteLine("Nota com erro 2: catch: " + ex.Message);
                // The fallback always reports Situacao 3 with code E99.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_governancabrasil2</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Looks up the invoice for one RPS (number, series, type) through Transmite and
        /// ConsultarNfsePorRps. A CompNfse in the answer is returned through MontaCompNfse;
        /// otherwise the MensagemRetorno entries are returned.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {

            Log.WriteLine(PLUGIN + " BeltaroConsultarNfseRps " + VERSAO);

            //Converte a estrutura para a de serviço web
            nfse_governancabrasil2.ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio = ConverteConsultarNfseRpsEnvio(envio);

            //Gera o XML a ser transmitido
            Stream stream = new MemoryStream(512000);
            // Serialization follows the same pattern as in the other operations.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_governancabrasil2.ConsultarNfseRpsEnvio));
            xmlSerializer.Serialize(stream, ConsultarNfseRpsEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] byteArray = new byte[stream.Length];
            stream.Read(byteArray, 0, (int)stream.Length);
            // This text is later wrapped in CDATA, so its namespace and declaration are removed
            // first.
            string XmlStringSemCabec = Encoding.UTF8.GetString(byteArray);

            // Both attribute orders are stripped, as in the other operations.
            XmlStringSemCabec = XmlStringSemCabec.Replace("<ConsultarNfseRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarNfseRpsEnvio>");
            XmlStringSemCabec = XmlStringSemCabec.Replace("<ConsultarNfseRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarNfseRpsEnvio>");
            // The declaration is removed so the payload inside CDATA starts directly with its root
            // element.
            XmlStringSemCabec = XmlStringSemCabec.Replace("<?xml version=\"1.0\"?>", "");
            Log.WriteLine("ENVIO convertido\r\n" + XmlStringSemCabec);

            // The prestador CpfCnpj is the configurator key for the version and later the argument
            // to MontaCompNfse.
            string cpfCnpj = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            versaoAbrasf = FunGenericas.BuscaComplementosConfigurador(cpfCnpj, "VersaoAbrasf");

            // A configured version fills both versao and versaoDados; otherwise both are 2.02.
            if (versaoAbrasf != "")
            {
                cabecalhoSoap = "<tem:cabecalho versao=\"" + versaoAbrasf + "\"><tem:versaoDados>" + versaoAbrasf + "</tem:versaoDados></tem:cabecalho>";
            }
            else
            {
                cabecalhoSoap = "<tem:cabecalho versao=\"2.02\"><tem:versaoDados>2.02</tem:versaoDados></tem:cabecalho>";
            }

            // The envelope layout matches the lot send, except for the body operation element
            // name.
            string XmlStringComCabec = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\"><soapenv:Header>" +
                cabecalhoSoap + "</soapenv:Header><soapenv:Body><tem:ConsultarNfsePorRps><tem:xmlEnvio><![CDATA[" +
                XmlStringSemCabec + "]]></tem:xmlEnvio></tem:ConsultarNfsePorRps></soapenv:Body></soapenv:Envelope>";

            Log.WriteLine("ENVELOPE SOAP\r\n" + XmlStringComCabec);

            // The SOAPAction for this call belongs to the INFSEConsultas contract.
            string Xmlresposta = this.Transmite(url, certificado, "ConsultarNfsePorRps", XmlStringComCabec, "http://tempuri.org/INFSEConsultas/ConsultarNfsePorRps");
            // Unescaping, removing the declaration and removing carriage-return entities prepare
            // the answer for LoadXml, as in the lot send.
            Xmlresposta = Xmlresposta.Replace("&lt;", "<").Replace("&gt;", ">");
            Xmlresposta = Xmlresposta.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
            Xmlresposta = Xmlresposta.Replace("&#xD;", "");
            Log.WriteLine("RESPOSTA\r\n" + Xmlresposta);

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(Xmlresposta);
                // CompNfse is searched in any namespace by local name.
                XmlNodeList nfses = doc.GetElementsByTagName("CompNfse", "*");
                XmlNodeList errosmsg = doc.GetElementsByTagName("MensagemRetorno", "*");
                // Any CompNfse at all selects the success branch, even if messages are also
                // present.
                if (nfses != null && nfses.Count > 0)
                {
                    // The response is given an XML declaration and holds whatever MontaCompNfse
                    // builds from the full answer.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + FunGenericas.MontaCompNfse(Xmlresposta, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</ConsultarNfseRpsResposta>";
                }
                else
                {
                    // With no MensagemRetorno in the answer the loop runs zero times and an empty
                    // ListaMensagemRetorno is returned.
                    Xmlresposta = "";
                    // Every MensagemRetorno found anywhere in the answer is copied, in document
                    // order.
                    foreach (XmlNode erro in errosmsg)
                    {
                        // Children are read by position as Codigo, Mensagem and Correcao; fewer
                        // than three children end in the E99 branch.
                        Xmlresposta = Xmlresposta + "<MensagemRetorno><Codigo>" + erro.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + erro.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + erro.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                    }
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + Xmlresposta + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Nota com erro 2: catch: " + ex.Message);
                // Any parsing or reading failure is turned into a single E99 message.
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_tecno_estrela</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Queries a range of invoice numbers with paging through Transmite and
        /// ConsultarNfsePorFaixa. Invoices go back inside ListaNfse through MontaCompNfse;
        /// otherwise the MensagemRetorno entries are returned.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {

            Log.WriteLine(PLUGIN + " BeltaroConsultarNfse " + VERSAO);

            //Converte a estrutura para a de serviço web
            nfse_governancabrasil2.ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio = ConverteConsultarNfseEnvio(envio);

            //Gera o XML a ser transmitido
            Stream stream = new MemoryStream(512000);
            // The range request type comes from ConverteConsultarNfseEnvio, which copies the
            // initial and final numbers and the page.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_governancabrasil2.ConsultarNfseFaixaEnvio));
            xmlSerializer.Serialize(stream, ConsultarNfseFaixaEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] byteArray = new byte[stream.Length];
            stream.Read(byteArray, 0, (int)stream.Length);
            // From here on the text handling matches the query by RPS.
            string XmlStringSemCabec = Encoding.UTF8.GetString(byteArray);

            // Namespace declarations are removed in both attribute orders.
            XmlStringSemCabec = XmlStringSemCabec.Replace("<ConsultarNfseFaixaEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarNfseFaixaEnvio>");
            XmlStringSemCabec = XmlStringSemCabec.Replace("<ConsultarNfseFaixaEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarNfseFaixaEnvio>");
            XmlStringSemCabec = XmlStringSemCabec.Replace("<?xml version=\"1.0\"?>", "");
            Log.WriteLine("ENVIO convertido\r\n" + XmlStringSemCabec);

            // The configurator key is the prestador CpfCnpj of the range request.
            string cpfCnpj = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            versaoAbrasf = FunGenericas.BuscaComplementosConfigurador(cpfCnpj, "VersaoAbrasf");

            if (versaoAbrasf != "")
            {
                cabecalhoSoap = "<tem:cabecalho versao=\"" + versaoAbrasf + "\"><tem:versaoDados>" + versaoAbrasf + "</tem:versaoDados></tem:cabecalho>";
            }
            else
            {
                cabecalhoSoap = "<tem:cabecalho versao=\"2.02\"><tem:versaoDados>2.02</tem:versaoDados></tem:cabecalho>";
            }

            // Same envelope shape as the other hand-built calls, with ConsultarNfsePorFaixa as the
            // body operation.
            string XmlStringComCabec = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\"><soapenv:Header>" +
            cabecalhoSoap + "</soapenv:Header><soapenv:Body><tem:ConsultarNfsePorFaixa><tem:xmlEnvio><![CDATA[" +
            XmlStringSemCabec + "]]></tem:xmlEnvio></tem:ConsultarNfsePorFaixa></soapenv:Body></soapenv:Envelope>";
            Log.WriteLine("ENVELOPE SOAP\r\n" + XmlStringComCabec);

            // The SOAPAction header names ConsultarNfsePorFaixa on INFSEConsultas.
            string Xmlresposta = this.Transmite(url, certificado, "ConsultarNfseFaixa", XmlStringComCabec, "http://tempuri.org/INFSEConsultas/ConsultarNfsePorFaixa");
            Xmlresposta = Xmlresposta.Replace("&lt;", "<").Replace("&gt;", ">");
            Xmlresposta = Xmlresposta.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
            Xmlresposta = Xmlresposta.Replace("&#xD;", "");
            Log.WriteLine("RESPOSTA\r\n" + Xmlresposta);

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(Xmlresposta);
                // As in the query by RPS, any CompNfse selects success.
                XmlNodeList nfses = doc.GetElementsByTagName("CompNfse", "*");
                XmlNodeList errosmsg = doc.GetElementsByTagName("MensagemRetorno", "*");
                if (nfses != null && nfses.Count > 0)
                {
                    // Unlike the query by RPS, the invoices are wrapped in a ListaNfse element.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>" + FunGenericas.MontaCompNfse(Xmlresposta, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item) + "</ListaNfse></ConsultarNfseFaixaResposta>";
                }
                else
                {
                    // Xmlresposta is reused to collect the rebuilt messages.
                    Xmlresposta = "";
                    foreach (XmlNode erro in errosmsg)
                    {
                        Xmlresposta = Xmlresposta + "<MensagemRetorno><Codigo>" + erro.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + erro.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + erro.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                    }
                    // Messages are read by child position, as in the query by RPS.
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + Xmlresposta + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Nota com erro 2: catch: " + ex.Message);
                resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_governa</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
        }

        /// <summary>
        /// Cancels one NFS-e. The request is serialized, stripped of namespaces, signed on
        /// InfPedidoCancelamento when a certificate is present, and sent through Transmite to
        /// CancelarNfse. A Numero in the answer leads to a rebuilt confirmation; otherwise the
        /// messages are returned.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {

            Log.WriteLine(PLUGIN + " BeltaroCancelarNfse " + VERSAO);

            // The conversion always marks CodigoCancelamento as present.
            nfse_governancabrasil2.CancelarNfseEnvio CancelarNfseEnvio = ConverteCancelarNfseEnvio(envio);

            Stream stream = new MemoryStream(512000);
            // Serialization and reading follow the same steps as the other operations.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_governancabrasil2.CancelarNfseEnvio));
            xmlSerializer.Serialize(stream, CancelarNfseEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] byteArray = new byte[stream.Length];
            stream.Read(byteArray, 0, (int)stream.Length);
            // The text holds the cancellation request before its namespaces are stripped.
            string xml = Encoding.UTF8.GetString(byteArray);

            // Both attribute orders are removed, as in the other operations.
            xml = xml.Replace("<CancelarNfseEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<CancelarNfseEnvio>");
            xml = xml.Replace("<CancelarNfseEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<CancelarNfseEnvio>");
            // The declaration is removed before signing, so the signed text placed in CDATA starts
            // with the root element.
            xml = xml.Replace("<?xml version=\"1.0\"?>", "");

            Log.WriteLine("ENVIO convertido\r\n" + xml);

            XmlDocument doc = new XmlDocument();
            // The same document is loaded again later with the answer, replacing this content.
            doc.LoadXml(xml);

            // Without a certificate the request is sent unsigned, and Transmite attaches no client
            // certificate.
            if (certificado != null)
            {
                // Only the pedido content, identified by its Id attribute, is signed; xml is
                // refreshed only in this branch.
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref doc);
                xml = doc.OuterXml;
            }

            Log.WriteLine("ENVIO assinado\r\n" + xml);

            // Here the configurator key is the CpfCnpj inside IdentificacaoNfse of the request.
            string cpfCnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            versaoAbrasf = FunGenericas.BuscaComplementosConfigurador(cpfCnpj, "VersaoAbrasf");


            // An empty value selects 2.02 for both header fields.
            if (versaoAbrasf != "")
            {
                cabecalhoSoap = "<tem:cabecalho versao=\"" + versaoAbrasf + "\"><tem:versaoDados>" + versaoAbrasf + "</tem:versaoDados></tem:cabecalho>";
            }
            else
            {
                cabecalhoSoap = "<tem:cabecalho versao=\"2.02\"><tem:versaoDados>2.02</tem:versaoDados></tem:cabecalho>";
            }


            // The signed request is carried as CDATA text inside the CancelarNfse element.
            string xmlEnvelopeSoap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\"><soapenv:Header>" +
              cabecalhoSoap + "</soapenv:Header><soapenv:Body><tem:CancelarNfse><tem:xmlEnvio><![CDATA[" +
              xml + "]]></tem:xmlEnvio></tem:CancelarNfse></soapenv:Body></soapenv:Envelope>";

            Log.WriteLine("ENVELOPE SOAP\r\n" + xmlEnvelopeSoap);

            // The SOAPAction for cancellation belongs to INFSEGeracao.
            string xmlRetorno = this.Transmite(url, certificado, "CancelarNfse", xmlEnvelopeSoap, "http://tempuri.org/INFSEGeracao/CancelarNfse");

            Log.WriteLine("RESPOSTA\r\n" + xmlRetorno);
            // Unescaping turns the escaped inner answer into parseable markup.
            xmlRetorno = xmlRetorno.Replace("&lt;", "<").Replace("&gt;", ">");
            // Carriage-return entities and the inner declaration are removed for the same reasons
            // as in the lot send.
            xmlRetorno = xmlRetorno.Replace("&#xD;", "");
            xmlRetorno = xmlRetorno.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
            Log.WriteLine("RESPOSTA alterada \r\n" + xmlRetorno);
            try
            {

                // The request document is reused; LoadXml drops its previous content.
                doc.LoadXml(xmlRetorno);


                // These three lookups match the local name in any namespace.
                XmlNodeList numeros = doc.GetElementsByTagName("Numero", "*");
                XmlNodeList cnpjs = doc.GetElementsByTagName("Cnpj", "*");
                XmlNodeList cpfs = doc.GetElementsByTagName("Cpf", "*");
                XmlNodeList inscricoes = doc.GetElementsByTagName("InscricaoMunicipal", "*");
                // These three use the single-argument form, which matches the qualified name; a
                // prefixed CodigoMunicipio, CodigoCancelamento or DataHora would not be found, and
                // the indexing below would end in E99.
                XmlNodeList cidades = doc.GetElementsByTagName("CodigoMunicipio");
                XmlNodeList codSols = doc.GetElementsByTagName("CodigoCancelamento");
                XmlNodeList datas = doc.GetElementsByTagName("DataHora");

                // Any Numero element counts as a confirmed cancellation.
                if (numeros != null && numeros.Count > 0)
                {
                    // The confirmation is emitted with versao "2.00", with the Cnpj or Cpf that the
                    // answer held.
                    resposta = "<?xml version=\"1.0\" ?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + numeros[0].InnerText +
                    "</Numero><CpfCnpj>" + (cnpjs.Count > 0 ? "<Cnpj>" + cnpjs[0].InnerText + "</Cnpj>" : "<Cpf>" + cpfs[0].InnerText + "</Cpf>") + "</CpfCnpj>" +
                    "<InscricaoMunicipal>" + inscricoes[0].InnerText + "</InscricaoMunicipal>" +
                    "<CodigoMunicipio>" + cidades[0].InnerText + "</CodigoMunicipio></IdentificacaoNfse>" +
                    "<CodigoCancelamento>" + codSols[0].InnerText + "</CodigoCancelamento></InfPedidoCancelamento></Pedido>" +
                    "<DataHora>" + datas[0].InnerText + "</DataHora>" +
                    "</Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
                }
                else
                {
                    // Messages are rebuilt by child position, as in the other operations.
                    XmlNodeList erros = doc.GetElementsByTagName("MensagemRetorno", "*");
                    xmlRetorno = "";
                    foreach (XmlNode erro in erros)
                    {
                        // Three children are expected per message; fewer end in the E99 branch.
                        xmlRetorno = xmlRetorno + "<MensagemRetorno><Codigo>" + erro.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + erro.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + erro.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                    }
                    // With no MensagemRetorno in the answer, an empty ListaMensagemRetorno is
                    // returned.
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + xmlRetorno + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Nota com erro 2: catch: " + ex.Message);
                // The exception text is placed in Correcao.
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_governancabrasil2</Mensagem><Correcao>" + ex.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }

        }



        private string ConsultarSituacaoLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            return nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarSituacaoLoteRps");
        }

        /// <summary>
        /// Builds the service's lot from the integrator's lot, one RPS at a time. Along the way it
        /// applies the per-CpfCnpj configurator switches TomadorEstrangeiro, SempreEnviaAliquota
        /// and NaoEnviaObservacao, and decides which optional values get serialized.
        /// </summary>
        public nfse_governancabrasil2.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            // Read with the lot's CpfCnpj; it is used later for the taker's country code.
            string tomadorEstrangeiro = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "TomadorEstrangeiro");

            nfse_governancabrasil2.EnviarLoteRpsEnvio dest = new nfse_governancabrasil2.EnviarLoteRpsEnvio();
            dest.LoteRps = new nfse_governancabrasil2.tcLoteRps();

            // The Id is copied as it is; BeltaroEnviarLoteRps later adds or removes the "lote:"
            // prefix in the XML text.
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.versao = orig.EnviarLoteRpsEnvio.LoteRps.versao;
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_governancabrasil2.tcCpfCnpj();
            // Anything other than Cnpj in the source choice maps to Cpf.
            dest.LoteRps.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_governancabrasil2.ItemChoiceType.Cnpj : nfse_governancabrasil2.ItemChoiceType.Cpf;
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // QuantidadeRps sets the array size and the loop count. RPS beyond that number are not
            // copied, and a source list shorter than it makes the indexing below throw.
            dest.LoteRps.ListaRps = new nfse_governancabrasil2.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];

            // Each pass fills one destination RPS from the source RPS at the same index, so the
            // order is kept.
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_governancabrasil2.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_governancabrasil2.tcInfDeclaracaoPrestacaoServico();

                nfse_governancabrasil2.tcInfDeclaracaoPrestacaoServico dest_InfDecl = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                // Local aliases shorten the long paths; they point to the same objects, so writes
                // through them land in dest.
                nfsetipos.tcInfDeclaracaoPrestacaoServico orig_InfDecl = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                dest_InfDecl.Rps = new nfse_governancabrasil2.tcInfRps();

                nfse_governancabrasil2.tcInfRps dest_InfRps = dest_InfDecl.Rps;
                nfsetipos.tcInfRps orig_InfRps = orig_InfDecl.Rps;

                dest_InfDecl.Competencia = orig_InfDecl.Competencia;
                dest_InfDecl.Servico = new nfse_governancabrasil2.tcDadosServico();

                nfse_governancabrasil2.tcDadosServico dest_Servico = dest_InfDecl.Servico;
                nfsetipos.tcDadosServico orig_Servico = orig_InfDecl.Servico;

                // The Rps Id is copied, but the lot send later removes it from the XML when it
                // equals the RPS number.
                dest_InfRps.Id = orig_InfRps.Id;
                dest_InfRps.IdentificacaoRps = new nfse_governancabrasil2.tcIdentificacaoRps();
                dest_InfRps.IdentificacaoRps.Numero = orig_InfRps.IdentificacaoRps.Numero;
                dest_InfRps.IdentificacaoRps.Serie = orig_InfRps.IdentificacaoRps.Serie;
                dest_InfRps.IdentificacaoRps.Tipo = orig_InfRps.IdentificacaoRps.Tipo;
                dest_InfRps.DataEmissao = orig_InfRps.DataEmissao;
                dest_InfRps.Status = orig_InfRps.Status;
                // A replaced RPS is copied only when the source has one; otherwise the field stays
                // null and is not serialized.
                if (orig_InfRps.RpsSubstituido != null)
                {
                    dest_InfRps.RpsSubstituido = new nfse_governancabrasil2.tcIdentificacaoRps();
                    dest_InfRps.RpsSubstituido.Numero = orig_InfRps.RpsSubstituido.Numero;
                    dest_InfRps.RpsSubstituido.Serie = orig_InfRps.RpsSubstituido.Serie;
                    dest_InfRps.RpsSubstituido.Tipo = orig_InfRps.RpsSubstituido.Tipo;
                }

                // The Specified flag is copied with the value so the serializer writes
                // RegimeEspecialTributacao only when the source marked it.
                dest_InfDecl.RegimeEspecialTributacaoSpecified = orig_InfDecl.RegimeEspecialTributacaoSpecified;
                dest_InfDecl.RegimeEspecialTributacao = orig_InfDecl.RegimeEspecialTributacao;

                // These two values are copied without any condition.
                dest_InfDecl.OptanteSimplesNacional = orig_InfDecl.OptanteSimplesNacional;
                dest_InfDecl.IncentivoFiscal = orig_InfDecl.IncentivoFiscal;

                dest_Servico.Valores = new nfse_governancabrasil2.tcValoresDeclaracaoServico();

                nfse_governancabrasil2.tcValoresDeclaracaoServico dest_Valores = dest_Servico.Valores;
                nfsetipos.tcValoresDeclaracaoServico orig_Valores = orig_Servico.Valores;

                // The service value is always copied.
                dest_Valores.ValorServicos = orig_Valores.ValorServicos;

                // For deductions, PIS, COFINS, INSS, IR and CSLL the second assignment sets the
                // Specified flag to true, so each of these six values is serialized even when it
                // is zero.
                dest_Valores.ValorDeducoes = orig_Valores.ValorDeducoes;
                dest_Valores.ValorDeducoesSpecified = (dest_Valores.ValorDeducoes > 0 ? orig_Valores.ValorDeducoesSpecified : false);
                dest_Valores.ValorDeducoesSpecified = true;

                dest_Valores.ValorPis = orig_Valores.ValorPis;
                dest_Valores.ValorPisSpecified = (dest_Valores.ValorPis > 0 ? orig_Valores.ValorPisSpecified : false);
                dest_Valores.ValorPisSpecified = true;

                dest_Valores.ValorCofins = orig_Valores.ValorCofins;
                dest_Valores.ValorCofinsSpecified = (dest_Valores.ValorCofins > 0 ? orig_Valores.ValorCofinsSpecified : false);
                dest_Valores.ValorCofinsSpecified = true;

                dest_Valores.ValorInss = orig_Valores.ValorInss;
                dest_Valores.ValorInssSpecified = (dest_Valores.ValorInss > 0 ? orig_Valores.ValorInssSpecified : false);
                dest_Valores.ValorInssSpecified = true;

                dest_Valores.ValorIr = orig_Valores.ValorIr;
                dest_Valores.ValorIrSpecified = (dest_Valores.ValorIr > 0 ? orig_Valores.ValorIrSpecified : false);
                dest_Valores.ValorIrSpecified = true;

                dest_Valores.ValorCsll = orig_Valores.ValorCsll;
                dest_Valores.ValorCsllSpecified = (dest_Valores.ValorCsll > 0 ? orig_Valores.ValorCsllSpecified : false);
                dest_Valores.ValorCsllSpecified = true;

                dest_Valores.OutrasRetencoes = orig_Valores.OutrasRetencoes;
                // Other withholdings are serialized only when they are above zero and the source
                // marked them. Example: 0 gives no element; 12.50 marked as present gives one.
                dest_Valores.OutrasRetencoesSpecified = (dest_Valores.OutrasRetencoes > 0 ? orig_Valores.OutrasRetencoesSpecified : false);

                // ISS value and its flag pass through unchanged.
                dest_Valores.ValorIss = orig_Valores.ValorIss;
                dest_Valores.ValorIssSpecified = orig_Valores.ValorIssSpecified;

                // The rate is always copied; the flag chosen below decides whether it appears in
                // the XML.
                dest_Valores.Aliquota = orig_Valores.Aliquota;

                // With SempreEnviaAliquota "sim" in any case, the source flag is kept as it is.
                if (FunGenericas.BuscaComplementosConfigurador(dest.LoteRps.CpfCnpj.Item, "SempreEnviaAliquota").ToLower() == "sim")
                {
                    dest_Valores.AliquotaSpecified = orig_Valores.AliquotaSpecified;
                }
                else
                {
                    // Otherwise the rate is sent only when the service municipality differs from
                    // the prestador's municipality in ComplementoLote. Example: both with the same
                    // code gives no Aliquota element.
                    if (orig_Servico.CodigoMunicipio != orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
                    {
                        dest_Valores.AliquotaSpecified = orig_Valores.AliquotaSpecified;
                    }
                    else
                    {
                        // Same municipality and no configurator override leave the rate out.
                        dest_Valores.AliquotaSpecified = false;
                    }
                }

                dest_Valores.DescontoIncondicionado = orig_Valores.DescontoIncondicionado;
                // Both discounts follow the same rule as OutrasRetencoes: above zero and marked in
                // the source.
                dest_Valores.DescontoIncondicionadoSpecified = (dest_Valores.DescontoIncondicionado > 0 ? orig_Valores.DescontoIncondicionadoSpecified : false);

                dest_Valores.DescontoCondicionado = orig_Valores.DescontoCondicionado;
                dest_Valores.DescontoCondicionadoSpecified = (dest_Valores.DescontoCondicionado > 0 ? orig_Valores.DescontoCondicionadoSpecified : false);

                // IssRetido is copied, and the value 1 triggers the retention responsible block
                // below.
                dest_Servico.IssRetido = orig_Servico.IssRetido;

                // When IssRetido is 1 the responsible party is always sent; for any other value
                // its flag stays at its default.
                if (dest_Servico.IssRetido == 1)
                {
                    dest_Servico.ResponsavelRetencaoSpecified = true;
                    // A source value of 0 becomes 1. Example: 0 gives 1, while 2 stays 2.
                    if (orig_Servico.ResponsavelRetencao != 0)
                    {
                        dest_Servico.ResponsavelRetencao = orig_Servico.ResponsavelRetencao;
                    }
                    else
                    {
                        dest_Servico.ResponsavelRetencao = 1;
                    }
                }

                // The service list item and municipal tax code are copied without change.
                dest_Servico.ItemListaServico = orig_Servico.ItemListaServico;
                dest_Servico.CodigoCnaeSpecified = orig_Servico.CodigoCnaeSpecified;
                // This second assignment leaves CodigoCnaeSpecified false, so the CNAE code is
                // copied but not emitted.
                dest_Servico.CodigoCnaeSpecified = false;
                dest_Servico.CodigoCnae = orig_Servico.CodigoCnae;
                dest_Servico.CodigoTributacaoMunicipio = orig_Servico.CodigoTributacaoMunicipio;

                // With NaoEnviaObservacao "sim", the description is rebuilt from the complements
                // instead of taken from the RPS service.
                if (FunGenericas.BuscaComplementosConfigurador(dest.LoteRps.CpfCnpj.Item, "NaoEnviaObservacao").ToLower() == "sim")
                {
                    // A complement contributes only when its Numero, Serie and Tipo all equal this
                    // RPS's; matches are appended in array order, each followed by "; ".
                    for (int c = 0; c < orig.ComplementoServicos.Length; c++)
                    {
                        if (orig.ComplementoServicos[c].IdentificacaoRps.Numero == orig_InfRps.IdentificacaoRps.Numero && orig.ComplementoServicos[c].IdentificacaoRps.Serie == orig_InfRps.IdentificacaoRps.Serie && orig.ComplementoServicos[c].IdentificacaoRps.Tipo == orig_InfRps.IdentificacaoRps.Tipo)
                        {
                            dest_Servico.Discriminacao = dest_Servico.Discriminacao + orig.ComplementoServicos[c].Servico.Discriminacao + "; ";
                        }
                    }

                    // This strips the trailing "; ". Example: "A; B; " trims to "A; B;" (length
                    // 5), and Substring(0, 6 - 2) gives "A; B". It works because Trim removes
                    // exactly the final space. If nothing matched, Discriminacao stays null.
                    if (dest_Servico.Discriminacao != null)
                        dest_Servico.Discriminacao = dest_Servico.Discriminacao.Trim().Substring(0, dest_Servico.Discriminacao.Length - 2);
                }
                else
                {
                    dest_Servico.Discriminacao = orig_Servico.Discriminacao;
                }

                // Municipality, country and ISS exigibility pass through; MunicipioIncidencia
                // starts out omitted.
                dest_Servico.CodigoMunicipio = orig_Servico.CodigoMunicipio;
                dest_Servico.CodigoPais = orig_Servico.CodigoPais;
                dest_Servico.ExigibilidadeISS = orig_Servico.ExigibilidadeISS;
                dest_Servico.MunicipioIncidenciaSpecified = false;

                // Only exigibility values 1, 6 and 7 send an incidence municipality, and it is
                // always the service municipality. Example: 6 sends it; 3 does not.
                if (orig_Servico.ExigibilidadeISS == 1 || orig_Servico.ExigibilidadeISS == 6 || orig_Servico.ExigibilidadeISS == 7)
                {
                    dest_Servico.MunicipioIncidenciaSpecified = true;
                    dest_Servico.MunicipioIncidencia = orig_Servico.CodigoMunicipio;
                }

                dest_Servico.NumeroProcesso = orig_Servico.NumeroProcesso;

                // The prestador block is always built and requires the source Prestador and its
                // CpfCnpj to be present.
                dest_InfDecl.Prestador = new nfse_governancabrasil2.tcIdentificacaoPrestador();
                dest_InfDecl.Prestador.CpfCnpj = new nfse_governancabrasil2.tcCpfCnpj();
                // As for the lot, any choice other than Cnpj becomes Cpf.
                dest_InfDecl.Prestador.CpfCnpj.ItemElementName = orig_InfDecl.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_governancabrasil2.ItemChoiceType.Cnpj : nfse_governancabrasil2.ItemChoiceType.Cpf;
                dest_InfDecl.Prestador.CpfCnpj.Item = orig_InfDecl.Prestador.CpfCnpj.Item;
                dest_InfDecl.Prestador.InscricaoMunicipal = orig_InfDecl.Prestador.InscricaoMunicipal;

                // Without a source Tomador the RPS is sent with no taker at all.
                if (orig_InfDecl.Tomador != null)
                {
                    dest_InfDecl.Tomador = new nfse_governancabrasil2.tcDadosTomador();

                    nfse_governancabrasil2.tcDadosTomador dest_Tomador = dest_InfDecl.Tomador;
                    nfsetipos.tcDadosTomador orig_Tomador = orig_InfDecl.Tomador;

                    // The identification, and the CpfCnpj inside it, are each created only when
                    // present in the source.
                    if (orig_Tomador.IdentificacaoTomador != null)
                    {
                        dest_Tomador.IdentificacaoTomador = new nfse_governancabrasil2.tcIdentificacaoTomador();

                        if (orig_Tomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            dest_Tomador.IdentificacaoTomador.CpfCnpj = new nfse_governancabrasil2.tcCpfCnpj();
                            dest_Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = orig_Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_governancabrasil2.ItemChoiceType.Cnpj : nfse_governancabrasil2.ItemChoiceType.Cpf;
                            dest_Tomador.IdentificacaoTomador.CpfCnpj.Item = orig_Tomador.IdentificacaoTomador.CpfCnpj.Item;
                        }

                        dest_Tomador.IdentificacaoTomador.InscricaoMunicipal = orig_Tomador.IdentificacaoTomador.InscricaoMunicipal;
                    }

                    dest_Tomador.RazaoSocial = orig_Tomador.RazaoSocial;

                    // The address is copied only when the source has one; the Contato block
                    // follows the same rule.
                    if (orig_Tomador.Endereco != null)
                    {
                        dest_Tomador.Endereco = new nfse_governancabrasil2.tcEndereco();

                        dest_Tomador.Endereco.Endereco = orig_Tomador.Endereco.Endereco;
                        dest_Tomador.Endereco.Numero = orig_Tomador.Endereco.Numero;
                        dest_Tomador.Endereco.Complemento = orig_Tomador.Endereco.Complemento;
                        dest_Tomador.Endereco.Bairro = orig_Tomador.Endereco.Bairro;
                        // The municipality flag is copied together with its value.
                        dest_Tomador.Endereco.CodigoMunicipioSpecified = orig_Tomador.Endereco.CodigoMunicipioSpecified;
                        dest_Tomador.Endereco.CodigoMunicipio = orig_Tomador.Endereco.CodigoMunicipio;
                        // Uf also drives the country code below: with Uf EX in any case,
                        // TomadorEstrangeiro "sim" and a nonzero CodigoPais, a three-digit code
                        // gets a leading zero, so 105 becomes "0105" while 1058 stays "1058".
                        dest_Tomador.Endereco.Uf = orig_Tomador.Endereco.Uf;

                        //ROTINA PARA INCLUIR CAMPO <CodigoPais> em caso de tomador estrangeiro
                        //Tipo = Caractere; Tamanho = 004; Caso o tomador seja uma pessoa jurídica domiciliada no exterior, deverá ser informado o código do país, conforme tabela do BACEN.

                        if (orig_Tomador.Endereco.Uf.Equals("EX", StringComparison.OrdinalIgnoreCase) && tomadorEstrangeiro.Equals("sim", StringComparison.OrdinalIgnoreCase) && orig_Tomador.Endereco.CodigoPais != 0)
                            dest_Tomador.Endereco.CodigoPais = orig_Tomador.Endereco.CodigoPais.ToString().Length == 3 ? '0' + orig_Tomador.Endereco.CodigoPais.ToString() : orig_Tomador.Endereco.CodigoPais.ToString();

                        // The Cep is copied even for foreign takers; BeltaroEnviarLoteRps may
                        // remove it from the XML afterwards.
                        dest_Tomador.Endereco.Cep = orig_Tomador.Endereco.Cep;
                    }

                    // Telefone and Email are copied only when a Contato exists.
                    if (orig_Tomador.Contato != null)
                    {
                        dest_Tomador.Contato = new nfse_governancabrasil2.tcContato();

                        dest_Tomador.Contato.Telefone = orig_Tomador.Contato.Telefone;
                        dest_Tomador.Contato.Email = orig_Tomador.Contato.Email;
                    }
                }

                // codigo pais intermediário
                if (orig_Servico.ExigibilidadeISS == 4)
                {
                    // For exigibility 4 the service country comes from the complements: each
                    // matching complement with a non-null CodigoPais overwrites it, so the last
                    // match in the array wins.
                    for (int c = 0; c < orig.ComplementoServicos.Length; c++)
                    {
                        if (orig.ComplementoServicos[c].IdentificacaoRps.Numero == orig_InfRps.IdentificacaoRps.Numero && orig.ComplementoServicos[c].IdentificacaoRps.Serie == orig_InfRps.IdentificacaoRps.Serie && orig.ComplementoServicos[c].IdentificacaoRps.Tipo == orig_InfRps.IdentificacaoRps.Tipo && orig.ComplementoServicos[c].Servico.CodigoPais != null)
                            dest_Servico.CodigoPais = orig.ComplementoServicos[c].Servico.CodigoPais;
                    }
                }

                // The intermediary is always left out of the request.
                dest_InfDecl.Intermediario = null;
            }

            // The returned object is ready for XmlSerializer; text-level changes happen in the
            // caller.
            return dest;
        }

        /// <summary>
        /// Converts a single-choice lot answer into the integrator's array form with exactly one
        /// slot. A Protocolo also updates the protocolo field; an unrecognized choice leaves the
        /// slot null.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_governancabrasil2.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();

            // Both arrays have length 1 because the service answer holds a single choice element.
            dest.Items = new object[1];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[1];

            // The loop runs once, for index 0.
            for (int i = 0; i < 1; i++)
            {
                if (orig.ItemElementName == nfse_governancabrasil2.ItemChoiceType2.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Item;
                }
                else if (orig.ItemElementName == nfse_governancabrasil2.ItemChoiceType2.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Item;
                }
                else if (orig.ItemElementName == nfse_governancabrasil2.ItemChoiceType2.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Item;
                    // The cast to string assumes the protocol item holds a string; any other type
                    // throws InvalidCastException.
                    protocolo = (string)orig.Item;
                }
                else if (orig.ItemElementName == nfse_governancabrasil2.ItemChoiceType2.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    // The empty integrator list is filled in place by
                    // ConverteListaMensagemRetorno.
                    ConverteListaMensagemRetorno((nfse_governancabrasil2.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Items[i]);
                }
            }

            return dest;
        }

        /// <summary>
        /// Copies the prestador identification and the protocol into the service query type; the
        /// choice mapping follows the same rule as elsewhere.
        /// </summary>
        public nfse_governancabrasil2.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            nfse_governancabrasil2.ConsultarLoteRpsEnvio dest = new nfse_governancabrasil2.ConsultarLoteRpsEnvio();
            dest.Prestador = new nfse_governancabrasil2.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_governancabrasil2.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_governancabrasil2.ItemChoiceType.Cnpj : nfse_governancabrasil2.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            // The protocol is copied as it is, with no check for empty values.
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            return dest;
        }

        /// <summary>
        /// Converts a lot query answer. The Situacao is always copied; the item is handled as a
        /// general message list, a per-lot message list, or an invoice list, where only the first
        /// invoice is converted. A null item makes GetType throw.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_governancabrasil2.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            dest.Situacao = orig.Situacao;

            // For a general message list the type test below fails, and the invoice test in its
            // else branch also fails, so the item set here is kept.
            if (orig.Item.GetType() == typeof(nfse_governancabrasil2.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_governancabrasil2.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            // The per-lot list is converted with its IdentificacaoRps data.
            if (orig.Item.GetType() == typeof(nfse_governancabrasil2.ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_governancabrasil2.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }
            else
            {
                if (orig.Item.GetType() == typeof(nfse_governancabrasil2.ConsultarLoteRpsRespostaListaNfse))
                {
                    dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();

                    // The destination always has one CompNfse, whatever the number of invoices in
                    // the source.
                    nfsetipos.tcCompNfse[] dest_CompNfses = new nfsetipos.tcCompNfse[1];
                    dest_CompNfses[0] = new nfsetipos.tcCompNfse();

                    nfse_governancabrasil2.ConsultarLoteRpsRespostaListaNfse orig_CompNfses = (nfse_governancabrasil2.ConsultarLoteRpsRespostaListaNfse)orig.Item;

                    dest_CompNfses[0].Nfse = new nfsetipos.tcNfse();
                    // The destination invoice is always stamped with version 2.00.
                    dest_CompNfses[0].Nfse.versao = "2.00";
                    dest_CompNfses[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                    nfse_governancabrasil2.tcInfNfse orig_InfNfse = orig_CompNfses.CompNfse[0].Nfse.InfNfse;
                    nfsetipos.tcInfNfse dest_InfNfse = dest_CompNfses[0].Nfse.InfNfse;

                    // ConverteNfse fills the destination InfNfse in place.
                    ConverteNfse(orig_InfNfse, dest_InfNfse);
                    ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = dest_CompNfses;
                }
            }

            return dest;
        }

        /// <summary>
        /// Copies the prestador and the RPS identification (number, series, type) into the service
        /// query type.
        /// </summary>
        public nfse_governancabrasil2.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
        {
            nfse_governancabrasil2.ConsultarNfseRpsEnvio dest = new nfse_governancabrasil2.ConsultarNfseRpsEnvio();
            dest.Prestador = new nfse_governancabrasil2.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_governancabrasil2.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_governancabrasil2.ItemChoiceType.Cnpj : nfse_governancabrasil2.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            // The RPS identification is required; a null one in the source throws here.
            dest.IdentificacaoRps = new nfse_governancabrasil2.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
            return dest;
        }

        /// <summary>
        /// Converts a query-by-RPS answer holding either a message list or a single CompNfse.
        /// Unlike the list conversions, no version is stamped on the Nfse.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_governancabrasil2.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();

            // Each type test is independent; an item of any other type leaves dest.Item null.
            if (orig.Item.GetType() == typeof(nfse_governancabrasil2.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_governancabrasil2.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            // The single invoice is converted through ConverteNfse into a new CompNfse.
            if (orig.Item.GetType() == typeof(nfse_governancabrasil2.tcCompNfse))
            {
                nfsetipos.tcCompNfse dest_CompNfse = new nfsetipos.tcCompNfse();

                dest_CompNfse.Nfse = new nfsetipos.tcNfse();
                dest_CompNfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfse_governancabrasil2.tcInfNfse orig_InfNfse = ((nfse_governancabrasil2.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse dest_InfNfse = dest_CompNfse.Nfse.InfNfse;

                // The destination InfNfse was created just above, so ConverteNfse can write into
                // it.
                ConverteNfse(orig_InfNfse, dest_InfNfse);
                dest.Item = dest_CompNfse;
            }

            return dest;
        }

        /// <summary>
        /// Builds the range query: prestador, initial and final NFS-e numbers, and page.
        /// </summary>
        public nfse_governancabrasil2.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            nfse_governancabrasil2.ConsultarNfseFaixaEnvio dest = new nfse_governancabrasil2.ConsultarNfseFaixaEnvio();
            dest.Prestador = new nfse_governancabrasil2.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_governancabrasil2.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_governancabrasil2.ItemChoiceType.Cnpj : nfse_governancabrasil2.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            // The Faixa block is created every time and needs the source Faixa to be present.
            dest.Faixa = new nfse_governancabrasil2.ConsultarNfseFaixaEnvioFaixa();
            dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            dest.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
            // The page number passes through unchanged.
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
            return dest;
        }

        /// <summary>
        /// Converts a range query answer; as with the lot query, only the first CompNfse becomes a
        /// destination invoice, stamped with version 2.00.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_governancabrasil2.ConsultarNfseFaixaResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();

            if (orig.Item.GetType() == typeof(nfse_governancabrasil2.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_governancabrasil2.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_governancabrasil2.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();

                // A one-element array regardless of how many invoices came back.
                nfsetipos.tcCompNfse[] dest_CompNfses = new nfsetipos.tcCompNfse[1];
                dest_CompNfses[0] = new nfsetipos.tcCompNfse();

                nfse_governancabrasil2.ConsultarNfseFaixaRespostaListaNfse orig_CompNfses = (nfse_governancabrasil2.ConsultarNfseFaixaRespostaListaNfse)orig.Item;

                dest_CompNfses[0].Nfse = new nfsetipos.tcNfse();
                // The version is fixed rather than taken from the source.
                dest_CompNfses[0].Nfse.versao = "2.00";
                dest_CompNfses[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_governancabrasil2.tcInfNfse orig_InfNfse = orig_CompNfses.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse dest_InfNfse = dest_CompNfses[0].Nfse.InfNfse;

                ConverteNfse(orig_InfNfse, dest_InfNfse);
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = dest_CompNfses;
            }

            return dest;
        }

        /// <summary>
        /// Builds the cancellation request: Id, NFS-e identification and cancellation code.
        /// </summary>
        public nfse_governancabrasil2.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            nfse_governancabrasil2.CancelarNfseEnvio dest = new nfse_governancabrasil2.CancelarNfseEnvio();
            dest.Pedido = new nfse_governancabrasil2.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_governancabrasil2.tcInfPedidoCancelamento();
            // The Id is copied as it is; AssinadorXml later refers to InfPedidoCancelamento
            // through this Id attribute.
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_governancabrasil2.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_governancabrasil2.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_governancabrasil2.ItemChoiceType.Cnpj : nfse_governancabrasil2.ItemChoiceType.Cpf;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            // The cancellation code is always marked present, so it is serialized even when zero.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            return dest;
        }

        /// <summary>
        /// Converts a cancellation answer holding either messages or a tcRetCancelamento. The
        /// confirmation is rebuilt with version 2.00, and its CpfCnpj is always typed as Cnpj.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_governancabrasil2.CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();

            // A message list is converted; any other item type is checked below.
            if (orig.Item.GetType() == typeof(nfse_governancabrasil2.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_governancabrasil2.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            // A cancellation return is rebuilt field by field into the integrator's types.
            if (orig.Item.GetType() == typeof(nfse_governancabrasil2.tcRetCancelamento))
            {
                nfse_governancabrasil2.tcRetCancelamento orig_RetCancelamento = (nfse_governancabrasil2.tcRetCancelamento)orig.Item;

                // Without NfseCancelamento the result is returned with Item still null.
                if (orig_RetCancelamento.NfseCancelamento == null) return dest;

                nfsetipos.RetCancelamento RetCancelamento = new nfsetipos.RetCancelamento();
                RetCancelamento.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                RetCancelamento.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                // The destination always holds one cancellation entry, stamped with version 2.00.
                RetCancelamento.NfseCancelamento[0].versao = "2.00";
                nfsetipos.tcConfirmacaoCancelamento Confirmacao = new nfsetipos.tcConfirmacaoCancelamento();

                nfse_governancabrasil2.tcCancelamentoNfse orig_NfseCancelamento = orig_RetCancelamento.NfseCancelamento;
                nfse_governancabrasil2.tcConfirmacaoCancelamento orig_Confirmacao = orig_NfseCancelamento.Confirmacao;

                // The pedido is copied only when both it and its InfPedidoCancelamento exist;
                // otherwise only DataHora reaches the confirmation.
                if (orig_Confirmacao.Pedido != null && orig_Confirmacao.Pedido.InfPedidoCancelamento != null)
                {
                    Confirmacao.Pedido = new nfsetipos.tcPedidoCancelamento();
                    Confirmacao.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();

                    nfsetipos.tcInfPedidoCancelamento dest_InfPedidoCancelamento = Confirmacao.Pedido.InfPedidoCancelamento;
                    nfse_governancabrasil2.tcInfPedidoCancelamento orig_InfPedidoCancelamento = orig_Confirmacao.Pedido.InfPedidoCancelamento;

                    dest_InfPedidoCancelamento.Id = orig_InfPedidoCancelamento.Id;
                    dest_InfPedidoCancelamento.CodigoCancelamento = orig_InfPedidoCancelamento.CodigoCancelamento;
                    // The cancellation code is marked present regardless of the source flag.
                    dest_InfPedidoCancelamento.CodigoCancelamentoSpecified = true;

                    if (orig_InfPedidoCancelamento.IdentificacaoNfse != null)
                    {
                        dest_InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();

                        if (orig_InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj != null)
                        {
                            dest_InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                            // The choice is forced to Cnpj even when the source holds a Cpf.
                            dest_InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                            dest_InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig_InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                        }

                        dest_InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig_InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                        dest_InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig_InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                        dest_InfPedidoCancelamento.IdentificacaoNfse.Numero = orig_InfPedidoCancelamento.IdentificacaoNfse.Numero;
                    }

                    // Falta o campo signature
                }

                // DataHora is copied even when the pedido was absent.
                Confirmacao.DataHora = orig_Confirmacao.DataHora;
                RetCancelamento.NfseCancelamento[0].Confirmacao = Confirmacao;
                dest.Item = RetCancelamento;
            }
            return dest;
        }

        /// <summary>
        /// Copies each message's Codigo, Mensagem and Correcao into a new array of the same length.
        /// A null or empty source list leaves dest.MensagemRetorno untouched.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_governancabrasil2.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            // Length 0 is treated like null, so no empty array is created.
            if (orig.MensagemRetorno != null && orig.MensagemRetorno.Length > 0)
            {
                dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
                for (int i = 0; i < orig.MensagemRetorno.Length; i++)
                {
                    dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                    dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                    dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                    dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
                }
            }
        }

        /// <summary>
        /// Copies per-lot messages, including the RPS identification each one refers to; Correcao
        /// is not part of this type.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_governancabrasil2.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno != null && orig.MensagemRetorno.Length > 0)
            {
                // One destination entry per source entry, in the same order.
                dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
                for (int i = 0; i < orig.MensagemRetorno.Length; i++)
                {
                    dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                    dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                    // Each source message needs an IdentificacaoRps; a null one throws here.
                    dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                    dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                    dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                    dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                    dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                }
            }
        }

        /// <summary>
        /// Copies one invoice from the service types into the integrator's types, writing into the
        /// nfseDest object the caller already created. Optional blocks are copied only when
        /// present, some fields are fixed (RPS status 1, no substitute, no intermediary, no
        /// construction data), and numeric country codes are parsed from text.
        /// </summary>
        private void ConverteNfse(nfse_governancabrasil2.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {

            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;

            // The substituted invoice value is copied only when present, so the destination keeps
            // its default otherwise.
            if (nfseOrig.NfseSubstituida != null)
            {
                nfseDest.NfseSubstituida = nfseOrig.NfseSubstituida;
            }

            // Other information is always cleared, whatever the source holds.
            nfseDest.OutrasInformacoes = null;

            // Values are copied with their Specified flags, so the destination serializes the same
            // optional elements as the source had.
            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }

            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;

            // The prestador block of the source becomes only the prestador address in the
            // destination; PrestadorServico.Endereco must be present.
            if (nfseOrig.PrestadorServico != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                int codigoPais = 0;
                // TryParse leaves 0 when the text is null, empty or not a number. Example: "1058"
                // gives 1058, "" gives 0.
                int.TryParse(nfseOrig.PrestadorServico.Endereco.CodigoPais, out codigoPais);
                nfseDest.EnderecoPrestadorServico.CodigoPais = codigoPais;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }

            // Municipality and Uf of the issuing body are copied only when the source has it.
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            // The declaration is rebuilt only when present; its Rps and RPS identification must
            // then exist.
            if (nfseOrig.DeclaracaoPrestacaoServico != null)
            {
                nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
                nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();

                nfsetipos.tcInfDeclaracaoPrestacaoServico dest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
                nfse_governancabrasil2.tcInfDeclaracaoPrestacaoServico orig = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

                dest.Rps = new nfsetipos.tcInfRps();
                dest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.Rps.IdentificacaoRps.Numero = orig.Rps.IdentificacaoRps.Numero;
                dest.Rps.IdentificacaoRps.Serie = orig.Rps.IdentificacaoRps.Serie;
                dest.Rps.IdentificacaoRps.Tipo = orig.Rps.IdentificacaoRps.Tipo;
                dest.Rps.DataEmissao = orig.Rps.DataEmissao;
                // Status is always set to 1 and any substitute RPS is dropped, whatever the source
                // says.
                dest.Rps.Status = 1;
                // The competence date is copied directly after these fixed values.
                dest.Rps.RpsSubstituido = null;
                dest.Competencia = orig.Competencia;

                if (orig.Servico != null)
                {
                    dest.Servico = new nfsetipos.tcDadosServico();

                    nfse_governancabrasil2.tcDadosServico orig_Servico = orig.Servico;
                    nfsetipos.tcDadosServico dest_Servico = dest.Servico;

                    // Every value and its Specified flag are copied in pairs, so the optional
                    // elements match the source.
                    if (orig_Servico.Valores != null)
                    {
                        dest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();

                        nfse_governancabrasil2.tcValoresDeclaracaoServico orig_Valores = orig_Servico.Valores;
                        nfsetipos.tcValoresDeclaracaoServico dest_Valores = dest_Servico.Valores;

                        dest_Valores.ValorServicos = orig_Valores.ValorServicos;
                        dest_Valores.ValorDeducoesSpecified = orig_Valores.ValorDeducoesSpecified;
                        dest_Valores.ValorDeducoes = orig_Valores.ValorDeducoes;
                        dest_Valores.ValorPisSpecified = orig_Valores.ValorPisSpecified;
                        dest_Valores.ValorPis = orig_Valores.ValorPis;
                        dest_Valores.ValorCofinsSpecified = orig_Valores.ValorCofinsSpecified;
                        dest_Valores.ValorCofins = orig_Valores.ValorCofins;
                        dest_Valores.ValorInssSpecified = orig_Valores.ValorInssSpecified;
                        dest_Valores.ValorInss = orig_Valores.ValorInss;
                        dest_Valores.ValorIrSpecified = orig_Valores.ValorIrSpecified;
                        dest_Valores.ValorIr = orig_Valores.ValorIr;
                        dest_Valores.ValorCsllSpecified = orig_Valores.ValorCsllSpecified;
                        dest_Valores.ValorCsll = orig_Valores.ValorCsll;
                        dest_Valores.OutrasRetencoesSpecified = orig_Valores.OutrasRetencoesSpecified;
                        dest_Valores.OutrasRetencoes = orig_Valores.OutrasRetencoes;
                        dest_Valores.ValorIssSpecified = orig_Valores.ValorIssSpecified;
                        dest_Valores.ValorIss = orig_Valores.ValorIss;
                        dest_Valores.AliquotaSpecified = orig_Valores.AliquotaSpecified;
                        dest_Valores.Aliquota = orig_Valores.Aliquota;
                        dest_Valores.DescontoIncondicionadoSpecified = orig_Valores.DescontoIncondicionadoSpecified;
                        dest_Valores.DescontoIncondicionado = orig_Valores.DescontoIncondicionado;
                        dest_Valores.DescontoCondicionadoSpecified = orig_Valores.DescontoCondicionadoSpecified;
                        dest_Valores.DescontoCondicionado = orig_Valores.DescontoCondicionado;
                    }

                    // All service fields other than the values are copied one to one, including
                    // the incidence municipality flag.
                    dest_Servico.IssRetido = orig_Servico.IssRetido;
                    dest_Servico.ResponsavelRetencaoSpecified = orig_Servico.ResponsavelRetencaoSpecified;
                    dest_Servico.ResponsavelRetencao = orig_Servico.ResponsavelRetencao;
                    dest_Servico.ItemListaServico = orig_Servico.ItemListaServico;
                    dest_Servico.CodigoCnaeSpecified = orig_Servico.CodigoCnaeSpecified;
                    dest_Servico.CodigoCnae = orig_Servico.CodigoCnae;
                    dest_Servico.CodigoTributacaoMunicipio = orig_Servico.CodigoTributacaoMunicipio;
                    dest_Servico.Discriminacao = orig_Servico.Discriminacao;
                    dest_Servico.CodigoMunicipio = orig_Servico.CodigoMunicipio;
                    dest_Servico.CodigoPais = orig_Servico.CodigoPais;
                    dest_Servico.ExigibilidadeISS = orig_Servico.ExigibilidadeISS;
                    dest_Servico.MunicipioIncidenciaSpecified = orig_Servico.MunicipioIncidenciaSpecified;
                    dest_Servico.MunicipioIncidencia = orig_Servico.MunicipioIncidencia;
                    dest_Servico.NumeroProcesso = orig_Servico.NumeroProcesso;
                }

                // The prestador identification is rebuilt only when present in the source.
                if (orig.Prestador != null)
                {
                    dest.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                    dest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    // The choice is fixed to Cnpj, whatever the source holds.
                    dest.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                    dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
                    dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
                }
                // For a taker, IdentificacaoTomador and its CpfCnpj must exist in the source or
                // this block throws.
                if (orig.Tomador != null)
                {
                    dest.Tomador = new nfsetipos.tcDadosTomador();
                    dest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                    dest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    // Only an explicit Cpf stays Cpf; every other choice becomes Cnpj.
                    dest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = orig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_governancabrasil2.ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj;
                    dest.Tomador.IdentificacaoTomador.CpfCnpj.Item = orig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                    dest.Tomador.IdentificacaoTomador.InscricaoMunicipal = orig.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                    dest.Tomador.RazaoSocial = orig.Tomador.RazaoSocial;

                    if (orig.Tomador.Endereco != null)
                    {
                        dest.Tomador.Endereco = new nfsetipos.tcEndereco();
                        dest.Tomador.Endereco.Endereco = orig.Tomador.Endereco.Endereco;
                        dest.Tomador.Endereco.Numero = orig.Tomador.Endereco.Numero;
                        dest.Tomador.Endereco.Complemento = orig.Tomador.Endereco.Complemento;
                        dest.Tomador.Endereco.Bairro = orig.Tomador.Endereco.Bairro;
                        dest.Tomador.Endereco.CodigoMunicipioSpecified = orig.Tomador.Endereco.CodigoMunicipioSpecified;
                        dest.Tomador.Endereco.CodigoMunicipio = orig.Tomador.Endereco.CodigoMunicipio;
                        dest.Tomador.Endereco.Uf = orig.Tomador.Endereco.Uf;
                        int codigoPais = 0;
                        // The country code is parsed as for the prestador, with 0 when parsing
                        // fails.
                        int.TryParse(orig.Tomador.Endereco.CodigoPais, out codigoPais);
                        dest.Tomador.Endereco.CodigoPais = codigoPais;
                        // ToString keeps the Cep as text in the destination.
                        dest.Tomador.Endereco.Cep = orig.Tomador.Endereco.Cep.ToString();
                    }

                    if (orig.Tomador.Contato != null)
                    {
                        dest.Tomador.Contato = new nfsetipos.tcContato();
                        dest.Tomador.Contato.Email = orig.Tomador.Contato.Email;
                        dest.Tomador.Contato.Telefone = orig.Tomador.Contato.Telefone;
                    }
                }

                // Intermediary and construction data are always cleared in the destination.
                dest.Intermediario = null;
                dest.ConstrucaoCivil = null;
                // The special regime flag is copied together with its value.
                dest.RegimeEspecialTributacaoSpecified = orig.RegimeEspecialTributacaoSpecified;
                dest.RegimeEspecialTributacao = orig.RegimeEspecialTributacao;
                dest.OptanteSimplesNacional = orig.OptanteSimplesNacional;
                dest.IncentivoFiscal = orig.IncentivoFiscal;


            }

        }

        /// <summary>
        /// Posts a SOAP envelope to url and returns the whole response body as a string. A client
        /// certificate is attached when one is given. Exceptions from the connection, including
        /// HTTP error statuses, are not caught here and reach the calling operation.
        /// </summary>
        private string Transmite(string url, X509Certificate2 certificado, string operacao, string soap, string soapAction)
        {
            // WebRequest.Create picks the handler from the URL scheme; the cast assumes an http or
            // https address.
            HttpWebRequest conexao = (HttpWebRequest)WebRequest.Create(url);
            // Without a certificate the request is sent with no client certificate.
            if (certificado != null)
                conexao.ClientCertificates.Add(certificado);
            conexao.Method = "POST";
            // The content type matches the UTF-8 bytes written below.
            conexao.ContentType = "text/xml; charset=utf-8";
            // The SOAPAction header is the action string chosen by each calling operation.
            conexao.Headers.Add("SOAPAction", soapAction);
            UTF8Encoding encoding = new UTF8Encoding();
            // GetBytes writes no byte-order mark, so the body starts directly with the envelope.
            byte[] bytes = encoding.GetBytes(soap);
            // ContentLength counts bytes, not characters. Example: a body with one "ç" among 99
            // ASCII characters is 101 bytes long.
            conexao.ContentLength = bytes.Length;
            // The body is written completely and the stream is closed before the response is
            // requested.
            Stream stream = conexao.GetRequestStream();
            stream.Write(bytes, 0, bytes.Length);
            stream.Close();
            // GetResponse throws a WebException for HTTP error statuses, so a SOAP fault returned
            // with status 500 reaches the caller as an exception.
            WebResponse resposta = conexao.GetResponse();
            // StreamReader detects the encoding from a byte-order mark and uses UTF-8 otherwise.
            StreamReader reader = new StreamReader(resposta.GetResponseStream());
            string xmlRetorno = reader.ReadToEnd();
            reader.Close();
            return xmlRetorno;
        }

    }
}
