using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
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
        private const string CNPJ = "11222333000181";
        private readonly IPluginSolucao plugin = new plugin_siam();
        private readonly string url;

        public EnvioTests()
        {
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            new Thread(new ServicoSiam(porta, "SP").Atende) { IsBackground = true }.Start();
            url = "http://127.0.0.1:" + porta + "/siam/Nfse.svc";
            if (Directory.Exists("lotes"))
                Directory.Delete("lotes", true);
        }

        private string Envia()
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(PluginTests.LeLote(), url, new X509Certificate2("certificado.pfx", "1234"), ref resposta);
            return Regex.Match(resposta, "<Protocolo>(.*)</Protocolo>").Groups[1].Value;
        }

        [Fact]
        public void LoteAceitoERecusadoQuandoRepetido()
        {
            string protocolo = Envia();
            Assert.Matches("^[0-9]{18}$", protocolo);
            Assert.Contains("<SignatureValue>", File.ReadAllText(Path.Combine("lotes", CNPJ + "." + protocolo)));
            Assert.True(File.Exists(Path.Combine("lotes", CNPJ + ".12.A")));
            Assert.True(File.Exists(Path.Combine("lotes", CNPJ + ".1")));

            Assert.Equal("A.12", Envia());
            string erro = File.ReadAllText(Path.Combine("lotes", CNPJ + ".A.12"));
            Assert.Contains("<Situacao>3</Situacao>", erro);
            Assert.Contains("<Mensagem>RPS 12 série A já foi emitido</Mensagem>", erro);
        }
    }
}
