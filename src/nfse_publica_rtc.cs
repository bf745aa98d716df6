// Classes of the municipality's NFS-e schema (XML namespace http://www.publica.inf.br), with the
// members that the plug-in uses.
namespace nfse_publica_rtc
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Selector for tcCpfCnpj. XmlSerializer matches each member to an element by name, so Cnpj and
    /// Cpf must keep exactly these spellings. Cnpj is value 0, so an unset selector writes the item
    /// as Cnpj.
    /// </summary>
    [XmlType(Namespace = "http://www.publica.inf.br")]
    public enum ItemChoiceType { Cnpj, Cpf }

    /// <summary>
    /// Selector for EnviarLoteRpsResposta.Items. Its four member names must equal the four element
    /// names declared there. IncludeInSchema = false keeps the enum out of any schema exported from
    /// these classes.
    /// </summary>
    [XmlType(Namespace = "http://www.publica.inf.br", IncludeInSchema = false)]
    public enum ItemsChoiceType3 { NumeroLote, DataRecebimento, Protocolo, ListaMensagemRetorno }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// Both choices are strings, so the runtime type can't say which element to write, and
        /// ItemElementName decides. For example, Item set to a digit string with ItemElementName =
        /// Cpf writes a Cpf element. On reading, whichever of the two elements appears sets
        /// ItemElementName.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        /// <summary>
        /// XmlIgnore keeps the selector out of the XML. It only names the element that Item is
        /// written as or was read from.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class ListaMensagemRetorno
    {
        /// <summary>
        /// XmlElement on the array leaves out any inner wrapper: each message is a MensagemRetorno
        /// element directly inside ListaMensagemRetorno, one element per entry, in array order.
        /// </summary>
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        /// <summary>
        /// Tipo has no Specified flag, so it is always written as a plain integer, 0 when never
        /// set.
        /// </summary>
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcIdentificacaoPrestador
    {
        /// <summary>
        /// Item is typed object, but the only mapping is a string written as Cnpj. Reading a Cnpj
        /// element yields a string, and a null Item leaves the element out.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        public object Item;
        public string InscricaoMunicipal;
        /// <summary>
        /// Written as the lowercase id attribute; a null value leaves the attribute out.
        /// </summary>
        [XmlAttribute]
        public string id;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcIdentificacaoIntermediarioServico
    {
        public string RazaoSocial;
        /// <summary>
        /// Same pattern as the provider: a string in Item is written as Cnpj, and a null Item
        /// leaves the element out.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        public object Item;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        /// <summary>
        /// CodigoMunicipio is written only while this flag is true, and reading the element sets
        /// the flag. For example, CodigoMunicipio = 4205407 with the flag still false writes no
        /// CodigoMunicipio element.
        /// </summary>
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        public string CodigoPais;
        public string Cep;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcValores
    {
        /// <summary>
        /// ValorServicos has no Specified flag, so it is always written, as 0 when unset. Decimals
        /// use the invariant culture and keep their scale, so 1234.50m is written as 1234.50.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        /// <summary>
        /// Each Specified flag gates the decimal just above it. ValorPis = 1.50m with
        /// ValorPisSpecified false sends no ValorPis element, so the caller must set the value and
        /// its flag together.
        /// </summary>
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        /// <summary>
        /// IssRetido, BaseCalculo and ValorServicos carry no flag and are written in every Valores
        /// element.
        /// </summary>
        public sbyte IssRetido;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal ValorIssRetido;
        [XmlIgnore]
        public bool ValorIssRetidoSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal BaseCalculo;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorLiquidoNfse;
        [XmlIgnore]
        public bool ValorLiquidoNfseSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        /// <summary>
        /// cNBS is an int written only while cNBSSpecified is true; without the flag an unset code
        /// never reaches the XML as 0.
        /// </summary>
        public int cNBS;
        [XmlIgnore]
        public bool cNBSSpecified;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
    }

    // The IBS/CBS group of the RPS (tax reform).
    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCValoresIBSCBSFed
    {
        /// <summary>
        /// The rates of this group are strings and are written verbatim. Their format (decimal
        /// places, separator) is whatever the caller produced; XmlSerializer doesn't format them as
        /// it does the decimal amounts.
        /// </summary>
        public string pCBS;
        public string pRedAliqCBS;
        public string pAliqEfetCBS;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCValoresIBSCBSMun
    {
        public string pIBSMun;
        public string pRedAliqMun;
        public string pAliqEfetMun;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCValoresIBSCBSUF
    {
        public string pIBSUF;
        public string pRedAliqUF;
        public string pAliqEfetUF;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCValoresIBSCBS
    {
        /// <summary>
        /// vBC is a decimal with no flag, so every valores group carries it. The uf, mun and fed
        /// groups are left out when null.
        /// </summary>
        public decimal vBC;
        public tcRTCValoresIBSCBSUF uf;
        public tcRTCValoresIBSCBSMun mun;
        public tcRTCValoresIBSCBSFed fed;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCTotalIBSUF
    {
        /// <summary>
        /// vDifUF is written only with vDifUFSpecified set; vIBSUF is always written.
        /// </summary>
        public decimal vDifUF;
        [XmlIgnore]
        public bool vDifUFSpecified;
        public decimal vIBSUF;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCTotalIBSMun
    {
        /// <summary>
        /// Same gating as the state group: vDifMun needs vDifMunSpecified, and vIBSMun is always
        /// written.
        /// </summary>
        public decimal vDifMun;
        [XmlIgnore]
        public bool vDifMunSpecified;
        public decimal vIBSMun;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCTotalIBSCredPres
    {
        /// <summary>
        /// The rate is a verbatim string, while the amount is a decimal formatted by the
        /// serializer.
        /// </summary>
        public string pCredPresIBS;
        public decimal vCredPresIBS;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCTotalIBS
    {
        public decimal vIBSTot;
        public tcRTCTotalIBSCredPres gIBSCredPres;
        public tcRTCTotalIBSUF gIBSUFTot;
        public tcRTCTotalIBSMun gIBSMunTot;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCTotalCBSCredPres
    {
        public string pCredPresCBS;
        public decimal vCredPresCBS;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCTotalCBS
    {
        public tcRTCTotalCBSCredPres gCBSCredPres;
        /// <summary>
        /// vDifCBS is gated by vDifCBSSpecified; vCBS always appears.
        /// </summary>
        public decimal vDifCBS;
        [XmlIgnore]
        public bool vDifCBSSpecified;
        public decimal vCBS;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCTotalTribRegular
    {
        /// <summary>
        /// The rates are strings and the amounts are decimals, paired by tax: state IBS, municipal
        /// IBS, then CBS.
        /// </summary>
        public string pAliqEfeRegIBSUF;
        public decimal vTribRegIBSUF;
        public string pAliqEfeRegIBSMun;
        public decimal vTribRegIBSMun;
        public string pAliqEfeRegCBS;
        public decimal vTribRegCBS;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCTotalTribCompraGov
    {
        public string pIBSUF;
        public decimal vIBSUF;
        public string pIBSMun;
        public decimal vIBSMun;
        public string pCBS;
        public decimal vCBS;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCTotalCIBS
    {
        /// <summary>
        /// vTotNF is always written; each of the four groups below is left out when null.
        /// </summary>
        public decimal vTotNF;
        public tcRTCTotalIBS gIBS;
        public tcRTCTotalCBS gCBS;
        public tcRTCTotalTribRegular gTribRegular;
        public tcRTCTotalTribCompraGov gTribCompraGov;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRTCIBSCBS
    {
        /// <summary>
        /// cLocalidadeIncid and pRedutor have no flags, so both appear in every IBSCBS group, as 0
        /// when unset.
        /// </summary>
        public int cLocalidadeIncid;
        public string xLocalidadeIncid;
        public decimal pRedutor;
        public tcRTCValoresIBSCBS valores;
        public tcRTCTotalCIBS totCIBS;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DataEmissao is always written as an xs:dateTime. An unset field sends DateTime.MinValue
        /// rather than nothing.
        /// </summary>
        public DateTime DataEmissao;
        public int NaturezaOperacao;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public sbyte Status;
        /// <summary>
        /// RpsSubstituido is left out when null, which is how an RPS that replaces none is sent.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        /// <summary>
        /// A null IBSCBS leaves the whole tax-reform group out of the RPS.
        /// </summary>
        public tcRTCIBSCBS IBSCBS;
        /// <summary>
        /// The lowercase id attribute on InfRps; null leaves it out.
        /// </summary>
        [XmlAttribute]
        public string id;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcRps
    {
        public tcInfRps InfRps;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcLoteRps
    {
        /// <summary>
        /// Elements are written in field order, so moving a field here changes the order of the
        /// lot's elements.
        /// </summary>
        public string NumeroLote;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// QuantidadeRps is written exactly as set. Nothing here derives it from ListaRps, so the
        /// caller keeps the two in step.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// The array gets a ListaRps wrapper with one Rps element per entry. Two entries give
        /// ListaRps containing two Rps elements. A null array leaves ListaRps out.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcRps[] ListaRps;
        /// <summary>
        /// The versao attribute sits on the LoteRps element itself.
        /// </summary>
        [XmlAttribute]
        public string versao;
    }

    /// <summary>
    /// The root element takes the class name, EnviarLoteRpsEnvio, in the municipality namespace.
    /// Its children are qualified the same way through XmlType.
    /// </summary>
    [XmlType(Namespace = "http://www.publica.inf.br")]
    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// NumeroLote and Protocolo are both strings, so ItemsElementName is needed to tell them
        /// apart. DataRecebimento comes back as a boxed DateTime, and ListaMensagemRetorno as a
        /// ListaMensagemRetorno object.
        /// </summary>
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        /// <summary>
        /// Entry i names Items[i], so both arrays have the same length and order. Items {"15", a
        /// DateTime, "ABC"} pair with {NumeroLote, DataRecebimento, Protocolo}.
        /// </summary>
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class GerarNfseEnvio
    {
        /// <summary>
        /// Unlike the lot request, this root carries a single Rps with no ListaRps wrapper.
        /// </summary>
        public tcRps Rps;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcInfNfse
    {
        public string Numero;
        public string CodigoVerificacao;
        /// <summary>
        /// Both dates are plain DateTime fields, always written and read as xs:dateTime;
        /// Competencia is kept as text.
        /// </summary>
        public DateTime DataEmissao;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissaoRps;
        public sbyte OptanteSimplesNacional;
        public string Competencia;
        public string OutrasInformacoes;
        public tcDadosServico Servico;
        public tcDadosPrestador PrestadorServico;
        public tcDadosTomador TomadorServico;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        [XmlAttribute]
        public string id;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class GerarNfseRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class GerarNfseResposta
    {
        /// <summary>
        /// The two choices have different types, so the runtime type of Item picks the element on
        /// writing. After reading, the caller tests whether Item is a ListaMensagemRetorno or a
        /// GerarNfseRespostaListaNfse.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(GerarNfseRespostaListaNfse))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class ConsultarSituacaoLoteRpsEnvio
    {
        /// <summary>
        /// Same fields as ConsultarLoteRpsEnvio; only the root element name differs, and it selects
        /// the query.
        /// </summary>
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// Item holds either the error list or the NFS-e list, never both, so the reader tests its
        /// type.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class ConsultarNfseRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class ConsultarNfseResposta
    {
        /// <summary>
        /// Same either-or shape as the lot query: messages or a flat run of CompNfse elements
        /// inside ListaNfse.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarNfseRespostaListaNfse))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class ConsultarNfseFaixaEnvioFaixa
    {
        /// <summary>
        /// The range bounds are strings, written as given with no numeric check or ordering here.
        /// </summary>
        public string NumeroNfseInicial;
        public string NumeroNfseFinal;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class ConsultarNfseFaixaRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class ConsultarNfseFaixaResposta
    {
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// CodigoMunicipio has no flag, so every identification carries it, 0 when unset.
        /// </summary>
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// CodigoCancelamento is text here and is written as given; a null value leaves the element
        /// out.
        /// </summary>
        public string CodigoCancelamento;
        public string MotivoCancelamento;
        [XmlAttribute]
        public string id;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        /// <summary>
        /// DataHoraCancelamento is always present, so a read confirmation has a concrete DateTime.
        /// </summary>
        public DateTime DataHoraCancelamento;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
    }

    [XmlType(Namespace = "http://www.publica.inf.br")]
    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class CancelarNfseResposta
    {
        /// <summary>
        /// Item is either the error list or a Cancelamento confirmation. The caller tells them
        /// apart by type.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("Cancelamento", typeof(tcCancelamentoNfse))]
        public object Item;
    }
}
