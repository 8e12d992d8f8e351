// Stand-in: the municipal NFS-e web service (ABRASF 2.02 over SOAP 1.1), a small working
// replacement. It listens on the http:// prefix given as its argument, takes the payload of
// xmlEnvio (CDATA or escaped), issues, finds and cancels NFS-e, keeping everything in memory
// while it runs, and answers with the ABRASF document escaped inside <OperacaoResult>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace servico_nfse
{
    public class ServicoNfse
    {
        private const int TAMANHOPAGINA = 50;
        private static readonly XNamespace abrasf = "http://www.abrasf.org.br/nfse.xsd";
        private static readonly XNamespace tempuri = "http://tempuri.org/";
        private static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";

        private class Nota
        {
            public XElement CompNfse;
            public string CpfCnpj;
            public string ChaveRps;
            public long Numero;
        }

        private class Lote
        {
            public string CpfCnpj;
            public List<Nota> Notas;
        }

        private readonly HttpListener ouvinte = new HttpListener();
        private readonly List<Nota> notas = new List<Nota>();
        private readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
        /// <summary>The SOAP envelopes received, in order.</summary>
        public readonly List<string> Recebidos = new List<string>();

        public static void Main(string[] args)
        {
            new ServicoNfse().Inicia(args[0]);
            Console.WriteLine("Serviço de NFS-e em " + args[0] + " (Ctrl+C encerra)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia(string prefixo)
        {
            ouvinte.Prefixes.Add(prefixo);
            ouvinte.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string envelope = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string acao = (contexto.Request.Headers["SOAPAction"] ?? "").Trim('"');
                string operacao = acao.Substring(acao.LastIndexOf('/') + 1);
                XElement corpo;
                try
                {
                    lock (notas)
                    {
                        Recebidos.Add(envelope);
                        string resposta = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Processa(operacao, envelope).ToString(SaveOptions.DisableFormatting);
                        corpo = new XElement(tempuri + (operacao + "Response"), new XElement(tempuri + (operacao + "Result"), resposta));
                    }
                }
                catch (Exception ex)
                {
                    contexto.Response.StatusCode = 500;
                    corpo = new XElement(soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", ex.Message));
                }
                XElement soapResposta = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap.NamespaceName), new XElement(soap + "Body", corpo));
                byte[] bytes = Encoding.UTF8.GetBytes(soapResposta.ToString(SaveOptions.DisableFormatting));
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        private XElement Processa(string operacao, string envelope)
        {
            string xmlEnvio = XDocument.Parse(envelope).Descendants().First(e => e.Name.LocalName == "xmlEnvio").Value;
            XElement envio = Abrasf(XDocument.Parse(xmlEnvio.Trim()).Root);
            switch (operacao)
            {
                case "RecepcionarLoteRps": return RecepcionaLote(envio);
                case "ConsultarLoteRps": return ConsultaLote(envio);
                case "ConsultarNfsePorRps": return ConsultaNfseRps(envio);
                case "ConsultarNfsePorFaixa": return ConsultaNfseFaixa(envio);
                case "CancelarNfse": return CancelaNfse(envio);
            }
            throw new InvalidOperationException("Operação desconhecida: " + operacao);
        }

        private XElement RecepcionaLote(XElement envio)
        {
            bool sincrono = envio.Name.LocalName == "EnviarLoteRpsSincronoEnvio";
            XElement lote = envio.Element(abrasf + "LoteRps");
            List<XElement> declaracoes = lote.Descendants(abrasf + "InfDeclaracaoPrestacaoServico").ToList();
            List<XElement> mensagens = new List<XElement>();
            List<string> chaves = new List<string>();
            foreach (XElement declaracao in declaracoes)
            {
                string chave = ChaveRps(declaracao.Element(abrasf + "Prestador"), declaracao.Element(abrasf + "Rps").Element(abrasf + "IdentificacaoRps"));
                if (notas.Any(n => n.ChaveRps == chave) || chaves.Contains(chave))
                    mensagens.Add(Mensagem("E10", "RPS já informado: " + chave, "Envie o RPS com outro número"));
                chaves.Add(chave);
            }
            if (mensagens.Count > 0)
            {
                return sincrono
                    ? new XElement(abrasf + "ConsultarLoteRpsResposta", new XElement(abrasf + "Situacao", 3), new XElement(abrasf + "ListaMensagemRetorno", mensagens))
                    : new XElement(abrasf + "EnviarLoteRpsResposta", new XElement(abrasf + "ListaMensagemRetorno", mensagens));
            }

            List<Nota> emitidas = declaracoes.Select((d, i) => Emite(d, chaves[i])).ToList();
            if (sincrono)
                return new XElement(abrasf + "ConsultarLoteRpsResposta", new XElement(abrasf + "Situacao", 4), new XElement(abrasf + "ListaNfse", emitidas.Select(n => n.CompNfse)));

            string protocolo = (lotes.Count + 1).ToString();
            lotes[protocolo] = new Lote { CpfCnpj = CpfCnpj(lote), Notas = emitidas };
            return new XElement(abrasf + "EnviarLoteRpsResposta",
                new XElement(abrasf + "NumeroLote", (string)lote.Element(abrasf + "NumeroLote")),
                new XElement(abrasf + "DataRecebimento", DateTime.Now),
                new XElement(abrasf + "Protocolo", protocolo));
        }

        private Nota Emite(XElement declaracao, string chaveRps)
        {
            XElement servico = declaracao.Element(abrasf + "Servico");
            XElement valores = servico.Element(abrasf + "Valores");
            Func<string, decimal> valor = nome => decimal.Parse((string)valores.Element(abrasf + nome) ?? "0", CultureInfo.InvariantCulture);
            decimal baseCalculo = valor("ValorServicos") - valor("ValorDeducoes") - valor("DescontoIncondicionado");
            decimal valorIss = valores.Element(abrasf + "ValorIss") != null ? valor("ValorIss") : Math.Round(baseCalculo * valor("Aliquota") / 100, 2);
            decimal issRetido = (string)servico.Element(abrasf + "IssRetido") == "1" ? valorIss : 0;
            decimal liquido = valor("ValorServicos") - valor("ValorPis") - valor("ValorCofins") - valor("ValorInss") - valor("ValorIr") - valor("ValorCsll")
                - valor("OutrasRetencoes") - issRetido - valor("DescontoIncondicionado") - valor("DescontoCondicionado");

            Nota nota = new Nota { Numero = notas.Count + 1, ChaveRps = chaveRps, CpfCnpj = CpfCnpj(declaracao.Element(abrasf + "Prestador")) };
            nota.CompNfse = new XElement(abrasf + "CompNfse",
                new XElement(abrasf + "Nfse", new XAttribute("versao", "2.02"),
                    new XElement(abrasf + "InfNfse", new XAttribute("Id", "nfse" + nota.Numero),
                        new XElement(abrasf + "Numero", nota.Numero),
                        new XElement(abrasf + "CodigoVerificacao", Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant()),
                        new XElement(abrasf + "DataEmissao", DateTime.Now),
                        new XElement(abrasf + "ValoresNfse",
                            new XElement(abrasf + "BaseCalculo", baseCalculo),
                            new XElement(abrasf + "Aliquota", valor("Aliquota")),
                            new XElement(abrasf + "ValorIss", valorIss),
                            new XElement(abrasf + "ValorLiquidoNfse", liquido)),
                        new XElement(abrasf + "DeclaracaoPrestacaoServico", new XElement(declaracao)))));
            notas.Add(nota);
            return nota;
        }

        private XElement ConsultaLote(XElement envio)
        {
            Lote lote;
            if (lotes.TryGetValue((string)envio.Element(abrasf + "Protocolo"), out lote) && lote.CpfCnpj == CpfCnpj(envio.Element(abrasf + "Prestador")))
                return new XElement(abrasf + "ConsultarLoteRpsResposta", new XElement(abrasf + "Situacao", 4), new XElement(abrasf + "ListaNfse", lote.Notas.Select(n => n.CompNfse)));
            return new XElement(abrasf + "ConsultarLoteRpsResposta", new XElement(abrasf + "Situacao", 1),
                new XElement(abrasf + "ListaMensagemRetorno", Mensagem("E86", "Protocolo inexistente para o prestador", "Informe o protocolo recebido no envio do lote")));
        }

        private XElement ConsultaNfseRps(XElement envio)
        {
            string chave = ChaveRps(envio.Element(abrasf + "Prestador"), envio.Element(abrasf + "IdentificacaoRps"));
            Nota nota = notas.FirstOrDefault(n => n.ChaveRps == chave);
            return new XElement(abrasf + "ConsultarNfseRpsResposta", nota != null ? nota.CompNfse
                : new XElement(abrasf + "ListaMensagemRetorno", Mensagem("E92", "RPS não encontrado: " + chave, "Confira o número, a série e o tipo do RPS")));
        }

        private XElement ConsultaNfseFaixa(XElement envio)
        {
            string cpfCnpj = CpfCnpj(envio.Element(abrasf + "Prestador"));
            XElement faixa = envio.Element(abrasf + "Faixa");
            long inicial = (long)faixa.Element(abrasf + "NumeroNfseInicial");
            long final = (long?)faixa.Element(abrasf + "NumeroNfseFinal") ?? inicial;
            int pagina = Math.Max(1, (int?)envio.Element(abrasf + "Pagina") ?? 1);
            List<Nota> achadas = notas.Where(n => n.CpfCnpj == cpfCnpj && n.Numero >= inicial && n.Numero <= final).Skip((pagina - 1) * TAMANHOPAGINA).Take(TAMANHOPAGINA).ToList();
            return new XElement(abrasf + "ConsultarNfseFaixaResposta", achadas.Count > 0
                ? new XElement(abrasf + "ListaNfse", achadas.Select(n => n.CompNfse))
                : new XElement(abrasf + "ListaMensagemRetorno", Mensagem("E93", "Nenhuma NFS-e na faixa " + inicial + " a " + final + ", página " + pagina, "Confira a faixa e a página")));
        }

        private XElement CancelaNfse(XElement envio)
        {
            XElement pedido = envio.Descendants(abrasf + "InfPedidoCancelamento").First();
            XElement identificacao = pedido.Element(abrasf + "IdentificacaoNfse");
            string cpfCnpj = CpfCnpj(identificacao);
            long numero = (long)identificacao.Element(abrasf + "Numero");
            Nota nota = notas.FirstOrDefault(n => n.CpfCnpj == cpfCnpj && n.Numero == numero);
            string erro = nota == null ? "NFS-e " + numero + " não encontrada" : nota.CompNfse.Element(abrasf + "NfseCancelamento") != null ? "NFS-e " + numero + " já cancelada" : null;
            if (erro != null)
                return new XElement(abrasf + "CancelarNfseResposta", new XElement(abrasf + "ListaMensagemRetorno", Mensagem(nota == null ? "E78" : "E79", erro, "Confira o número da NFS-e")));

            XElement cancelamento = new XElement(abrasf + "NfseCancelamento", new XAttribute("versao", "2.02"),
                new XElement(abrasf + "Confirmacao", new XElement(abrasf + "Pedido", new XElement(pedido)), new XElement(abrasf + "DataHora", DateTime.Now)));
            nota.CompNfse.Add(cancelamento);
            return new XElement(abrasf + "CancelarNfseResposta", new XElement(abrasf + "RetCancelamento", cancelamento));
        }

        // The plug-in's hand-built envelopes send the payload without its namespace.
        private static XElement Abrasf(XElement raiz)
        {
            foreach (XElement e in raiz.DescendantsAndSelf().Where(e => e.Name.Namespace == XNamespace.None))
                e.Name = abrasf + e.Name.LocalName;
            return raiz;
        }

        private static string CpfCnpj(XElement pai)
        {
            return (string)pai.Element(abrasf + "CpfCnpj").Elements().First();
        }

        private static string ChaveRps(XElement prestador, XElement identificacaoRps)
        {
            return CpfCnpj(prestador) + "/" + (string)identificacaoRps.Element(abrasf + "Numero") + "/" + (string)identificacaoRps.Element(abrasf + "Serie") + "/" + (string)identificacaoRps.Element(abrasf + "Tipo");
        }

        private static XElement Mensagem(string codigo, string mensagem, string correcao)
        {
            return new XElement(abrasf + "MensagemRetorno", new XElement(abrasf + "Codigo", codigo), new XElement(abrasf + "Mensagem", mensagem), new XElement(abrasf + "Correcao", correcao));
        }
    }
}
