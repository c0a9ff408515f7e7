/*
 * Classes that XmlSerializer maps to ABRASF request XML: public fields become child elements,
 * XmlAttribute fields become attributes, and every type sits in the ABRASF namespace. Program
 * fills the consulta wrappers by hand and reads a lot file into BeltaroEnviarLoteRpsEnvio, the one
 * class here marked XmlRoot. Value-type fields that are optional come paired with an XmlIgnore
 * Specified flag.
 */
using System;
using System.Xml.Serialization;

// ABRASF request types, in the style xsd.exe gives them, with the Beltaro wrappers that the
// program hands to each plug-in. Only the members that the plug-ins read are here.
namespace nfsetipos
{
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class BeltaroEnviarLoteRpsEnvio
    {
        /// <summary>
        /// Written as a nested EnviarLoteRpsEnvio element holding the ABRASF lot; the two arrays
        /// below sit beside it under the same root.
        /// </summary>
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        /// <summary>
        /// XmlElement on an array writes each item as a repeated element directly under the root,
        /// with no wrapping list element.
        /// </summary>
        [XmlElement("ComplementoRps")]
        public tcComplementoRps[] ComplementoRps;
        [XmlElement("ComplementoServicos")]
        public tcComplementoServicos[] ComplementoServicos;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcComplementoRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcComplementoServicos
    {
        public tcDadosServico Servico;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// QuantidadeRps is a separate number; nothing in these types ties it to the length of
        /// ListaRps.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// XmlArrayItem makes ListaRps one wrapping element with an Rps child per item. With
        /// IsNullable false, null items are left out instead of being written with xsi:nil.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
        /// <summary>
        /// Written as an attribute. An AssinaXML call with atributoId "Id" that signs this element
        /// would reference it as "#" plus this value, e.g. "#lote1".
        /// </summary>
        [XmlAttribute]
        public string Id;
        [XmlAttribute]
        public string versao;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcCpfCnpj
    {
        /// <summary>
        /// Choice element: Item is written as Cnpj or Cpf according to ItemElementName, and on
        /// reading ItemElementName is set from whichever of the two was found.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        /// <summary>
        /// Kept out of the XML; when never set it is Cnpj, the enum's first value (0).
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// IncludeInSchema false keeps the enum out of generated schemas; its member names must equal
    /// the element names given on Item.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd", IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        /// <summary>
        /// DataType "date" writes only the calendar date, as yyyy-MM-dd, and drops the time of day.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public sbyte RegimeEspecialTributacao;
        /// <summary>
        /// RegimeEspecialTributacao is written only while this flag is true, and deserializing sets
        /// the flag when the element is present. The other sbyte fields have no flag and are always
        /// written, as 0 when unset.
        /// </summary>
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        public sbyte Status;
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        public string ItemListaServico;
        public int CodigoCnae;
        /// <summary>
        /// The same optional pattern applies to CodigoCnae.
        /// </summary>
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        /// <summary>
        /// CodigoMunicipio has no Specified flag here, so it is always written, as 0 when unset.
        /// </summary>
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public string NumeroProcesso;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// ValorServicos is always written. Each other value below goes out only with its Specified
        /// flag set, so a value of 0 with the flag false is absent rather than written as 0.
        /// </summary>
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

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcIdentificacaoPrestador
    {
        /// <summary>
        /// Program leaves InscricaoMunicipal null, and XmlSerializer omits a null string field that
        /// is not marked IsNullable.
        /// </summary>
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        /// <summary>
        /// Unlike in tcDadosServico, the address's CodigoMunicipio is optional.
        /// </summary>
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        public string Cep;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class BeltaroConsultarLoteRpsEnvio
    {
        /// <summary>
        /// The wrapper adds one element level around the ABRASF consulta; Program fills its
        /// Prestador and Protocolo.
        /// </summary>
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class BeltaroConsultarNfseEnvio
    {
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class ConsultarNfseFaixaEnvioFaixa
    {
        /// <summary>
        /// The only member of the range that these types can carry.
        /// </summary>
        public string NumeroNfseInicial;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public partial class BeltaroCancelarNfseEnvio
    {
    }
}
