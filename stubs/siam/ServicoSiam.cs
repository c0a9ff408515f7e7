// Stand-in for the city's NFS-e SOAP service, which can't be had here: it is not the city's
// service. It answers on loopback the EnviarLoteRpsSincronoEnvio call that proxy_siam makes,
// checks each RPS's signature, issues the NFS-e of an accepted lot and remembers in memory, until
// it stops, which RPS it has issued. Start: mono servico_siam.exe <porta> <uf>
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace stub_siam
{
    public class ServicoSiam
    {
        private const string NAMESPACE = "https://ws.imap.org.br/siam/nfse.xsd";
        private const string TEMPURI = "http://tempuri.org/";
        private readonly HttpListener ouvinte = new HttpListener();
        private readonly string uf;
        private readonly HashSet<string> rpsEmitidos = new HashSet<string>();
        private int ultimaNfse;
        private int ultimoLote;

        public static void Main(string[] args)
        {
            ServicoSiam servico = new ServicoSiam(int.Parse(args[0]), args[1]);
            Console.WriteLine("Serviço SIAM de teste em http://127.0.0.1:" + args[0] + "/siam/Nfse.svc");
            servico.Atende();
        }

        public ServicoSiam(int porta, string uf)
        {
            this.uf = uf;
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            ouvinte.Start();
        }

        /// <summary>
        /// Answers one call after another, for as long as the process runs.
        /// </summary>
        public void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto = ouvinte.GetContext();
                XmlDocument envelope = new XmlDocument();
                envelope.Load(contexto.Request.InputStream);
                string resposta = Processa(envelope.GetElementsByTagName("xml", TEMPURI)[0].InnerText);
                envelope.LoadXml("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><EnviarLoteRpsSincronoEnvioResponse xmlns=\"" + TEMPURI +
                    "\"><EnviarLoteRpsSincronoEnvioResult><xmlString /></EnviarLoteRpsSincronoEnvioResult></EnviarLoteRpsSincronoEnvioResponse></s:Body></s:Envelope>");
                envelope.GetElementsByTagName("xmlString", TEMPURI)[0].InnerText = resposta;
                byte[] bytes = Encoding.UTF8.GetBytes(envelope.OuterXml);
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        /// <summary>
        /// The EnviarLoteRpsSincronoResposta of one lot: its messages when any RPS is refused, else
        /// a protocol and one NFS-e for each RPS.
        /// </summary>
        private string Processa(string xml)
        {
            XmlDocument lote = new XmlDocument();
            lote.PreserveWhitespace = true;
            lote.LoadXml(xml);
            XmlNamespaceManager ns = new XmlNamespaceManager(lote.NameTable);
            ns.AddNamespace("n", NAMESPACE);
            string cnpj = lote.SelectSingleNode("//n:LoteRps/n:CpfCnpj/*", ns).InnerText;
            XmlNodeList listaRps = lote.SelectNodes("//n:ListaRps/n:Rps", ns);
            XmlDocument resposta = new XmlDocument();
            XmlElement raiz = Elemento(resposta, "EnviarLoteRpsSincronoResposta", null);
            Elemento(raiz, "NumeroLote", lote.SelectSingleNode("//n:NumeroLote", ns).InnerText);
            Elemento(raiz, "DataRecebimento", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));

            XmlElement mensagens = resposta.CreateElement("ListaMensagemRetorno", NAMESPACE);
            List<string> chaves = new List<string>();
            foreach (XmlElement rps in listaRps)
            {
                XmlNode identificacao = rps.SelectSingleNode("n:InfDeclaracaoPrestacaoServico/n:Rps/n:IdentificacaoRps", ns);
                string descricao = "RPS " + identificacao["Numero", NAMESPACE].InnerText + " série " + identificacao["Serie", NAMESPACE].InnerText;
                XmlElement assinatura = rps["Signature", SignedXml.XmlDsigNamespaceUrl];
                if (assinatura != null)
                {
                    SignedXml verificador = new SignedXml(lote);
                    verificador.LoadXml(assinatura);
                    if (!verificador.CheckSignature())
                        Mensagem(mensagens, "E01", descricao + ": assinatura inválida");
                }
                string chave = cnpj + "." + descricao;
                if (rpsEmitidos.Contains(chave))
                    Mensagem(mensagens, "E02", descricao + " já foi emitido");
                chaves.Add(chave);
            }
            if (mensagens.HasChildNodes)
            {
                raiz.AppendChild(mensagens);
                return resposta.OuterXml;
            }

            rpsEmitidos.UnionWith(chaves);
            Elemento(raiz, "Protocolo", DateTime.Now.ToString("yyyyMMddHHmmss") + (++ultimoLote).ToString("D4"));
            XmlElement listaNfse = Elemento(raiz, "ListaNfse", null);
            foreach (XmlElement rps in listaRps)
            {
                XmlElement servico = (XmlElement)rps.SelectSingleNode("n:InfDeclaracaoPrestacaoServico/n:Servico", ns);
                XmlElement valores = servico["Valores", NAMESPACE];
                decimal liquido = Valor(valores, "ValorServicos");
                foreach (string retencao in new string[] { "ValorPis", "ValorCofins", "ValorInss", "ValorIr", "ValorCsll", "OutrasRetencoes", "DescontoIncondicionado", "DescontoCondicionado" })
                    liquido -= Valor(valores, retencao);
                if (servico["IssRetido", NAMESPACE].InnerText == "1")
                    liquido -= Valor(valores, "ValorIss");

                string numero = (++ultimaNfse).ToString();
                byte[] resumo = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(cnpj + numero + rps.OuterXml));
                XmlElement inf = Elemento(Elemento(Elemento(listaNfse, "CompNfse", null), "Nfse", null), "InfNfse", null);
                Elemento(inf, "Numero", numero);
                Elemento(inf, "CodigoVerificacao", BitConverter.ToString(resumo, 0, 4).Replace("-", ""));
                Elemento(inf, "DataEmissao", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
                Elemento(Elemento(inf, "ValoresNfse", null), "ValorLiquidoNfse", XmlConvert.ToString(liquido));
                XmlElement orgao = Elemento(inf, "OrgaoGerador", null);
                Elemento(orgao, "CodigoMunicipio", servico["CodigoMunicipio", NAMESPACE].InnerText);
                Elemento(orgao, "Uf", uf);
                XmlElement declaracao = Elemento(inf, "DeclaracaoPrestacaoServico", null);
                foreach (XmlNode filho in rps.ChildNodes)
                    declaracao.AppendChild(resposta.ImportNode(filho, true));
            }
            return resposta.OuterXml;
        }

        private static decimal Valor(XmlElement valores, string nome)
        {
            XmlElement valor = valores[nome, NAMESPACE];
            return valor == null ? 0 : XmlConvert.ToDecimal(valor.InnerText);
        }

        private static void Mensagem(XmlElement lista, string codigo, string texto)
        {
            XmlElement mensagem = Elemento(lista, "MensagemRetorno", null);
            Elemento(mensagem, "Codigo", codigo);
            Elemento(mensagem, "Mensagem", texto);
        }

        private static XmlElement Elemento(XmlNode pai, string nome, string texto)
        {
            XmlElement elemento = (pai.OwnerDocument ?? (XmlDocument)pai).CreateElement(nome, NAMESPACE);
            if (texto != null)
                elemento.InnerText = texto;
            pai.AppendChild(elemento);
            return elemento;
        }
    }
}
