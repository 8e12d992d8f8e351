/*
 * Sets up what the tests share: an in-memory ABRASF service bound to a loopback port, plus helpers
 * that load the example files, tailor a lote to a prestador and read back what the service
 * received. The helpers Payload and Cabecalho index Nfse.Recebidos, so they only work after the
 * call under test has reached the service. Dispose stops the listener.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using servico_nfse;

namespace tests
{
    // What the tests share: the example's requests, the test certificate, and the web service's
    // replacement started on a free loopback port.
    public sealed class Servico : IDisposable
    {
        /// <summary>
        /// Two distinct prestadores let a test check that the service's lookups, which filter by
        /// CpfCnpj, keep one prestador's lotes and notas apart from the other's.
        /// </summary>
        public const string PRESTADOR_A = "11222333000181";
        public const string PRESTADOR_B = "99888777000166";
        /// <summary>
        /// The text begins with a space so it can be spliced straight into a start tag, for example
        /// "&lt;Tag" + NS + "&gt;".
        /// </summary>
        public const string NS = " xmlns=\"http://www.abrasf.org.br/nfse.xsd\"";
        public readonly ServicoNfse Nfse = new ServicoNfse();
        public readonly string Url;

        public Servico()
        {
            Url = UrlLivre();
            Nfse.Inicia(Url);
        }

        private static string UrlLivre()
        {
            // Port 0 makes the operating system pick a free port; the listener is stopped right
            // away so that HttpListener can bind the same port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/";
            livre.Stop();
            return url;
        }

        // A web service that answers one call with the given ABRASF document, escaped inside the
        // SOAP body as the service sends it. Returns its URL.
        public static string RespondeUmaVez(string documento)
        {
            string url = UrlLivre();
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(url);
            ouvinte.Start();
            // This thread serves exactly one request and then closes the listener, so a second
            // call to the returned URL gets no answer.
            new Thread(() =>
            {
                HttpListenerContext contexto = ouvinte.GetContext();
                XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
                // Giving a string as XElement content escapes the document inside Result, matching
                // how the service escapes its reply.
                byte[] bytes = Encoding.UTF8.GetBytes(new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(XName.Get("Result", "http://tempuri.org/"), documento))).ToString());
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.ContentLength64 = bytes.Length;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
                ouvinte.Close();
            }) { IsBackground = true }.Start();
            return url;
        }

        public void Dispose()
        {
            Nfse.Para();
        }

        public static X509Certificate2 Certificado()
        {
            return new X509Certificate2(Arquivo("teste.pfx"), "teste");
        }

        public static T Le<T>(string nome)
        {
            using (StreamReader leitor = new StreamReader(Arquivo(nome)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        public static T DeTexto<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        // The lote as another prestador sends it: the lote, its RPS and the host's complement.
        public static nfsetipos.BeltaroEnviarLoteRpsEnvio Lote(string cpfCnpj)
        {
            // The same CpfCnpj is written into the lote header, the host's complement and each
            // RPS's Prestador, because the service builds its keys from each of these.
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
            envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = cpfCnpj;
            envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item = cpfCnpj;
            foreach (nfsetipos.tcDeclaracaoPrestacaoServico rps in envio.EnviarLoteRpsEnvio.LoteRps.ListaRps)
                rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = cpfCnpj;
            return envio;
        }

        // The payload of xmlEnvio in the n-th envelope the service received.
        public XElement Payload(int n)
        {
            // The envelope is parsed first, then the text of xmlEnvio. Value unescapes it whether
            // it came as CDATA or as escaped text. Trim is needed because any text before an XML
            // declaration makes the parse fail.
            return XDocument.Parse(XDocument.Parse(Nfse.Recebidos[n]).Descendants().First(e => e.Name.LocalName == "xmlEnvio").Value.Trim()).Root;
        }

        public XElement Cabecalho(int n)
        {
            // This picks the first element named cabecalho in any namespace; First throws if the
            // envelope has none.
            return XDocument.Parse(Nfse.Recebidos[n]).Descendants().First(e => e.Name.LocalName == "cabecalho");
        }

        private static string Arquivo(string nome)
        {
            // The example files and the certificate are read from the folder the test assembly
            // runs from.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nome);
        }
    }
}
