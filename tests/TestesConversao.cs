/*
 * Pins how plugin_governancabrasil2.ConverteEnviarLoteRpsEnvio maps the example lote: when
 * Aliquota is sent, how Discriminacao is assembled from the complementos, when MunicipioIncidencia
 * and ResponsavelRetencao are filled, and how CodigoPais is formatted. Each case loads a fresh
 * lote through Servico.Lote, so changes made in one test never reach another.
 */
using System.Linq;
using Xunit;

namespace tests
{
    // The rules of ConverteEnviarLoteRpsEnvio that the send jobs rest on.
    public class TestesConversao
    {
        private readonly plugins.plugin_governancabrasil2 plugin = new plugins.plugin_governancabrasil2();

        private nfse_governancabrasil2.tcInfDeclaracaoPrestacaoServico Converte(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, int rps)
        {
            // The whole lote is converted on every call and one RPS is picked by index, so a test
            // can change the envio and convert it again.
            return plugin.ConverteEnviarLoteRpsEnvio(envio).LoteRps.ListaRps[rps].InfDeclaracaoPrestacaoServico;
        }

        [Fact]
        public void AliquotaSegueSempreEnviaAliquotaEOMunicipioDoPrestador()
        {
            // With the example as loaded, PRESTADOR_A gets no Aliquota. Changing only the
            // complement's CodigoMunicipio turns Aliquota on, so the choice depends on the
            // prestador's municipality. PRESTADOR_B gets it even with the file's municipality.
            nfsetipos.BeltaroEnviarLoteRpsEnvio mesmoMunicipio = Servico.Lote(Servico.PRESTADOR_A);
            Assert.False(Converte(mesmoMunicipio, 0).Servico.Valores.AliquotaSpecified);

            nfsetipos.BeltaroEnviarLoteRpsEnvio outroMunicipio = Servico.Lote(Servico.PRESTADOR_A);
            outroMunicipio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio = 3304557;
            Assert.True(Converte(outroMunicipio, 0).Servico.Valores.AliquotaSpecified);

            Assert.True(Converte(Servico.Lote(Servico.PRESTADOR_B), 0).Servico.Valores.AliquotaSpecified);
        }

        [Fact]
        public void NaoEnviaObservacaoMontaADiscriminacaoDosComplementos()
        {
            Assert.Equal("Suporte técnico remoto em informática", Converte(Servico.Lote(Servico.PRESTADOR_A), 0).Servico.Discriminacao);

            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Servico.Lote(Servico.PRESTADOR_B);
            // A second complemento is added with the same IdentificacaoRps as the first. The
            // expected "Suporte remoto; Instalação" shows that all complementos matching an RPS
            // are joined with "; " in their order.
            envio.ComplementoServicos = envio.ComplementoServicos.Concat(new[] { new nfsetipos.ComplementoServico
            {
                IdentificacaoRps = envio.ComplementoServicos[0].IdentificacaoRps,
                Servico = new nfsetipos.tcDadosServico { Discriminacao = "Instalação" }
            } }).ToArray();
            Assert.Equal("Suporte remoto; Instalação", Converte(envio, 0).Servico.Discriminacao);
            Assert.Equal("Manutenção mensal", Converte(envio, 1).Servico.Discriminacao);

            // Keeping only the first complemento leaves RPS 1 without one, and its Discriminacao
            // then comes out null rather than empty.
            envio.ComplementoServicos = envio.ComplementoServicos.Take(1).ToArray();
            Assert.Null(Converte(envio, 1).Servico.Discriminacao);
        }

        [Fact]
        public void MunicipioIncidenciaSoParaExigibilidade1_6_7()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Servico.Lote(Servico.PRESTADOR_A);
            // ExigibilidadeISS values 1, 6 and 7 each fill MunicipioIncidencia with 3550308. Value
            // 3 leaves it unset, and so does RPS 0 as loaded.
            foreach (int exigibilidade in new[] { 1, 6, 7 })
            {
                envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = exigibilidade;
                nfse_governancabrasil2.tcDadosServico servico = Converte(envio, 1).Servico;
                Assert.True(servico.MunicipioIncidenciaSpecified);
                Assert.Equal(3550308, servico.MunicipioIncidencia);
            }
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 3;
            Assert.False(Converte(envio, 1).Servico.MunicipioIncidenciaSpecified);
            Assert.False(Converte(envio, 0).Servico.MunicipioIncidenciaSpecified);
            // The service's CodigoPais is checked here too, as the same four-digit text the
            // tomador's address gets.
            Assert.Equal("0639", Converte(envio, 0).Servico.CodigoPais);
        }

        [Fact]
        public void ResponsavelRetencaoSoComIssRetido()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Servico.Lote(Servico.PRESTADOR_A);
            // RPS 1 in the example has ISS retained and comes out with ResponsavelRetencao 1.
            // Setting 2 in the source passes it through unchanged. RPS 0, without retention, gets
            // no ResponsavelRetencao at all.
            nfse_governancabrasil2.tcDadosServico retido = Converte(envio, 1).Servico;
            Assert.True(retido.ResponsavelRetencaoSpecified);
            Assert.Equal(1, retido.ResponsavelRetencao);

            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = 2;
            Assert.Equal(2, Converte(envio, 1).Servico.ResponsavelRetencao);
            Assert.False(Converte(envio, 0).Servico.ResponsavelRetencaoSpecified);
        }

        [Fact]
        public void TomadorEstrangeiroLevaCodigoPaisDeQuatroDigitos()
        {
            Assert.Equal("0639", Converte(Servico.Lote(Servico.PRESTADOR_A), 0).Tomador.Endereco.CodigoPais);

            nfsetipos.BeltaroEnviarLoteRpsEnvio quatroDigitos = Servico.Lote(Servico.PRESTADOR_A);
            // The source CodigoPais is an int, which cannot keep a leading zero, so the "0639"
            // above shows that the output is zero-padded to four digits. A value that already has
            // four digits, such as 2496, is kept as it is.
            quatroDigitos.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = 2496;
            Assert.Equal("2496", Converte(quatroDigitos, 0).Tomador.Endereco.CodigoPais);

            // CodigoPais stays null for PRESTADOR_B's first RPS and for PRESTADOR_A's second RPS,
            // so it is only filled for some prestadores and tomadores.
            Assert.Null(Converte(Servico.Lote(Servico.PRESTADOR_B), 0).Tomador.Endereco.CodigoPais);
            Assert.Null(Converte(Servico.Lote(Servico.PRESTADOR_A), 1).Tomador.Endereco.CodigoPais);
        }
    }
}
