// The host's part, and no more: creates the plug-in as the integrator does, reads the request of
// the named operation from an XML file in the host's format, loads the certificate when one is
// given, calls the operation with the service URL and prints the answer.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;

namespace exemplo
{
    /// <summary>
    /// Wires the host side to one plug-in instance and one operation per run; the operation name in
    /// args[0] picks the request type that Le reads.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns 2 for a wrong argument count or an unknown operation and 0 after printing the
        /// answer. Exceptions from reading the request, loading the certificate or the plug-in call
        /// are not caught, so they end the process.
        /// </summary>
        public static int Main(string[] args)
        {
            // One argument fits Versao and RetornaURLs. Three add the request file and the service
            // URL, and five add a PFX file and its password.
            if (args.Length != 1 && args.Length != 3 && args.Length != 5)
            {
                Console.Error.WriteLine("uso: example.exe Versao | RetornaURLs | Operacao requisicao.xml url [certificado.pfx senha]");
                return 2;
            }
            IPluginSolucao plugin = new plugins.plugin_governancabrasil2();
            string resposta = "";
            string homologacao = "";
            // With fewer than five arguments the operation receives a null certificate.
            X509Certificate2 certificado = args.Length == 5 ? new X509Certificate2(args[3], args[4]) : null;
            switch (args[0])
            {
                case "Versao": plugin.Versao(ref resposta); break;
                // Both URLs come back through ref parameters and are joined into two labelled
                // lines, so the single WriteLine below prints them.
                case "RetornaURLs": plugin.RetornaURLs(ref resposta, ref homologacao); resposta = "producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao; break;
                case "EnviarLoteRps": plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], certificado, ref resposta); break;
                // The interface's tentativas and intervalo parameters get 1 and 0 here.
                case "EnviarLoteRpsSincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], certificado, 1, 0, ref resposta); break;
                case "ConsultarLoteRps": plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[1]), args[2], certificado, ref resposta); break;
                case "ConsultarNfseRps": plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[1]), args[2], certificado, ref resposta); break;
                case "ConsultarNfse": plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[1]), args[2], certificado, ref resposta); break;
                case "CancelarNfse": plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(args[1]), args[2], certificado, ref resposta); break;
                default: Console.Error.WriteLine("operação desconhecida: " + args[0]); return 2;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// The file's root element has to match T's XmlRoot name and namespace, or Deserialize
        /// throws InvalidOperationException. The using block closes the reader even then.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}
