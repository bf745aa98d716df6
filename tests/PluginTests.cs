namespace tests
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Xml.Serialization;
    using nfsecomum;
    using nfsetipos;
    using Xunit;

    /// <summary>
    /// The stand-in web service on a free loopback port, shared by the tests of a class.
    /// </summary>
    public class Servico : IDisposable
    {
        public readonly publica_ws.ServicoPublica Publica;
        public readonly X509Certificate2 Certificado = new X509Certificate2("teste.pfx", "SENHA");

        public Servico()
        {
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            Publica = new publica_ws.ServicoPublica(porta);
            Publica.Inicia();
        }

        public void Dispose()
        {
            Publica.Para();
        }
    }

    public class PluginTests : IClassFixture<Servico>
    {
        // The provider of integrador_nfse.xml keeps the municipality's NFS-e number; OUTRO has no entry.
        private const string CNPJ = "11222333000181";
        private const string OUTRO = "99888777000166";
        /// <summary>
        /// Shared by all tests and advanced with Interlocked, so each RPS and lot number is handed
        /// out once per run, even to concurrent callers; the first value handed out is 101.
        /// </summary>
        private static int proximoRps = 100;
        private static int proximoLote = 100;

        private readonly Servico servico;
        /// <summary>
        /// xUnit builds a new PluginTests for each test, so each test gets its own plug-in while
        /// sharing the fixture's service.
        /// </summary>
        private readonly IPluginSolucao plugin = new plugins.plugin_publica_rtc();

        public PluginTests(Servico servico)
        {
            this.servico = servico;
        }

        private static tcCpfCnpj Cnpj(string cnpj)
        {
            return new tcCpfCnpj { Item = cnpj, ItemElementName = ItemChoiceType.CNPJ };
        }

        private static tcDeclaracaoPrestacaoServico Rps(string cnpj)
        {
            // The fixed amounts below are the ones the value tests work from: services 1000,
            // deductions 100, unconditional discount 50, PIS 10, ISS 50 at rate 5, IssRetido 2,
            // and service municipality 4209102.
            int numero = Interlocked.Increment(ref proximoRps);
            return new tcDeclaracaoPrestacaoServico
            {
                InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico
                {
                    Rps = new tcInfRps { Id = "R" + numero, IdentificacaoRps = new tcIdentificacaoRps { Numero = numero.ToString(), Serie = "A", Tipo = 1 }, DataEmissao = new DateTime(2026, 12, 10, 9, 30, 0), NaturezaOperacao = "9", Status = 1 },
                    Servico = new tcDadosServico
                    {
                        Valores = new tcValoresDeclaracaoServico { ValorServicos = 1000, ValorIss = 50, ValorIssSpecified = true, Aliquota = 5, AliquotaSpecified = true, ValorPis = 10, ValorPisSpecified = true, ValorDeducoes = 100, ValorDeducoesSpecified = true, DescontoIncondicionado = 50, DescontoIncondicionadoSpecified = true },
                        IssRetido = 2,
                        ItemListaServico = "01.01",
                        CodigoNbs = "1.0101.10",
                        Discriminacao = "Desenvolvimento de sistemas",
                        CodigoMunicipio = 4209102,
                        ExigibilidadeISS = 1
                    },
                    Prestador = new tcIdentificacaoPrestador { CpfCnpj = Cnpj(cnpj), InscricaoMunicipal = "123456" },
                    Tomador = new tcDadosTomador
                    {
                        IdentificacaoTomador = new tcIdentificacaoTomador { CpfCnpj = Cnpj("55666777000199") },
                        RazaoSocial = "Tomador Teste Ltda",
                        Endereco = new tcEndereco { Endereco = "Rua das Palmeiras", Numero = "10", Bairro = "Centro", CodigoMunicipio = 4209102, CodigoMunicipioSpecified = true, Uf = "SC", Cep = "89201000" }
                    },
                    OptanteSimplesNacional = 1,
                    IncentivoFiscal = 2
                }
            };
        }

        private static BeltaroEnviarLoteRpsEnvio Lote(string cnpj, int quantidade)
        {
            // QuantidadeRps matches the list length, and the complement places the provider in
            // 4209102, which the NaturezaOperacao theory overrides.
            BeltaroEnviarLoteRpsEnvio envio = new BeltaroEnviarLoteRpsEnvio
            {
                EnviarLoteRpsEnvio = new EnviarLoteRpsEnvio { LoteRps = new tcLoteRps { NumeroLote = Interlocked.Increment(ref proximoLote).ToString(), CpfCnpj = Cnpj(cnpj), InscricaoMunicipal = "123456", QuantidadeRps = quantidade, ListaRps = new tcDeclaracaoPrestacaoServico[quantidade] } },
                ComplementoLote = new tcComplementoLote { DadosPrestador = new tcDadosPrestador { IdentificacaoPrestador = new tcIdentificacaoPrestador { CpfCnpj = Cnpj(cnpj) }, Endereco = new tcEndereco { CodigoMunicipio = 4209102 } }, NomeMunicipioPrestador = "Joinville" }
            };
            for (int i = 0; i < quantidade; i++)
                envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i] = Rps(cnpj);
            return envio;
        }

        private static T Le<T>(string resposta)
        {
            // The answer string may begin with a byte-order mark, which is removed so the
            // deserializer sees the markup first.
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(resposta.TrimStart('\uFEFF')));
        }

        private ConsultarLoteRpsResposta Sincrono(BeltaroEnviarLoteRpsEnvio envio)
        {
            string resposta = null;
            // The synchronous call leaves its final answer in resposta as a
            // ConsultarLoteRpsResposta, both when NFS-e were issued and when the service answered
            // with errors, as Repetidos shows.
            plugin.BeltaroEnviarLoteRpsSincrono(envio, servico.Publica.Url, servico.Certificado, 3, 0, ref resposta);
            return Le<ConsultarLoteRpsResposta>(resposta);
        }

        private static tcInfNfse Nfse(ConsultarLoteRpsResposta resposta, int indice)
        {
            // Throws InvalidCastException when the answer holds an error list instead of NFS-e, so
            // a failed issue stops the test here.
            return ((ConsultarLoteRpsRespostaListaNfse)resposta.Item).CompNfse[indice].Nfse.InfNfse;
        }

        [Fact]
        public void EnviarLoteRps_DoisRps_RespondeProtocolo()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(CNPJ, 2);
            string resposta = null;
            plugin.BeltaroEnviarLoteRps(envio, servico.Publica.Url, servico.Certificado, ref resposta);

            EnviarLoteRpsResposta lido = Le<EnviarLoteRpsResposta>(resposta);
            Assert.Equal(envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote, lido.Items[Array.IndexOf(lido.ItemsElementName, ItemsChoiceType3.Protocolo)]);
        }

        [Fact]
        public void EnviarLoteRpsSincrono_UmRps_GeraNfse()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(CNPJ, 1);
            ConsultarLoteRpsResposta resposta = Sincrono(envio);

            Assert.Equal(4, resposta.Situacao);
            tcInfNfse nfse = Nfse(resposta, 0);
            Assert.Matches(@"^\d{4}\d{11}$", nfse.Numero);
            Assert.False(string.IsNullOrEmpty(nfse.CodigoVerificacao));
            tcInfDeclaracaoPrestacaoServico declaracao = nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            Assert.Equal(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero, declaracao.Rps.IdentificacaoRps.Numero);
            Assert.Equal(1000, declaracao.Servico.Valores.ValorServicos);
            Assert.Equal(CNPJ, declaracao.Prestador.CpfCnpj.Item);
            Assert.Equal("Tomador Teste Ltda", declaracao.Tomador.RazaoSocial);
        }

        [Fact]
        public void EnviarLoteRpsSincrono_DoisRps_EnviaConsultaSituacaoELote()
        {
            ConsultarLoteRpsResposta resposta = Sincrono(Lote(CNPJ, 2));

            Assert.Equal(4, resposta.Situacao);
            // Both NFS-e of the lot come back in one answer after the plug-in's situation and lot
            // queries.
            Assert.Equal(2, ((ConsultarLoteRpsRespostaListaNfse)resposta.Item).CompNfse.Length);
        }

        [Fact]
        public void ConsultarLoteRps_RespondeAsNfseDoLote()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(CNPJ, 2);
            string resposta = null;
            plugin.BeltaroEnviarLoteRps(envio, servico.Publica.Url, servico.Certificado, ref resposta);

            BeltaroConsultarLoteRpsEnvio consulta = new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = new tcIdentificacaoPrestador { CpfCnpj = Cnpj(CNPJ), InscricaoMunicipal = "123456" }, Protocolo = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote } };
            plugin.BeltaroConsultarLoteRps(consulta, servico.Publica.Url, servico.Certificado, ref resposta);

            ConsultarLoteRpsResposta lido = Le<ConsultarLoteRpsResposta>(resposta);
            Assert.Equal(4, lido.Situacao);
            Assert.Equal(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero, Nfse(lido, 1).DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
        }

        [Fact]
        public void CancelarNfse_ConfirmaEDepoisRecusaOutraVez()
        {
            string numero = Nfse(Sincrono(Lote(CNPJ, 1)), 0).Numero;
            BeltaroCancelarNfseEnvio envio = new BeltaroCancelarNfseEnvio { CancelarNfseEnvio = new CancelarNfseEnvio { Pedido = new tcPedidoCancelamento { InfPedidoCancelamento = new tcInfPedidoCancelamento { Id = "C" + numero, IdentificacaoNfse = new tcIdentificacaoNfse { Numero = numero, CpfCnpj = Cnpj(CNPJ), InscricaoMunicipal = "123456", CodigoMunicipio = 4209102 } } } } };
            string resposta = null;
            plugin.BeltaroCancelarNfse(envio, servico.Publica.Url, servico.Certificado, ref resposta);
            Assert.Equal(numero, ((RetCancelamento)Le<CancelarNfseResposta>(resposta).Item).NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

            plugin.BeltaroCancelarNfse(envio, servico.Publica.Url, servico.Certificado, ref resposta);
            Assert.Equal("E06", ((ListaMensagemRetorno)Le<CancelarNfseResposta>(resposta).Item).MensagemRetorno[0].Codigo);
        }

        [Fact]
        public void ConsultarNfseRps_RespondeANfseDoRps()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(CNPJ, 1);
            string numero = Nfse(Sincrono(envio), 0).Numero;
            BeltaroConsultarNfseRpsEnvio consulta = new BeltaroConsultarNfseRpsEnvio { ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio { IdentificacaoRps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps, Prestador = new tcIdentificacaoPrestador { CpfCnpj = Cnpj(CNPJ), InscricaoMunicipal = "123456" } } };
            string resposta = null;
            plugin.BeltaroConsultarNfseRps(consulta, servico.Publica.Url, servico.Certificado, ref resposta);

            Assert.Equal(numero, ((tcCompNfse)Le<ConsultarNfseRpsResposta>(resposta).Item).Nfse.InfNfse.Numero);
        }

        [Fact]
        public void ConsultarNfse_RespondeANfseDoNumero()
        {
            // A first NFS-e is issued only so that a lower neighbour exists that the range must
            // leave out. Assert.Single then shows that a range from a number to itself finds
            // exactly that NFS-e.
            Sincrono(Lote(CNPJ, 1));
            string numero = Nfse(Sincrono(Lote(CNPJ, 1)), 0).Numero;
            BeltaroConsultarNfseEnvio consulta = new BeltaroConsultarNfseEnvio { ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio { Prestador = new tcIdentificacaoPrestador { CpfCnpj = Cnpj(CNPJ), InscricaoMunicipal = "123456" }, Faixa = new ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = numero, NumeroNfseFinal = numero } } };
            string resposta = null;
            plugin.BeltaroConsultarNfse(consulta, servico.Publica.Url, servico.Certificado, ref resposta);

            tcCompNfse[] notas = ((ConsultarNfseFaixaRespostaListaNfse)Le<ConsultarNfseFaixaResposta>(resposta).Item).CompNfse;
            Assert.Equal(numero, Assert.Single(notas).Nfse.InfNfse.Numero);
        }

        private static nfse_publica_rtc.tcInfRps Converte(BeltaroEnviarLoteRpsEnvio envio)
        {
            // A new plug-in converts the lot into the municipal message classes without calling
            // the service; only the first RPS is examined.
            return new plugins.plugin_publica_rtc().ConverteEnviarLoteRpsEnvio(envio).LoteRps.ListaRps[0].InfRps;
        }

        // Simples Nacional, ISS not retained, service in another municipality than the provider's.
        [Theory]
        [InlineData(CNPJ, 4209102, 1, 115)]
        [InlineData(OUTRO, 4209102, 1, 511)]
        [InlineData(OUTRO, 4203006, 1, 12)]
        [InlineData(CNPJ, 4210100, 1, 108)]
        [InlineData(CNPJ, 4209102, 4, 9)]
        public void NaturezaOperacao_TabelaDoPrestadorDoMunicipioOuDaPropriaRps(string cnpj, int municipioPrestador, sbyte exigibilidade, int esperada)
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(cnpj, 1);
            envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio = municipioPrestador;
            tcDadosServico servico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico;
            // Moves the place of service to 4202404, which differs from the provider municipality
            // in every case. With ExigibilidadeISS 4 the expected 9 is the RPS's own
            // NaturezaOperacao. With 1 the result depends on the provider (CNPJ 115 against OUTRO
            // 511, both in 4209102) and on the provider's municipality (12 in 4203006, 108 in
            // 4210100).
            servico.CodigoMunicipio = 4202404;
            servico.ExigibilidadeISS = exigibilidade;

            Assert.Equal(esperada, Converte(envio).NaturezaOperacao);
        }

        [Theory]
        [InlineData(1, 0, 50, 890)]
        [InlineData(2, 50, 0, 940)]
        public void Valores_IssRetidoBaseDeCalculoEValorLiquido(sbyte issRetido, decimal valorIss, decimal valorIssRetido, decimal liquido)
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(OUTRO, 1);
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.IssRetido = issRetido;
            nfse_publica_rtc.tcValores valores = Converte(envio).Servico.Valores;

            // Worked from Rps: the base is 850 = 1000 − 100 deductions − 50 discount. The net is
            // 940 = 1000 − 10 PIS − 50 discount when ISS is not retained (2), and 890 after also
            // taking off the 50 of ISS when it is retained (1), in which case the 50 moves from
            // ValorIss to ValorIssRetido.
            Assert.Equal(valorIss, valores.ValorIss);
            Assert.Equal(valorIssRetido, valores.ValorIssRetido);
            Assert.Equal(issRetido == 1, valores.ValorIssRetidoSpecified);
            Assert.Equal(850, valores.BaseCalculo);
            Assert.Equal(liquido, valores.ValorLiquidoNfse);
            // The rate of 5 in the RPS becomes the fraction 0.05.
            Assert.Equal(0.05m, valores.Aliquota);
        }

        [Fact]
        public void CodigoNbs_ObrigatorioESemPontos()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(OUTRO, 1);
            // The NBS code 1.0101.10 loses its dots and becomes 1010110; a missing code makes the
            // conversion throw ArgumentException.
            Assert.Equal(1010110, Converte(envio).Servico.cNBS);

            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoNbs = null;
            Assert.Throws<ArgumentException>(() => Converte(envio));
        }

        [Fact]
        public void IbsCbs_CadaGrupoComSuasAliquotasETotais()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(OUTRO, 1);
            tcRTCgIBSCBS aliquotas = new tcRTCgIBSCBS
            {
                vBC = 1000,
                gCBS = new tcRTCCBS { pCBS = 0.9m, gRed = new tcRTCRed { pRedAliq = 10, pAliqEfet = 0.81m } },
                gIBSMun = new tcRTCIBSMun { pIBSMun = 0.05m, gRed = new tcRTCRed { pRedAliq = 20, pAliqEfet = 0.04m } },
                gIBSUF = new tcRTCIBSUF { pIBSUF = 0.1m, gRed = new tcRTCRed { pRedAliq = 30, pAliqEfet = 0.07m } }
            };
            // The same rate group goes both into the lot's service complement and into the RPS's
            // own service.
            envio.ComplementoServicos = new[] { new tcComplementoServico { Servico = new tcDadosServico { IBSCBS = new tcRTCServicoIBSCBS { gIBSCBS = aliquotas } } } };
            tcInfDeclaracaoPrestacaoServico declaracao = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            declaracao.Servico.IBSCBS = new tcRTCServicoIBSCBS { gIBSCBS = aliquotas };
            declaracao.IBSCBS = new tcRTCIBSCBS { valores = new tcRTCValores { trib = new tcRTCTrib { total = new tcRTCTotal { IBSCBSTot = new tcRTCIBSCBSTot
            {
                vBCIBSCBS = 1000,
                gIBS = new tcRTCTotalIBS { vIBS = 1.1m, vCredPres = 30, gIBSMun = new tcRTCTotalIBSMun { vIBSMun = 0.4m }, gIBSUF = new tcRTCTotalIBSUF { vIBSUF = 0.7m } },
                gCBS = new tcRTCTotalCBS { vCBS = 8.1m, vDif = 0, vCredPres = 20 }
            } } } } };

            // A host with a comma-decimal culture still gets dots in every rate.
            CultureInfo cultura = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
            nfse_publica_rtc.tcRTCIBSCBS ibscbs;
            // The culture is restored in finally, so a failing conversion does not leave pt-BR on
            // the thread for later tests.
            try { ibscbs = Converte(envio).IBSCBS; } finally { CultureInfo.CurrentCulture = cultura; }
            // The place of incidence is the service municipality 4209102 set in Rps.
            Assert.Equal(4209102, ibscbs.cLocalidadeIncid);
            // Rates are carried as strings with a dot whatever the culture, and percentages keep
            // their given size, so the reduction of 10 stays "10".
            Assert.Equal(new[] { "0.9", "10", "0.81" }, new[] { ibscbs.valores.fed.pCBS, ibscbs.valores.fed.pRedAliqCBS, ibscbs.valores.fed.pAliqEfetCBS });
            Assert.Equal(new[] { "0.05", "20", "0.04" }, new[] { ibscbs.valores.mun.pIBSMun, ibscbs.valores.mun.pRedAliqMun, ibscbs.valores.mun.pAliqEfetMun });
            Assert.Equal(new[] { "0.1", "30", "0.07" }, new[] { ibscbs.valores.uf.pIBSUF, ibscbs.valores.uf.pRedAliqUF, ibscbs.valores.uf.pAliqEfetUF });
            Assert.Equal(0.4m, ibscbs.totCIBS.gIBS.gIBSMunTot.vIBSMun);
            Assert.Equal(0.7m, ibscbs.totCIBS.gIBS.gIBSUFTot.vIBSUF);
            // 0.03 and 0.02 equal the presumed credits of 30 and 20 over the base of 1000.
            Assert.Equal(new[] { "0.03", "0.02" }, new[] { ibscbs.totCIBS.gIBS.gIBSCredPres.pCredPresIBS, ibscbs.totCIBS.gCBS.gCBSCredPres.pCredPresCBS });
            Assert.Equal(8.1m, ibscbs.totCIBS.gCBS.vCBS);
            Assert.Equal(1000, ibscbs.totCIBS.vTotNF);
        }

        [Fact]
        public void NumeroNfse_SemAnoQuandoOPrestadorNaoPedeONumeroDaPrefeitura()
        {
            // retornaNumeroNfse drops the four leading digits and the zeros ahead of the sequence,
            // and CarregaParamNumeroNotaPrefeitura is true for CNPJ.
            Assert.Equal("123", plugins.plugin_publica_rtc.retornaNumeroNfse("202600000000123"));
            Assert.True(plugins.plugin_publica_rtc.CarregaParamNumeroNotaPrefeitura(CNPJ));

            // With no entry for OUTRO, its NFS-e number comes back as the bare sequence: one to
            // eleven digits with no leading zero.
            string numero = Nfse(Sincrono(Lote(OUTRO, 1)), 0).Numero;
            Assert.Matches(@"^[1-9]\d{0,10}$", numero);
        }

        [Fact]
        public void Repetidos_RpsELoteRespondidosComOErroDoServico()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(CNPJ, 1);
            Sincrono(envio);
            ConsultarLoteRpsResposta resposta = Sincrono(envio);
            // Situacao 3 comes with the error list in both cases.
            Assert.Equal(3, resposta.Situacao);
            Assert.Equal("E03", ((ListaMensagemRetorno)resposta.Item).MensagemRetorno[0].Codigo);

            envio = Lote(CNPJ, 2);
            Sincrono(envio);
            resposta = Sincrono(envio);
            Assert.Equal(3, resposta.Situacao);
            Assert.Equal("E02", ((ListaMensagemRetorno)resposta.Item).MensagemRetorno[0].Codigo);
        }
    }
}
