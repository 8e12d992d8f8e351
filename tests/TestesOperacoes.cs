/*
 * Calls the plugin through `IPluginSolucao` the way the host does, with each test pointing it at
 * the `Url` of its own `Servico` inside a `using` block. `Servico` also records what it received
 * through `Payload`, `Cabecalho` and `Nfse.Recebidos`. The indices used across the tests follow
 * call order, so a test checks both the answer text and the request that was sent. Answers arrive
 * in a `ref` string and are parsed with `XElement`. Their names sit in the abrasf namespace, while
 * recorded payloads are queried with unqualified names. Expected lot, protocol and note numbers
 * count from the start of each `Servico` instance.
 */
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;
using nfsecomum;
using Xunit;

namespace tests
{
    // Jobs 1 to 7, called as the host calls the plug-in, against the web service's replacement.
    public class TestesOperacoes
    {
        /// <summary>
        /// Qualifies every element name read from the plugin's answers. Recorded payloads are read
        /// without it.
        /// </summary>
        private static readonly XNamespace abrasf = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Typed as the interface, so every call goes through the same members the host uses.
        /// </summary>
        private readonly IPluginSolucao plugin = new plugins.plugin_governancabrasil2();

        /// <summary>
        /// The text holds an escaped ampersand and a semicolon. The tests expect it back unescaped
        /// inside the plugin's answer.
        /// </summary>
        private const string MENSAGEM = "<MensagemRetorno><Codigo>E12</Codigo><Mensagem>Tomador Silva &amp; Filhos; CNPJ inválido</Mensagem><Correcao>Confira</Correcao></MensagemRetorno>";

        private string EnviaLote(Servico servico, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            return EnviaLote(servico.Url, envio);
        }

        /// <summary>
        /// `resposta` starts empty and is filled through `ref`. The raw XML text is returned so
        /// that callers can parse it or pass it on.
        /// </summary>
        private string EnviaLote(string url, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio, url, Servico.Certificado(), ref resposta);
            return resposta;
        }

        /// <summary>
        /// Starts from the template and replaces only the prestador and the protocol. That lets one
        /// test query lots of different prestadores or unknown protocols.
        /// </summary>
        private XElement ConsultaLote(Servico servico, string cpfCnpj, string protocolo)
        {
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio = Servico.Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
            envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = cpfCnpj;
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            string resposta = "";
            // Queries pass a null certificate, whereas sends and cancels pass
            // `Servico.Certificado()`.
            plugin.BeltaroConsultarLoteRps(envio, servico.Url, null, ref resposta);
            return XElement.Parse(resposta);
        }

        private XElement Cancela(string url, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            string resposta = "";
            plugin.BeltaroCancelarNfse(envio, url, Servico.Certificado(), ref resposta);
            return XElement.Parse(resposta);
        }

        private XElement Cancela(Servico servico)
        {
            // Cancels with the unchanged template request.
            return Cancela(servico.Url, Servico.Le<nfsetipos.BeltaroCancelarNfseEnvio>("CancelarNfse.xml"));
        }

        [Fact]
        public void VersaoERetornaURLs()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("10", versao);
            // Only the suffixes are checked. The production and test paths differ by the `.Teste`
            // segment.
            Assert.EndsWith("/NFSe.Portal.Integracao/Services.svc?wsdl", producao);
            Assert.EndsWith("/NFSe.Portal.Integracao.Teste/Services.svc?wsdl", homologacao);
        }

        [Fact]
        public void EnviarLoteRpsDevolveProtocolo()
        {
            using (Servico servico = new Servico())
            {
                // On a new instance the first lot gets lot number 1 and protocol 1.
                XElement resposta = XElement.Parse(EnviaLote(servico, Servico.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml")));
                Assert.Equal("1", (string)resposta.Element(abrasf + "NumeroLote"));
                Assert.Equal("1", (string)resposta.Element(abrasf + "Protocolo"));
                Assert.NotNull(resposta.Element(abrasf + "DataRecebimento"));
                // `Payload(0)` is the first request received. Exactly one `Signature` must appear
                // among its direct children.
                Assert.Single(servico.Payload(0).Elements(), e => e.Name.LocalName == "Signature");
            }
        }

        [Fact]
        public void EnviarLoteRpsSincronoDevolveNfse()
        {
            using (Servico servico = new Servico())
            {
                string resposta = "";
                plugin.BeltaroEnviarLoteRpsSincrono(Servico.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRpsSincrono.xml"), servico.Url, Servico.Certificado(), 1, 0, ref resposta);
                // The synchronous answer is read in the lot-query shape, with a `Situacao` and a
                // note list in `Item`.
                nfsetipos.ConsultarLoteRpsResposta r = Servico.DeTexto<nfsetipos.ConsultarLoteRpsResposta>(resposta);
                Assert.Equal(4, r.Situacao);
                nfsetipos.tcInfNfse nfse = ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)r.Item).CompNfse[0].Nfse.InfNfse;
                Assert.Equal("1", nfse.Numero);
                Assert.Equal("3", nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
                Assert.Equal(785m, nfse.ValoresNfse.ValorLiquidoNfse);
            }
        }

        [Fact]
        public void ConsultarLoteRpsDevolveAsNfseDoLote()
        {
            using (Servico servico = new Servico())
            {
                // The lot is sent first so that protocol 1 exists when it is queried.
                EnviaLote(servico, Servico.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"));
                XElement resposta = ConsultaLote(servico, Servico.PRESTADOR_A, "1");
                Assert.Equal("4", (string)resposta.Element(abrasf + "Situacao"));
                // The lot yields two notes, numbered 1 and 2 in that order.
                Assert.Equal(new[] { "1", "2" }, resposta.Descendants(abrasf + "InfNfse").Select(n => (string)n.Element(abrasf + "Numero")));
            }
        }

        [Fact]
        public void ConsultarNfseRpsDevolveANfseDoRps()
        {
            using (Servico servico = new Servico())
            {
                EnviaLote(servico, Servico.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"));
                string resposta = "";
                plugin.BeltaroConsultarNfseRps(Servico.Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml"), servico.Url, null, ref resposta);
                XElement comp = XElement.Parse(resposta).Element(abrasf + "CompNfse");
                Assert.Equal("2", (string)comp.Descendants(abrasf + "InfNfse").Single().Element(abrasf + "Numero"));
                // The cover must hold exactly one `RazaoSocial`, the tomador's, and its text must
                // match.
                Assert.Equal("Maria da Silva", (string)comp.Descendants(abrasf + "RazaoSocial").Single());
            }
        }

        [Fact]
        public void ConsultarNfseDevolveAFaixa()
        {
            using (Servico servico = new Servico())
            {
                EnviaLote(servico, Servico.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"));
                string resposta = "";
                plugin.BeltaroConsultarNfse(Servico.Le<nfsetipos.BeltaroConsultarNfseEnvio>("ConsultarNfse.xml"), servico.Url, null, ref resposta);
                XElement lista = XElement.Parse(resposta).Element(abrasf + "ListaNfse");
                // The range query returns both notes from the lot sent above.
                Assert.Equal(2, lista.Elements(abrasf + "CompNfse").Count());
            }
        }

        [Fact]
        public void CancelarNfseConfirmaOCancelamento()
        {
            using (Servico servico = new Servico())
            {
                EnviaLote(servico, Servico.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"));
                // Cancels note 1 from the template. It must exist because the lot was sent just
                // before.
                XElement confirmacao = Cancela(servico).Descendants(abrasf + "Confirmacao").Single();
                Assert.Equal("1", (string)confirmacao.Descendants(abrasf + "Numero").Single());
                Assert.Equal("1", (string)confirmacao.Descendants(abrasf + "CodigoCancelamento").Single());
                Assert.NotNull(confirmacao.Element(abrasf + "DataHora"));
                // `Payload(1)` is the cancel, since the send was the first call. `Descendants` is
                // used because the signature may be nested.
                Assert.Single(servico.Payload(1).Descendants(), e => e.Name.LocalName == "Signature");

                // A second lot, for a prestador identified by CPF, takes note number 3 after the
                // two notes already issued.
                EnviaLote(servico, Servico.Lote("12345678909"));
                nfsetipos.BeltaroCancelarNfseEnvio cpf = Servico.Le<nfsetipos.BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
                cpf.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "3";
                cpf.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = "12345678909";
                // `ItemElementName` must be changed along with `Item`, otherwise the request keeps
                // the choice branch set in the template.
                cpf.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cpf;
                Assert.Equal("12345678909", (string)Cancela(servico.Url, cpf).Descendants(abrasf + "Confirmacao").Single().Descendants(abrasf + "Cpf").Single());
            }
        }

        [Fact]
        public void VersaoAbrasfDefineIdVersaoECabecalho()
        {
            using (Servico servico = new Servico())
            {
                // These calls are recorded as 0 (lot for A), 1 (lot for B) and 2 (query for B,
                // protocol 2). The indices below depend on that order.
                EnviaLote(servico, Servico.Lote(Servico.PRESTADOR_A));
                EnviaLote(servico, Servico.Lote(Servico.PRESTADOR_B));
                ConsultaLote(servico, Servico.PRESTADOR_B, "2");

                // Only the prestador changes between the two lots. A's lot gets a plain `Id` and
                // version 2.02, with the header matching.
                XElement semVersao = servico.Payload(0).Element("LoteRps");
                Assert.Equal("1", (string)semVersao.Attribute("Id"));
                Assert.Equal("2.02", (string)semVersao.Attribute("versao"));
                Assert.Equal("2.02", (string)servico.Cabecalho(0).Attribute("versao"));
                // The `Id` goes on each `InfDeclaracaoPrestacaoServico`, never on `Rps`.
                Assert.Equal(new[] { "rps1", "rps2" }, semVersao.Descendants("InfDeclaracaoPrestacaoServico").Select(d => (string)d.Attribute("Id")));
                Assert.All(semVersao.Descendants("Rps"), r => Assert.Null(r.Attribute("Id")));

                // B's lot gets a prefixed `Id` and version 2.03.
                XElement comVersao = servico.Payload(1).Element("LoteRps");
                Assert.Equal("lote:1", (string)comVersao.Attribute("Id"));
                Assert.Equal("2.03", (string)comVersao.Attribute("versao"));
                Assert.Equal("2.03", (string)servico.Cabecalho(1).Attribute("versao"));
                // The query for B also carries 2.03, and its header adds a `versaoDados` element
                // with the same value.
                Assert.Equal("2.03", (string)servico.Cabecalho(2).Attribute("versao"));
                Assert.Equal("2.03", (string)servico.Cabecalho(2).Elements().Single(e => e.Name.LocalName == "versaoDados"));
            }
        }

        [Fact]
        public void TomadorEstrangeiroPerdeCepUfEIdentificacao()
        {
            using (Servico servico = new Servico())
            {
                EnviaLote(servico, Servico.Lote(Servico.PRESTADOR_A));
                // In this lot the first tomador is foreign and the second is not. The foreign one
                // loses its identification, `Cep` and `Uf` but keeps `CodigoPais`.
                XElement[] tomadores = servico.Payload(0).Descendants("Tomador").ToArray();
                Assert.Null(tomadores[0].Element("IdentificacaoTomador"));
                Assert.Null(tomadores[0].Element("Endereco").Element("Cep"));
                Assert.Null(tomadores[0].Element("Endereco").Element("Uf"));
                Assert.Equal("0639", (string)tomadores[0].Element("Endereco").Element("CodigoPais"));
                Assert.Equal("01305000", (string)tomadores[1].Element("Endereco").Element("Cep"));
            }
        }

        [Fact]
        public void MensagensDoServicoVoltamNaRespostaDoIntegrador()
        {
            using (Servico servico = new Servico())
            {
                EnviaLote(servico, Servico.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"));
                // Sending the same lot again yields no protocol, only two E10 codes, one more than
                // once. The lot holds two RPS, as the query test shows.
                XElement repetido = XElement.Parse(EnviaLote(servico, Servico.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml")));
                Assert.Null(repetido.Element(abrasf + "Protocolo"));
                Assert.Equal(new[] { "E10", "E10" }, repetido.Descendants(abrasf + "Codigo").Select(c => (string)c));

                string sincrono = "";
                // The synchronous send of a repeated lot reports `Situacao` 3 and puts the
                // messages in `Item` in place of notes.
                plugin.BeltaroEnviarLoteRpsSincrono(Servico.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), servico.Url, Servico.Certificado(), 1, 0, ref sincrono);
                nfsetipos.ConsultarLoteRpsResposta r = Servico.DeTexto<nfsetipos.ConsultarLoteRpsResposta>(sincrono);
                Assert.Equal(3, r.Situacao);
                Assert.Equal("E10", ((nfsetipos.ListaMensagemRetorno)r.Item).MensagemRetorno[1].Codigo);

                // `RespondeUmaVez` returns a URL that answers one call with the given text. It is
                // used to inject a message containing escaped characters.
                string url = Servico.RespondeUmaVez("<EnviarLoteRpsResposta" + Servico.NS + "><ListaMensagemRetorno>" + MENSAGEM + "</ListaMensagemRetorno></EnviarLoteRpsResposta>");
                Assert.Equal("Tomador Silva & Filhos; CNPJ inválido", (string)XElement.Parse(EnviaLote(url, Servico.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"))).Descendants(abrasf + "Mensagem").Single());

                // An unknown protocol yields `Situacao` 3 and a single E86 message.
                XElement desconhecido = ConsultaLote(servico, Servico.PRESTADOR_A, "99");
                Assert.Equal("3", (string)desconhecido.Element(abrasf + "Situacao"));
                Assert.Equal("E86", (string)desconhecido.Descendants(abrasf + "Codigo").Single());
            }
        }

        [Fact]
        public void LoteForaDoSchemaNaoEEnviado()
        {
            using (Servico servico = new Servico())
            {
                nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Servico.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRpsSincrono.xml");
                // Clearing `Discriminacao` makes the lot invalid. The plugin must throw a schema
                // validation error before sending, so the service records nothing.
                envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = null;
                string resposta = "";
                Assert.Throws<XmlSchemaValidationException>(() => plugin.BeltaroEnviarLoteRpsSincrono(envio, servico.Url, Servico.Certificado(), 1, 0, ref resposta));
                Assert.Empty(servico.Nfse.Recebidos);
            }
        }

        [Fact]
        public void CancelarNfseInexistenteDevolveMensagem()
        {
            using (Servico servico = new Servico())
            {
                // On a new instance no note exists, so the cancel returns no `RetCancelamento` and
                // only E78.
                XElement resposta = Cancela(servico);
                Assert.Null(resposta.Element(abrasf + "RetCancelamento"));
                Assert.Equal("E78", (string)resposta.Descendants(abrasf + "Codigo").Single());

                // The injected message must come back unescaped through the cancel path as well.
                string url = Servico.RespondeUmaVez("<CancelarNfseResposta" + Servico.NS + "><ListaMensagemRetorno>" + MENSAGEM + "</ListaMensagemRetorno></CancelarNfseResposta>");
                Assert.Equal("Tomador Silva & Filhos; CNPJ inválido", (string)Cancela(url, Servico.Le<nfsetipos.BeltaroCancelarNfseEnvio>("CancelarNfse.xml")).Descendants(abrasf + "Mensagem").Single());
            }
        }
    }
}
