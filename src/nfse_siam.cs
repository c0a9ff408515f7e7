/*
 * Gives the city's request and reply XML a C# shape. The request tree repeats the ABRASF types of
 * nfsetipos under the city namespace, adding RpsSubstituido, Intermediario, MunicipioIncidencia
 * and an address CodigoPais. Because the C# namespaces differ, nfse_siam.tcLoteRps and
 * nfsetipos.tcLoteRps are unrelated types, and data moves between them only by assigning members.
 * The reply tree stops at what is read back: the list of NFS-e, their net value, their issuing
 * body and their declaration.
 */
using System;
using System.Xml.Serialization;

// The city types, in the style xsd.exe gives them from nfse_siam.xsd: the request
// EnviarLoteRpsSincronoEnvio and the reply EnviarLoteRpsSincronoResposta. Only the members that
// plugin_siam reads or writes are here.
namespace nfse_siam
{
    [XmlType(AnonymousType = true, Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    [XmlRoot(Namespace = "https://ws.imap.org.br/siam/nfse.xsd", IsNullable = false)]
    public partial class EnviarLoteRpsSincronoEnvio
    {
        /// <summary>
        /// AnonymousType means the root has no named schema type of its own, only the root element.
        /// </summary>
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// As on the ABRASF side, QuantidadeRps is not derived from ListaRps.
        /// </summary>
        public int QuantidadeRps;
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
        [XmlAttribute]
        public string Id;
        [XmlAttribute]
        public string versao;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// A separate enum from nfsetipos.ItemChoiceType, so a value has to be converted. Both declare
    /// Cnpj = 0 and Cpf = 1, so a cast by number or a parse by name gives the same member.
    /// </summary>
    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd", IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        /// <summary>
        /// A reference field with no Specified flag: null writes no element, while an empty
        /// tcDadosIntermediario would write an empty Intermediario element.
        /// </summary>
        public tcDadosIntermediario Intermediario;
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        public sbyte Status;
        /// <summary>
        /// Reuses tcIdentificacaoRps; null leaves RpsSubstituido out of the XML.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;
        /// <summary>
        /// MunicipioIncidencia has no counterpart in nfsetipos.tcDadosServico, so it is written
        /// only when this flag is set by hand.
        /// </summary>
        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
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
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        /// <summary>
        /// Country code of the address, a string with no counterpart in nfsetipos.tcEndereco.
        /// </summary>
        public string CodigoPais;
        public string Cep;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcContato
    {
        public string Telefone;
        public string Email;
    }

    /// <summary>
    /// Never sent: plugin_siam always leaves Intermediario empty.
    /// </summary>
    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcDadosIntermediario
    {
    }

    [XmlType(AnonymousType = true, Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    [XmlRoot(Namespace = "https://ws.imap.org.br/siam/nfse.xsd", IsNullable = false)]
    public partial class EnviarLoteRpsSincronoResposta
    {
        /// <summary>
        /// Typed object because of the choice mapping; with only ListaNfse mapped, Item is either
        /// an EnviarLoteRpsSincronoRespostaListaNfse or null when the reply has no ListaNfse. Reply
        /// elements without a member here, such as a message list, are skipped during
        /// deserialization.
        /// </summary>
        [XmlElement("ListaNfse", typeof(EnviarLoteRpsSincronoRespostaListaNfse))]
        public object Item;
    }

    [XmlType(AnonymousType = true, Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class EnviarLoteRpsSincronoRespostaListaNfse
    {
        /// <summary>
        /// Each CompNfse element becomes one array item, with no wrapping element.
        /// </summary>
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcCompNfse
    {
        public tcNfse Nfse;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcInfNfse
    {
        /// <summary>
        /// InfNfse children without a field here are skipped when the reply is read.
        /// </summary>
        public tcValoresNfse ValoresNfse;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        /// <summary>
        /// Reuses the request's declaration type for the declaration carried inside the NFS-e.
        /// </summary>
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcValoresNfse
    {
        /// <summary>
        /// Parsed with XML number rules, with a dot as the decimal separator whatever the culture.
        /// </summary>
        public decimal ValorLiquidoNfse;
    }

    [XmlType(Namespace = "https://ws.imap.org.br/siam/nfse.xsd")]
    public partial class tcIdentificacaoOrgaoGerador
    {
        /// <summary>
        /// An int, so an empty or non-numeric CodigoMunicipio in the reply makes deserialization
        /// throw.
        /// </summary>
        public int CodigoMunicipio;
        public string Uf;
    }
}
