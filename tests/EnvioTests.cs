/*
 * Exercises the plug-in's lot send and its three queries end to end against a ServicoSiam server
 * that each test starts on a free loopback port. Each test sends the lot from lote.xml through
 * Envia. It then checks the send reply, the files left in lotes/, or the replies of the queries,
 * and ConfereNfse compares the NFS-e content in those replies with the sent lot. The constructor
 * runs first: it picks the port, starts the server thread and clears lotes/, so file names and
 * repeat detection depend only on the current test.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using nfsecomum;
using nfsetipos;
using plugins;
using stub_siam;
using Xunit;

namespace tests
{
    /// <summary>
    /// The send and the queries, each test against its own stand-in of the city service on
    /// loopback and from an empty lotes/ folder.
    /// </summary>
    public class EnvioTests
    {
        /// <summary>
        /// Prefix of every file name checked in lotes/ and the provider identity sent in each
        /// query.
        /// </summary>
        private const string CNPJ = "11222333000181";
        private readonly IPluginSolucao plugin = new plugin_siam();
        private readonly string url;

        public EnvioTests()
        {
            // Binding to port 0 lets the system choose a free port. The listener is stopped at
            // once so ServicoSiam can bind that same port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            // The thread is a background thread, so the server loop does not keep the test process
            // alive after the run. "SP" is the value later asserted as <Uf>.
            new Thread(new ServicoSiam(porta, "SP").Atende) { IsBackground = true }.Start();
            url = "http://127.0.0.1:" + porta + "/siam/Nfse.svc";
            // xUnit builds a new instance for each test, so this runs before every test and
            // removes files left by earlier sends.
            if (Directory.Exists("lotes"))
                Directory.Delete("lotes", true);
        }

        /// <summary>
        /// Sends the lot signed with certificado.pfx. Returns the text of the first
        /// &lt;Protocolo&gt; in the reply, or an empty string when the reply has none.
        /// </summary>
        private string Envia()
        {
            string resposta = "";
            BeltaroEnviarLoteRpsEnvio lote = PluginTests.LeLote();
            // A description with characters that the query replies must escape.
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao += " & <urgente>";
            plugin.BeltaroEnviarLoteRps(lote, url, new X509Certificate2("certificado.pfx", "1234"), ref resposta);
            return Regex.Match(resposta, "<Protocolo>(.*)</Protocolo>").Groups[1].Value;
        }

        [Fact]
        public void LoteAceitoERecusadoQuandoRepetido()
        {
            // A first send is answered with an 18-digit protocol. The test expects the signed lot
            // stored under CNPJ.protocol, plus files named for RPS 12 series A and for number 1.
            string protocolo = Envia();
            Assert.Matches("^[0-9]{18}$", protocolo);
            Assert.Contains("<SignatureValue>", File.ReadAllText(Path.Combine("lotes", CNPJ + "." + protocolo)));
            Assert.True(File.Exists(Path.Combine("lotes", CNPJ + ".12.A")));
            Assert.True(File.Exists(Path.Combine("lotes", CNPJ + ".1")));

            // Sending the same lot again returns "A.12" instead of a numeric protocol. The reply
            // stored under that name carries Situacao 3 and the repeated-RPS message.
            Assert.Equal("A.12", Envia());
            string erro = File.ReadAllText(Path.Combine("lotes", CNPJ + ".A.12"));
            Assert.Contains("<Situacao>3</Situacao>", erro);
            Assert.Contains("<Mensagem>RPS 12 série A já foi emitido</Mensagem>", erro);
        }

        /// <summary>
        /// The first NFS-e that the stand-in issued for the lot, with the lot's own values.
        /// </summary>
        private static void ConfereNfse(string resposta, string protocolo)
        {
            // The verification code is read from the stored lot file, so the check holds for
            // whatever 8 hex digits the server generated. With no match, the expected text would
            // hold an empty code.
            string emitida = File.ReadAllText(Path.Combine("lotes", CNPJ + "." + protocolo));
            Assert.Contains("<Numero>1</Numero><CodigoVerificacao>" + Regex.Match(emitida, "<CodigoVerificacao>([0-9A-F]{8})<").Groups[1].Value + "</CodigoVerificacao>", resposta);
            // The net value is 913.50 for 1000.00 of services, both with a decimal point and two
            // places.
            Assert.Contains("<ValorLiquidoNfse>913.50</ValorLiquidoNfse>", resposta);
            Assert.Contains("<ValorServicos>1000.00</ValorServicos>", resposta);
            XmlDocument documento = new XmlDocument();
            // Parsing undoes XML escaping, so equality shows that & and < were escaped in the
            // reply and come back intact, with the line break kept.
            documento.LoadXml(resposta);
            Assert.Equal("Suporte técnico em informática\nManutenção do sistema de notas & <urgente>", documento.GetElementsByTagName("Discriminacao")[0].InnerText);
            Assert.Contains("<Uf>SP</Uf>", resposta);
        }

        [Fact]
        public void ConsultarLoteRps()
        {
            string protocolo = Envia(), aceito = "", recusado = "", desconhecido = "";
            // The second send stores the refusal under A.12, which the second query below reads.
            Envia();
            plugin.BeltaroConsultarLoteRps(ConsultaLote(protocolo), url, null, ref aceito);
            plugin.BeltaroConsultarLoteRps(ConsultaLote("A.12"), url, null, ref recusado);
            // A protocol with no file in lotes/ is refused with a message naming the missing file.
            plugin.BeltaroConsultarLoteRps(ConsultaLote("999"), url, null, ref desconhecido);
            // The accepted lot answers with Situacao 4 and the issued notes; the refused ones
            // answer with Situacao 3.
            Assert.StartsWith("<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse>", aceito);
            ConfereNfse(aceito, protocolo);
            Assert.StartsWith("<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao>", recusado);
            Assert.Contains("<Mensagem>RPS 12 série A já foi emitido</Mensagem>", recusado);
            Assert.Contains("<Situacao>3</Situacao>", desconhecido);
            Assert.Contains("<Mensagem>Arquivo " + CNPJ + ".999 não encontrado na pasta lotes!</Mensagem>", desconhecido);
        }

        /// <summary>
        /// Identifies the provider by CNPJ alone, the only Prestador field these queries set.
        /// </summary>
        private static tcIdentificacaoPrestador Prestador()
        {
            return new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = CNPJ } };
        }

        private static BeltaroConsultarLoteRpsEnvio ConsultaLote(string protocolo)
        {
            return new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = Prestador(), Protocolo = protocolo } };
        }

        [Fact]
        public void ConsultarNfseRps()
        {
            string protocolo = Envia();
            // The zero-padded number must find the same RPS as the plain one.
            foreach (string numero in new string[] { "12", "00012" })
            {
                BeltaroConsultarNfseRpsEnvio envio = new BeltaroConsultarNfseRpsEnvio { ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio() };
                envio.ConsultarNfseRpsEnvio.Prestador = Prestador();
                envio.ConsultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps { Numero = numero, Serie = "A" };
                string resposta = "";
                plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
                Assert.StartsWith("<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse>", resposta);
                ConfereNfse(resposta, protocolo);
            }
        }

        [Fact]
        public void ConsultarNfse()
        {
            string protocolo = Envia(), resposta = "";
            BeltaroConsultarNfseEnvio envio = new BeltaroConsultarNfseEnvio { ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio() };
            envio.ConsultarNfseFaixaEnvio.Prestador = Prestador();
            envio.ConsultarNfseFaixaEnvio.Faixa = new ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = "1" };
            // The values keep the decimal point on a Brazilian program's machine.
            CultureInfo cultura = Thread.CurrentThread.CurrentCulture;
            // pt-BR formats decimals with a comma, so the value assertions in ConfereNfse would
            // fail if the plug-in formatted values with the thread culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            try
            {
                plugin.BeltaroConsultarNfse(envio, url, null, ref resposta);
            }
            finally
            {
                // Restoring the culture in finally keeps a failing call from leaving pt-BR on the
                // test thread.
                Thread.CurrentThread.CurrentCulture = cultura;
            }
            Assert.StartsWith("<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse>", resposta);
            ConfereNfse(resposta, protocolo);
        }
    }
}
