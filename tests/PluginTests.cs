/*
 * Checks the plug-in's fixed answers and input validation without any server. It covers the
 * version and URLs, the error replies of operations the plug-in does not offer, and that an
 * invalid lot fails before sending. LeLote, which reads the example lot from lote.xml, is also how
 * EnvioTests builds every send.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

namespace tests
{
    public class PluginTests
    {
        private readonly IPluginSolucao plugin = new plugin_siam();

        /// <summary>
        /// The two-RPS lot of the example, as the program hands it to the plug-in.
        /// </summary>
        public static BeltaroEnviarLoteRpsEnvio LeLote()
        {
            // lote.xml is read from the working directory. A fresh object is deserialized on each
            // call, so callers may change it.
            using (StreamReader leitor = new StreamReader("lote.xml"))
                return (BeltaroEnviarLoteRpsEnvio)new XmlSerializer(typeof(BeltaroEnviarLoteRpsEnvio)).Deserialize(leitor);
        }

        [Fact]
        public void VersaoEUrls()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            // The production URL points to the WSDL, and the homologacao value holds a message
            // instead of a URL.
            Assert.Equal("3", versao);
            Assert.Equal("http://ws.imap.org.br/siam/Nfse.svc?singleWsdl", producao);
            Assert.Equal("SOLUCAO NAO POSSUI AMBIENTE DE HOMOLOGACAO", homologacao);
        }

        [Fact]
        public void OperacoesNaoOferecidas()
        {
            string sincrono = "", cancelar = "";
            // Both calls must return a response document carrying a "não implementada" message.
            // The test passes only if they return instead of throwing on the unreachable URL.
            plugin.BeltaroEnviarLoteRpsSincrono(LeLote(), "http://127.0.0.1:1/", null, 1, 0, ref sincrono);
            plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), "http://127.0.0.1:1/", null, ref cancelar);
            Assert.StartsWith("<EnviarLoteRpsSincronoResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>", sincrono);
            Assert.Contains("EnviarLoteRpsSincrono não implementada", sincrono);
            Assert.StartsWith("<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", cancelar);
            Assert.Contains("CancelarNfse não implementada", cancelar);
        }

        [Fact]
        public void LoteInvalidoNaoEEnviado()
        {
            BeltaroEnviarLoteRpsEnvio lote = LeLote();
            // An empty description must stop the lot. The exception has to name the field and come
            // from ValidaXML, and resposta must stay null.
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = "";
            string resposta = null;
            // Nothing listens on port 1: an attempt to send would fail with a WebException.
            Exception erro = Assert.ThrowsAny<Exception>(() => plugin.BeltaroEnviarLoteRps(lote, "http://127.0.0.1:1/", null, ref resposta));
            Assert.Contains("Discriminacao", erro.Message);
            Assert.Contains("ValidaXML", erro.StackTrace);
            Assert.Null(resposta);
        }
    }
}
