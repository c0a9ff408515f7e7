/*
 * Maps the command word in args[0] to one plug-in call. Each case builds its request in one of two
 * ways: LeLote deserializes a lot file, or the consulta wrappers are filled with a CNPJ through
 * Prestador. The request goes out with the chosen URL, and the plug-in writes its reply into
 * resposta. Any exception from reading, parsing or the call is printed and gives exit code 1. A
 * missing or unknown command prints the usage and gives 2, and success gives 0.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace example
{
    /// <summary>
    /// Does the NFS-e program's part, and no more: builds the request from the arguments or from
    /// an ABRASF lot file, calls plugin_siam through IPluginSolucao and prints its reply. lotes/
    /// and nfse.log are written in the working folder.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            IPluginSolucao plugin = new plugins.plugin_siam();
            string producao = "", homologacao = "", resposta = "";
            // RetornaURLs has to run before the URL is chosen, because producao is the fallback
            // below; homologacao is used only by the urls command.
            plugin.RetornaURLs(ref producao, ref homologacao);
            // An empty SIAM_URL still wins over producao, since ?? replaces only null.
            string url = Environment.GetEnvironmentVariable("SIAM_URL") ?? producao;
            try
            {
                // With no arguments the switch gets "" and falls to the usage text. A missing
                // later argument, e.g. enviar with no file name, raises IndexOutOfRangeException,
                // which the catch turns into exit code 1.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "versao":
                        plugin.Versao(ref resposta);
                        break;
                    case "urls":
                        resposta = producao + Environment.NewLine + homologacao;
                        break;
                    case "enviar":
                        // The certificate is loaded only when both the .pfx path and its password
                        // are given, four or more arguments. With three, the lot goes out with a
                        // null certificate.
                        X509Certificate2 certificado = args.Length > 3 ? new X509Certificate2(args[2], args[3]) : null;
                        plugin.BeltaroEnviarLoteRps(LeLote(args[1]), url, certificado, ref resposta);
                        break;
                    case "consultarlote":
                        BeltaroConsultarLoteRpsEnvio lote = new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio() };
                        lote.ConsultarLoteRpsEnvio.Prestador = Prestador(args[1]);
                        lote.ConsultarLoteRpsEnvio.Protocolo = args[2];
                        plugin.BeltaroConsultarLoteRps(lote, url, null, ref resposta);
                        break;
                    case "consultarrps":
                        BeltaroConsultarNfseRpsEnvio rps = new BeltaroConsultarNfseRpsEnvio { ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio() };
                        rps.ConsultarNfseRpsEnvio.Prestador = Prestador(args[1]);
                        // Tipo is fixed at 1; only the number and the series come from the command
                        // line.
                        rps.ConsultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps { Numero = args[2], Serie = args[3], Tipo = 1 };
                        plugin.BeltaroConsultarNfseRps(rps, url, null, ref resposta);
                        break;
                    case "consultarnfse":
                        BeltaroConsultarNfseEnvio nfse = new BeltaroConsultarNfseEnvio { ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio() };
                        nfse.ConsultarNfseFaixaEnvio.Prestador = Prestador(args[1]);
                        // Only the start of the range is filled, from the second argument.
                        nfse.ConsultarNfseFaixaEnvio.Faixa = new ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = args[2] };
                        plugin.BeltaroConsultarNfse(nfse, url, null, ref resposta);
                        break;
                    case "enviarsincrono":
                        plugin.BeltaroEnviarLoteRpsSincrono(LeLote(args[1]), url, null, 1, 0, ref resposta);
                        break;
                    case "cancelar":
                        // The cancel request carries no data, since BeltaroCancelarNfseEnvio
                        // declares no members.
                        plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), url, null, ref resposta);
                        break;
                    default:
                        Console.WriteLine("uso: example versao | urls | enviar <lote.xml> [certificado.pfx senha] | consultarlote <cnpj> <protocolo> |");
                        Console.WriteLine("     consultarrps <cnpj> <numero> <serie> | consultarnfse <cnpj> <numero> | enviarsincrono <lote.xml> | cancelar");
                        return 2;
                }
            }
            catch (Exception erro)
            {
                Console.WriteLine("Erro: " + erro.Message);
                return 1;
            }
            // Reached only by a case that broke out of the switch; resposta is printed as the
            // plug-in left it, still empty if it wrote nothing.
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// The root element must be BeltaroEnviarLoteRpsEnvio in the ABRASF namespace, or
        /// XmlSerializer throws InvalidOperationException, which Main reports. The using closes the
        /// file on both paths.
        /// </summary>
        private static BeltaroEnviarLoteRpsEnvio LeLote(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
                return (BeltaroEnviarLoteRpsEnvio)new XmlSerializer(typeof(BeltaroEnviarLoteRpsEnvio)).Deserialize(leitor);
        }

        /// <summary>
        /// Setting ItemElementName to Cnpj makes the serializer write the value as a Cnpj element
        /// rather than Cpf; the digits are passed on unchecked.
        /// </summary>
        private static tcIdentificacaoPrestador Prestador(string cnpj)
        {
            return new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { ItemElementName = ItemChoiceType.Cnpj, Item = cnpj } };
        }
    }
}
