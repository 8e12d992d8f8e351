/*
 * Tests the plugin's converters from the service's answer types to the host's types. Each test
 * turns an XML string into a `nfse_governancabrasil2` object with `Servico.DeTexto`, passes it to
 * a `Converte…` method and checks the returned `nfsetipos` object. The three string constants are
 * shared inputs that several tests splice into different answer roots. xUnit builds a new class
 * instance, and so a new plugin, for every test.
 */
using Xunit;

namespace tests
{
    // Job 8: the public converters of the service's answers to the host's types.
    public class TestesConversores
    {
        /// <summary>
        /// A complete note whose `Servico/Valores` block fills every value the first test reads
        /// back. The tomador is identified by `Cpf`, and the prestador address carries a `Cep`, so
        /// a choice mapping and an address mapping are both covered.
        /// </summary>
        private const string COMPNFSE = "<CompNfse><Nfse versao=\"2.02\"><InfNfse Id=\"nfse7\"><Numero>7</Numero><CodigoVerificacao>AB12</CodigoVerificacao>"
            + "<DataEmissao>2026-12-14T10:00:00</DataEmissao><ValoresNfse><BaseCalculo>900</BaseCalculo><Aliquota>2</Aliquota><ValorIss>18</ValorIss><ValorLiquidoNfse>850</ValorLiquidoNfse></ValoresNfse>"
            + "<PrestadorServico><Endereco><Endereco>Rua A</Endereco><CodigoMunicipio>3550308</CodigoMunicipio><Uf>SP</Uf><Cep>01000000</Cep></Endereco></PrestadorServico>"
            + "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>5</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>2026-12-14T09:00:00</DataEmissao><Status>1</Status></Rps>"
            + "<Competencia>2026-12-01T00:00:00</Competencia><Servico><Valores><ValorServicos>1000</ValorServicos><ValorDeducoes>50</ValorDeducoes><ValorPis>6.5</ValorPis><ValorCofins>30</ValorCofins>"
            + "<ValorInss>11</ValorInss><ValorIr>15</ValorIr><ValorCsll>10</ValorCsll><OutrasRetencoes>1</OutrasRetencoes><ValorIss>18</ValorIss><Aliquota>2</Aliquota>"
            + "<DescontoIncondicionado>50</DescontoIncondicionado><DescontoCondicionado>5</DescontoCondicionado></Valores><IssRetido>1</IssRetido><ResponsavelRetencao>2</ResponsavelRetencao>"
            + "<ItemListaServico>01.07</ItemListaServico><Discriminacao>Suporte</Discriminacao><CodigoMunicipio>3550308</CodigoMunicipio><ExigibilidadeISS>1</ExigibilidadeISS></Servico>"
            + "<Prestador><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj></Prestador><Tomador><IdentificacaoTomador><CpfCnpj><Cpf>12345678909</Cpf></CpfCnpj></IdentificacaoTomador>"
            + "<RazaoSocial>Maria</RazaoSocial><Endereco><Uf>SP</Uf><Cep>01305000</Cep></Endereco></Tomador><OptanteSimplesNacional>2</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal>"
            + "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
        /// <summary>
        /// A one-message list. It is used as the body of both a query answer and a cancel answer,
        /// and its `Mensagem` holds a non-ASCII character.
        /// </summary>
        private const string MENSAGENS = "<ListaMensagemRetorno><MensagemRetorno><Codigo>E92</Codigo><Mensagem>RPS não encontrado</Mensagem><Correcao>Confira</Correcao></MensagemRetorno></ListaMensagemRetorno>";
        /// <summary>
        /// The cancellation request that the confirmation echoes back. The cancel test reads
        /// `Numero` 7 and `CodigoCancelamento` 2 from it after conversion.
        /// </summary>
        private const string PEDIDO = "<Pedido><InfPedidoCancelamento Id=\"c1\"><IdentificacaoNfse><Numero>7</Numero><CpfCnpj><Cpf>12345678909</Cpf></CpfCnpj><CodigoMunicipio>3550308</CodigoMunicipio></IdentificacaoNfse>"
            + "<CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido>";

        private readonly plugins.plugin_governancabrasil2 plugin = new plugins.plugin_governancabrasil2();

        [Fact]
        public void ConsultarLoteRpsRespostaLevaTodosOsValores()
        {
            // `Servico.NS` is spliced into the opening tag, so every root element built here
            // carries it next to its name.
            nfsetipos.ConsultarLoteRpsResposta r = plugin.ConverteConsultarLoteRpsResposta(
                Servico.DeTexto<nfse_governancabrasil2.ConsultarLoteRpsResposta>("<ConsultarLoteRpsResposta" + Servico.NS + "><Situacao>4</Situacao><ListaNfse>" + COMPNFSE + "</ListaNfse></ConsultarLoteRpsResposta>"));
            Assert.Equal(4, r.Situacao);
            // `Item` is a choice between a note list and a message list. The cast only holds
            // because the input carries `ListaNfse`.
            nfsetipos.tcInfNfse nfse = ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)r.Item).CompNfse[0].Nfse.InfNfse;
            Assert.Equal("7", nfse.Numero);
            Assert.Equal(850m, nfse.ValoresNfse.ValorLiquidoNfse);
            // In the input the prestador's `Cep` sits under `PrestadorServico/Endereco`, yet it is
            // read from `EnderecoPrestadorServico`, so the converter has to move it into a
            // differently named property.
            Assert.Equal("01000000", nfse.EnderecoPrestadorServico.Cep);
            nfsetipos.tcDadosServico servico = nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico;
            nfsetipos.tcValoresDeclaracaoServico v = servico.Valores;
            // The two arrays are compared position by position, in the same order as the XML. For
            // example, 6.5 checks that a fractional value keeps its decimals.
            Assert.Equal(new[] { 1000m, 50m, 6.5m, 30m, 11m, 15m, 10m, 1m, 18m, 2m, 50m, 5m },
                new[] { v.ValorServicos, v.ValorDeducoes, v.ValorPis, v.ValorCofins, v.ValorInss, v.ValorIr, v.ValorCsll, v.OutrasRetencoes, v.ValorIss, v.Aliquota, v.DescontoIncondicionado, v.DescontoCondicionado });
            // Optional values must also get their `Specified` flag set. Without it,
            // `XmlSerializer` would leave them out when the host writes the object back.
            Assert.True(v.ValorPisSpecified && v.ValorCofinsSpecified && v.ValorInssSpecified && v.ValorIrSpecified && v.ValorCsllSpecified && v.OutrasRetencoesSpecified
                && v.ValorIssSpecified && v.AliquotaSpecified && v.DescontoIncondicionadoSpecified && v.DescontoCondicionadoSpecified);
            // `ResponsavelRetencao` follows the same `Specified` rule as the optional values
            // above.
            Assert.True(servico.ResponsavelRetencaoSpecified);
            Assert.Equal(2, servico.ResponsavelRetencao);
            // `ItemElementName` records which branch of the `CpfCnpj` choice the item came from.
            // The input used `Cpf` for the tomador.
            Assert.Equal(nfsetipos.ItemChoiceType.Cpf, nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName);
        }

        [Fact]
        public void ListaDeMensagensEListaDeNfse()
        {
            // First shape: the answer holds only a message list, and all three texts must arrive
            // unchanged.
            nfsetipos.ConsultarNfseRpsResposta mensagens = plugin.ConverteConsultarNfseRpsResposta(
                Servico.DeTexto<nfse_governancabrasil2.ConsultarNfseRpsResposta>("<ConsultarNfseRpsResposta" + Servico.NS + ">" + MENSAGENS + "</ConsultarNfseRpsResposta>"));
            nfsetipos.tcMensagemRetorno mensagem = ((nfsetipos.ListaMensagemRetorno)mensagens.Item).MensagemRetorno[0];
            Assert.Equal(new[] { "E92", "RPS não encontrado", "Confira" }, new[] { mensagem.Codigo, mensagem.Mensagem, mensagem.Correcao });

            // Second shape: the note sits directly in `Item` as a `tcCompNfse`, with no list
            // around it.
            nfsetipos.ConsultarNfseRpsResposta rps = plugin.ConverteConsultarNfseRpsResposta(
                Servico.DeTexto<nfse_governancabrasil2.ConsultarNfseRpsResposta>("<ConsultarNfseRpsResposta" + Servico.NS + ">" + COMPNFSE + "</ConsultarNfseRpsResposta>"));
            Assert.Equal("AB12", ((nfsetipos.tcCompNfse)rps.Item).Nfse.InfNfse.CodigoVerificacao);

            // Third shape: the list carries the same note twice, and the test expects a single
            // entry back.
            nfsetipos.ConsultarNfseFaixaResposta faixa = plugin.ConverteConsultarNfseResposta(
                Servico.DeTexto<nfse_governancabrasil2.ConsultarNfseFaixaResposta>("<ConsultarNfseFaixaResposta" + Servico.NS + "><ListaNfse>" + COMPNFSE + COMPNFSE + "</ListaNfse></ConsultarNfseFaixaResposta>"));
            nfsetipos.tcCompNfse[] lista = ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)faixa.Item).CompNfse;
            Assert.Single(lista);
            // The RPS number comes from deep inside `COMPNFSE`, which ties the returned entry to
            // that note.
            Assert.Equal("5", lista[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
        }

        [Fact]
        public void CancelamentoComESemNfseCancelamento()
        {
            // A confirmed cancel puts a `RetCancelamento` in `Item`, and the confirmation is taken
            // from its first `NfseCancelamento`.
            nfsetipos.CancelarNfseResposta confirmado = plugin.ConverteCancelarNfseResposta(Servico.DeTexto<nfse_governancabrasil2.CancelarNfseResposta>(
                "<CancelarNfseResposta" + Servico.NS + "><RetCancelamento><NfseCancelamento><Confirmacao>" + PEDIDO + "<DataHora>2026-12-14T11:00:00</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>"));
            nfsetipos.tcConfirmacaoCancelamento confirmacao = ((nfsetipos.RetCancelamento)confirmado.Item).NfseCancelamento[0].Confirmacao;
            Assert.Equal("7", confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            Assert.Equal(2, confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento);
            // Only the hour of `DataHora` is checked: 11, taken from the time part of the input.
            Assert.Equal(11, confirmacao.DataHora.Hour);

            // An empty `RetCancelamento` must convert to a null `Item`, not to an empty object.
            nfsetipos.CancelarNfseResposta vazio = plugin.ConverteCancelarNfseResposta(
                Servico.DeTexto<nfse_governancabrasil2.CancelarNfseResposta>("<CancelarNfseResposta" + Servico.NS + "><RetCancelamento /></CancelarNfseResposta>"));
            Assert.Null(vazio.Item);

            // A refused cancel carries the message list in `Item` in place of `RetCancelamento`.
            nfsetipos.CancelarNfseResposta recusado = plugin.ConverteCancelarNfseResposta(
                Servico.DeTexto<nfse_governancabrasil2.CancelarNfseResposta>("<CancelarNfseResposta" + Servico.NS + ">" + MENSAGENS + "</CancelarNfseResposta>"));
            Assert.Equal("E92", ((nfsetipos.ListaMensagemRetorno)recusado.Item).MensagemRetorno[0].Codigo);
        }
    }
}
