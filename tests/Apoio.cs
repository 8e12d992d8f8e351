using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.Serialization;
using servico_nfse;

namespace tests
{
    // What the tests share: the example's requests, the test certificate, and the web service's
    // replacement started on a free loopback port.
    public sealed class Servico : IDisposable
    {
        public const string PRESTADOR_A = "11222333000181";
        public const string PRESTADOR_B = "99888777000166";
        public readonly ServicoNfse Nfse = new ServicoNfse();
        public readonly string Url;

        public Servico()
        {
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/";
            livre.Stop();
            Nfse.Inicia(Url);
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
            return XDocument.Parse(XDocument.Parse(Nfse.Recebidos[n]).Descendants().First(e => e.Name.LocalName == "xmlEnvio").Value.Trim()).Root;
        }

        public XElement Cabecalho(int n)
        {
            return XDocument.Parse(Nfse.Recebidos[n]).Descendants().First(e => e.Name.LocalName == "cabecalho");
        }

        private static string Arquivo(string nome)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nome);
        }
    }
}
