/*
 * Bridges ABRASF-style requests (the nfsetipos types) to the SIAM web service, which is called
 * only to send a lot. BeltaroEnviarLoteRps copies the lot into the SIAM schema, serializes and
 * optionally signs it, switches the outgoing namespace, sends it and rebuilds an ABRASF-style
 * reply. At send time it saves the outcome as files in the "lotes" folder, under keys built from
 * the CNPJ with the protocol, the RPS number and series, or the NFS-e number. The three consult
 * methods rebuild their replies from those files, so they return error 99 until a matching send
 * has run. The synchronous-send and cancel operations return a not-implemented answer.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Web.Services.Protocols;
using nfsecomum;
using nfse_siam;
using proxy_siam;
using System.Text;

namespace plugins
{
    public class plugin_siam : IPluginSolucao
    {
        /// <summary>
        /// Returned by Versao to the host; VERSAO is only written into log lines.
        /// </summary>
        private const string VERSAONOVA = "3";
        private const string VERSAO = "v3 07/07/2017";
        /// <summary>
        /// Used twice: as the xmlns put into the outgoing string, and as the namespace handed to
        /// the schema validator.
        /// </summary>
        private const string NAMESPACE = "https://ws.imap.org.br/siam/nfse.xsd";
        private const string CABECALHO = "<cabecalho xmlns=\"https://ws.imap.org.br/siam/nfse.xsd\" versao=\"1.00\"><versaoDados>1.00</versaoDados></cabecalho>";

        /// <summary>
        /// Reports VERSAONOVA through the ref parameter and returns nothing.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Production gets a fixed WSDL address; homologation gets a plain-text notice that no test
        /// environment exists, so a caller must not treat it as a URL.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = @"http://ws.imap.org.br/siam/Nfse.svc?singleWsdl";
            homologacao = "SOLUCAO NAO POSSUI AMBIENTE DE HOMOLOGACAO";
        }

        /// <summary>
        /// Installed as the process-wide ServicePointManager callback in BeltaroEnviarLoteRps, so
        /// it judges every HTTPS server certificate in the process from then on, not just SIAM's.
        /// It logs the subject and accepts only when SslPolicyErrors is None.
        /// </summary>
        private static bool ValidaCertificado(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// On success the reply comes from the service's Protocolo and three lookup files are
        /// written. On failure the service messages become an error file keyed by a made-up
        /// "Serie.Numero" protocol. In both cases resposta is an ABRASF EnviarLoteRpsResposta built
        /// from request data.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_siam BeltaroEnviarLoteRps " + VERSAO);
            EnviarLoteRpsSincronoEnvio enviosiam = ConverteEnviarLoteRpsEnvio(envio);
            // The 512000 is only the starting capacity; the stream grows, and Length counts just
            // the bytes the serializer wrote.
            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializer = new XmlSerializer(typeof(EnviarLoteRpsSincronoEnvio));
            serializer.Serialize(stream, enviosiam);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);
            // The bytes are decoded as UTF-8 and reparsed into a DOM because the signer works on
            // an XmlDocument passed by ref.
            string xml = System.Text.Encoding.UTF8.GetString(buffer);
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            System.Xml.XmlDocument xmlenvio = new XmlDocument();
            xmlenvio.LoadXml(xml);
            // Without a certificate the XML is sent unsigned. The later https branch still calls
            // ClientCertificates.Add with the same variable.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xmlenvio);
            }
            // OuterXml is taken from the signed DOM, so the signature elements are part of the
            // string that is sent.
            xml = xmlenvio.OuterXml;
            // Only the outgoing string gets the city namespace. xmlenvio keeps the namespace
            // it was serialized with, and the swap happens after signing, so the signature is
            // computed over the document before the change.
            xml = xml.Replace("xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "xmlns=\"" + NAMESPACE + "\"");
            Log.WriteLine("ENVIO assinado e com o xmlns alterado\r\n" + xml);
            // The validator gets the DOM, which still has the namespace it was serialized with,
            // not the string that goes out.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_siam.xsd", xmlenvio);

            BasicHttpsBinding_INfse proxysiam = new BasicHttpsBinding_INfse();
            proxysiam.Url = url;
            // A client certificate is attached only when the URL scheme is https. An http URL,
            // such as the production address from RetornaURLs, sends none.
            if (url.StartsWith("https"))
            {
                proxysiam.ClientCertificates.Add(certificado);
            }

            // This is set before the call so it is in place when the HTTPS handshake happens
            // inside EnviarLoteRpsSincronoEnvio.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            // The proxy sends the XML as a string and wraps the reply; its xmlString is parsed
            // below.
            XMLMessage ret = proxysiam.EnviarLoteRpsSincronoEnvio(xml);
            string respostaxml = ret.xmlString;
            Log.WriteLine("RESPOSTA\r\n" + respostaxml);
            System.Xml.XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(respostaxml);
            string respostamensagem = "";
            // Success is decided only by whether a Protocolo element exists anywhere in the reply,
            // in any namespace ("*").
            XmlNodeList protocolo = xmldoc.GetElementsByTagName("Protocolo", "*");
            if (protocolo != null && protocolo.Count > 0)
            {
                Log.WriteLine("Nota efetivada");
                GravaArquivosConsulta(xmldoc, envio);
                // NumeroLote comes from the request and Protocolo from the reply. DataRecebimento
                // is the first RPS's DataEmissao, not the time the service answered.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote +
                    "</NumeroLote><DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") +
                    "</DataRecebimento><Protocolo>" + protocolo[0].InnerText +
                    "</Protocolo></EnviarLoteRpsResposta>";
            }
            else
            {
                Log.WriteLine("Nota com erros");
                XmlNodeList mensagemlista = xmldoc.GetElementsByTagName("Mensagem", "*");
                // The count and first message are logged before the null check below. An empty
                // list logs "0|".
                Log.WriteLine("Lista erros : " + mensagemlista.Count + "|" + (mensagemlista.Count > 0 ? mensagemlista[0].InnerText : ""));
                if (mensagemlista != null && mensagemlista.Count > 0)
                {
                    for (int i = 0; i < mensagemlista.Count; i++)
                    {
                        XmlNode n = mensagemlista[i];
                        Log.WriteLine("erro: " + n.InnerText);
                        // SecurityElement.Escape turns <, >, &, " and ' into entities, so a
                        // service message cannot break the XML built around it.
                        string erromsg = System.Security.SecurityElement.Escape(n.InnerText);
                        // Every service message is reported with the fixed code E99, since only
                        // the reply text is passed through, escaped for the XML.
                        respostamensagem += "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + erromsg + "</Mensagem></MensagemRetorno>";
                    }
                }
                // The made-up protocol takes its value from the first ComplementoRps. For example,
                // Serie "A" and Numero "15" give "A.15". The dot is what later sends
                // BeltaroConsultarLoteRps to the error file and not to the success file.
                string protocolotxt = envio.ComplementoRps[0].IdentificacaoRps.Serie + "." + envio.ComplementoRps[0].IdentificacaoRps.Numero;
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote +
                    "</NumeroLote><DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") +
                    "</DataRecebimento><Protocolo>" + protocolotxt +
                    "</Protocolo></EnviarLoteRpsResposta>";
                // The Situacao 3 error reply is stored whole and returned as-is by a later lot
                // consult.
                string txt = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>" + respostamensagem + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                // The key is CNPJ.Serie.Numero, which is the same key BeltaroConsultarLoteRps
                // rebuilds from Prestador CNPJ + "." + Protocolo when it reads the file.
                string chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + protocolotxt;
                GravaRetornoConsultarLote(txt, chave);
            }
        }

        /// <summary>
        /// Only logs and returns the not-implemented reply; no request is sent.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_siam BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_siam BeltaroConsultarLoteRps " + VERSAO);
            // A protocol without a dot is a real one from the service, and its file has the
            // seven-line layout written by GravaArquivosConsulta. A dotted one, like "A.15", was
            // made up on failure, and its file holds a single ready-made error reply.
            if (!envio.ConsultarLoteRpsEnvio.Protocolo.Contains("."))
            {
                string chave = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;
                resposta = ConverteConsultarResposta("ConsultarLoteRpsResposta", chave);
            }
            else
            {
                // Example: CNPJ "123" with protocol "A.15" reads the file "lotes/123.A.15".
                resposta = LeArquivoConsultarLoteRpsResposta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, envio.ConsultarLoteRpsEnvio.Protocolo);
            }
        }

        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_siam BeltaroConsultarNfseRps " + VERSAO);
            // long.Parse strips leading zeros to match how GravaArquivosConsulta stored the
            // number; "007" becomes "7". A non-numeric number throws here, before
            // ConverteConsultarResposta and its try are reached.
            string chave = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + long.Parse(envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero).ToString() + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            resposta = ConverteConsultarResposta("ConsultarNfseRpsResposta", chave);
        }

        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_siam BeltaroConsultarNfse " + VERSAO);
            // A trimmed start number longer than 11 characters loses its first four characters.
            // For example, "201700000123" (12 characters) becomes "00000123". Shorter numbers pass
            // unchanged.
            string inicial = (envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Trim().Length > 11 ? envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Substring(4) : envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial);
            // int.Parse drops leading zeros, so "00000123" becomes the key "CNPJ.123". A value
            // above int.MaxValue or a non-numeric value throws outside any try.
            string chave = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + int.Parse(inicial).ToString();
            resposta = ConverteConsultarResposta("ConsultarNfseFaixaResposta", chave);
        }

        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_siam BeltaroCancelarNfse " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }

        /// <summary>
        /// Writes three files with the same content under three keys, one for each consult method:
        /// lot protocol, RPS number and series, and NFS-e number. Only the first RPS of the lot is
        /// recorded. The caller has already checked that a Protocolo element exists.
        /// </summary>
        private void GravaArquivosConsulta(System.Xml.XmlDocument doc, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            XmlNodeList lista;

            lista = doc.GetElementsByTagName("Protocolo", "*");
            string protocolo = lista[0].InnerText;
            // Parsing as long strips leading zeros, so RPS "00012" is stored under "12". The
            // ConsultarNfseRps key parses the caller's number the same way.
            string rpsnumero = long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString();
            string rpsserie = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
            // GetElementsByTagName returns elements in document order, so this takes the first
            // element named Numero in any namespace. A reply with no Numero or CodigoVerificacao
            // gives a null node, and reading InnerText throws.
            lista = doc.GetElementsByTagName("Numero", "*");
            string nfsenumero = lista[0].InnerText;
            lista = doc.GetElementsByTagName("CodigoVerificacao", "*");
            string nfsecodigo = lista[0].InnerText;
            string chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + protocolo;
            // The local time of saving is written as the receipt date. ConverteConsultarResposta
            // later uses it as the NFS-e DataEmissao.
            System.DateTime auxdata = DateTime.Now;
            Log.WriteLine("gravação de arquivos");

            // Gravar arquivo de retorno para chamada futura do ConsultarLoteRpsResposta
            // A chave do arquivo será o CNPJ + "." + PROTOCOLO, ambos retornados pelo provedor.
            // Como os protocolos alguns retornam a mesma string sempre, é necessário concatenar com CNPJ para não sobrepor arquivos
            System.IO.StreamWriter sw = new System.IO.StreamWriter(CaminhoLote(chave.Replace("/","_")));
            // The line order here must match the seven ReadLine calls in
            // ConverteConsultarResposta: RPS number, series, type, emission date, receipt date,
            // NFS-e number and verification code, then the reply XML.
            sw.WriteLine(rpsnumero);
            sw.WriteLine(rpsserie);
            sw.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
            sw.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
            sw.WriteLine(auxdata.ToString("yyyy-MM-ddTHH:mm:ss"));
            sw.WriteLine(nfsenumero);
            sw.WriteLine(nfsecodigo);
            // The reply is read back to the end of the file, so an XML that spans several lines
            // is read whole.
            sw.WriteLine(doc.InnerXml);
            sw.Close();
            Log.WriteLine("arquivo 1 gravado com sucesso");

            // Gravar arquivo de retorno para chamada futura do ConsultarNfseRpsResposta
            // A chave será o formato CNPJ.NUMERORPS.SERIERPS
            chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + rpsnumero + "." + rpsserie;
            // The key has the form CNPJ.number.series. For example, RPS "00012" series "A" becomes
            // "CNPJ.12.A", the same key BeltaroConsultarNfseRps builds.
            sw = new System.IO.StreamWriter(CaminhoLote(chave));
            sw.WriteLine(rpsnumero);
            sw.WriteLine(rpsserie);
            sw.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
            sw.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
            sw.WriteLine(auxdata.ToString("yyyy-MM-ddTHH:mm:ss"));
            sw.WriteLine(nfsenumero);
            sw.WriteLine(nfsecodigo);
            sw.WriteLine(doc.InnerXml);
            sw.Close();
            Log.WriteLine("arquivo 2 gravado com sucesso");

            // Gravar arquivo de retorno para chamada futura do ConsultarNfseFaixaResposta
            chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + nfsenumero;
            // The NFS-e number is used exactly as it appears in the reply, with no parsing or
            // replacement.
            sw = new System.IO.StreamWriter(CaminhoLote(chave));
            sw.WriteLine(rpsnumero);
            sw.WriteLine(rpsserie);
            sw.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
            sw.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
            sw.WriteLine(auxdata.ToString("yyyy-MM-ddTHH:mm:ss"));
            sw.WriteLine(nfsenumero);
            sw.WriteLine(nfsecodigo);
            sw.WriteLine(doc.InnerXml);
            sw.Close();
            Log.WriteLine("arquivo 3 gravado com sucesso");
        }

        /// <summary>
        /// StreamWriter(string) creates or overwrites the file, so sending the same failing RPS
        /// again replaces the earlier error reply.
        /// </summary>
        private void GravaRetornoConsultarLote(string resposta, string chave)
        {
            System.IO.StreamWriter sw = new System.IO.StreamWriter(CaminhoLote(chave));
            sw.WriteLine(resposta);
            sw.Close();
        }

        /// <summary>
        /// Resolves a key to a full path and refuses any path that escapes the lotes folder. The
        /// trailing separator means a sibling such as "lotesX" does not pass the prefix test, and a
        /// key like "..\x" throws ArgumentException. The folder is created here, before any file
        /// in it is written.
        /// </summary>
        private static string CaminhoLote(string chave)
        {
            // "lotes" is relative, so it resolves against the process's current directory at each
            // call.
            if (!System.IO.Directory.Exists("lotes"))
                System.IO.Directory.CreateDirectory("lotes");
            string pasta = System.IO.Path.GetFullPath("lotes").TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string caminho = System.IO.Path.GetFullPath(System.IO.Path.Combine("lotes", chave));
            if (!caminho.StartsWith(pasta, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Chave de arquivo inválida: " + chave);
            return caminho;
        }

        /// <summary>
        /// Only the first line is returned. That line holds the whole reply written by
        /// GravaRetornoConsultarLote, provided the text had no line breaks. Any failure, such as a
        /// missing file or a key rejected by CaminhoLote, produces the error 99 reply with the key
        /// in the message.
        /// </summary>
        private string LeArquivoConsultarLoteRpsResposta(string cnpj, string protocolo)
        {
            string chave = cnpj + "." + protocolo;
            string resposta = "";
            try
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(CaminhoLote(chave));
                resposta = sr.ReadLine();
                sr.Close();
                return resposta;
            }
            catch
            {
                resposta = @"<ConsultarLoteRpsResposta xmlns=""http://www.abrasf.org.br/nfse.xsd""><Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Arquivo " + chave + " não encontrado na pasta lotes!</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
            return resposta;
        }

        /// <summary>
        /// Copies field by field from the ABRASF types into the SIAM types. Optional values keep
        /// their *Specified flags, so the serializer leaves out the same elements the source left
        /// out.
        /// </summary>
        public nfse_siam.EnviarLoteRpsSincronoEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            EnviarLoteRpsSincronoEnvio dest = new EnviarLoteRpsSincronoEnvio();
            dest.LoteRps = new tcLoteRps();
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.versao = orig.EnviarLoteRpsEnvio.LoteRps.versao;
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new tcCpfCnpj();
            // Any value other than Cpf, including an unexpected one, is mapped to Cnpj.
            dest.LoteRps.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? nfse_siam.ItemChoiceType.Cpf : nfse_siam.ItemChoiceType.Cnpj);
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // The array is sized by QuantidadeRps, not by the source list. A count larger than
            // ListaRps throws on indexing, and a smaller one silently leaves the extra RPS out.
            dest.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            for (int loop = 0; loop < dest.LoteRps.QuantidadeRps; loop++)
            {
                dest.LoteRps.ListaRps[loop] = new tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[loop].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                tcInfDeclaracaoPrestacaoServico destinf = dest.LoteRps.ListaRps[loop].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico originf = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[loop].InfDeclaracaoPrestacaoServico;
                destinf.Rps = new tcInfRps();
                tcInfRps destrps = destinf.Rps;
                nfsetipos.tcInfRps origrps = originf.Rps;
                destinf.Competencia = originf.Competencia;
                destinf.Servico = new tcDadosServico();
                tcDadosServico destserv = destinf.Servico;
                nfsetipos.tcDadosServico origserv = originf.Servico;
                destrps.Id = origrps.Id;
                destinf.Id = originf.Id;
                destrps.IdentificacaoRps = new tcIdentificacaoRps();
                destrps.IdentificacaoRps.Numero = origrps.IdentificacaoRps.Numero;
                destrps.IdentificacaoRps.Serie = origrps.IdentificacaoRps.Serie;
                destrps.IdentificacaoRps.Tipo = origrps.IdentificacaoRps.Tipo;
                destrps.DataEmissao = origrps.DataEmissao;
                destrps.Status = origrps.Status;
                // The substituted RPS is never copied and is set to null explicitly.
                destrps.RpsSubstituido = null;
                destinf.RegimeEspecialTributacaoSpecified = originf.RegimeEspecialTributacaoSpecified;
                destinf.RegimeEspecialTributacao = originf.RegimeEspecialTributacao;
                destinf.OptanteSimplesNacional = originf.OptanteSimplesNacional;
                destinf.IncentivoFiscal = originf.IncentivoFiscal;
                destserv.Valores = new tcValoresDeclaracaoServico();
                tcValoresDeclaracaoServico destval = destserv.Valores;
                nfsetipos.tcValoresDeclaracaoServico origval = origserv.Valores;
                destval.ValorServicos = origval.ValorServicos;
                destval.ValorDeducoes = origval.ValorDeducoes;
                destval.ValorDeducoesSpecified = origval.ValorDeducoesSpecified;
                destval.ValorPis = origval.ValorPis;
                destval.ValorPisSpecified = origval.ValorPisSpecified;
                destval.ValorCofins = origval.ValorCofins;
                destval.ValorCofinsSpecified = origval.ValorCofinsSpecified;
                destval.ValorInss = origval.ValorInss;
                destval.ValorInssSpecified = origval.ValorInssSpecified;
                destval.ValorIr = origval.ValorIr;
                destval.ValorIrSpecified = origval.ValorIrSpecified;
                destval.ValorCsll = origval.ValorCsll;
                destval.ValorCsllSpecified = origval.ValorCsllSpecified;
                destval.OutrasRetencoes = origval.OutrasRetencoes;
                destval.OutrasRetencoesSpecified = origval.OutrasRetencoesSpecified;
                destval.ValorIss = origval.ValorIss;
                destval.ValorIssSpecified = origval.ValorIssSpecified;
                destval.Aliquota = origval.Aliquota;
                destval.AliquotaSpecified = origval.AliquotaSpecified;
                destval.DescontoIncondicionado = origval.DescontoIncondicionado;
                destval.DescontoIncondicionadoSpecified = origval.DescontoIncondicionadoSpecified;
                destval.DescontoCondicionado = origval.DescontoCondicionado;
                destval.DescontoCondicionadoSpecified = origval.DescontoCondicionadoSpecified;
                destserv.IssRetido = origserv.IssRetido;
                destserv.ResponsavelRetencao = origserv.ResponsavelRetencao;
                destserv.ItemListaServico = origserv.ItemListaServico;
                destserv.CodigoCnaeSpecified = origserv.CodigoCnaeSpecified;
                destserv.CodigoCnae = origserv.CodigoCnae;
                destserv.CodigoTributacaoMunicipio = origserv.CodigoTributacaoMunicipio;
                destserv.Discriminacao = origserv.Discriminacao;
                destserv.CodigoMunicipio = origserv.CodigoMunicipio;
                destserv.CodigoPais = origserv.CodigoPais;
                destserv.ExigibilidadeISS = origserv.ExigibilidadeISS;
                // MunicipioIncidencia is always marked as present and always filled from the
                // service's CodigoMunicipio, whatever the source held for it.
                destserv.MunicipioIncidenciaSpecified = true;
                destserv.MunicipioIncidencia = origserv.CodigoMunicipio;
                destserv.NumeroProcesso = origserv.NumeroProcesso;

                destinf.Prestador = new tcIdentificacaoPrestador();
                destinf.Prestador.CpfCnpj = new tcCpfCnpj();
                destinf.Prestador.CpfCnpj.ItemElementName = (originf.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? nfse_siam.ItemChoiceType.Cpf : nfse_siam.ItemChoiceType.Cnpj);
                destinf.Prestador.CpfCnpj.Item = originf.Prestador.CpfCnpj.Item;
                destinf.Prestador.InscricaoMunicipal = originf.Prestador.InscricaoMunicipal;

                // The Tomador object is created even when the source has none, so an empty Tomador
                // element is serialized in that case.
                destinf.Tomador = new tcDadosTomador();
                if (originf.Tomador != null)
                {
                    tcDadosTomador desttom = destinf.Tomador;
                    nfsetipos.tcDadosTomador origtom = originf.Tomador;
                    if (origtom.IdentificacaoTomador != null)
                    {
                        desttom.IdentificacaoTomador = new tcIdentificacaoTomador();
                        if (origtom.IdentificacaoTomador.CpfCnpj != null)
                        {
                            desttom.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                            desttom.IdentificacaoTomador.CpfCnpj.ItemElementName = (origtom.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? nfse_siam.ItemChoiceType.Cpf : nfse_siam.ItemChoiceType.Cnpj);
                            desttom.IdentificacaoTomador.CpfCnpj.Item = origtom.IdentificacaoTomador.CpfCnpj.Item; 
                        }
                        desttom.IdentificacaoTomador.InscricaoMunicipal = origtom.IdentificacaoTomador.InscricaoMunicipal; 
                    }
                    desttom.RazaoSocial = origtom.RazaoSocial;
                    // Only when ExigibilidadeISS is 4 does the service country come from
                    // ComplementoServicos; otherwise the source CodigoPais set earlier stays.
                    if (origserv.ExigibilidadeISS == 4)
                    {
                        if (orig.ComplementoServicos[loop].Servico.CodigoPais != null)
                            destserv.CodigoPais = orig.ComplementoServicos[loop].Servico.CodigoPais;
                    }
                    if (origtom.Endereco != null)
                    {
                        desttom.Endereco = new tcEndereco();
                        desttom.Endereco.Endereco = origtom.Endereco.Endereco;
                        desttom.Endereco.Numero = origtom.Endereco.Numero;
                        desttom.Endereco.Complemento = origtom.Endereco.Complemento;
                        desttom.Endereco.Bairro = origtom.Endereco.Bairro;
                        desttom.Endereco.CodigoMunicipioSpecified = origtom.Endereco.CodigoMunicipioSpecified;
                        desttom.Endereco.CodigoMunicipio = origtom.Endereco.CodigoMunicipio;
                        desttom.Endereco.Uf = origtom.Endereco.Uf;
                        // ComplementoServicos is indexed here whenever the tomador has an address,
                        // so it needs an entry for each RPS index. A null country falls back to
                        // "1058".
                        if (orig.ComplementoServicos[loop].Servico.CodigoPais != null)
                        {
                            desttom.Endereco.CodigoPais = orig.ComplementoServicos[loop].Servico.CodigoPais;
                        }
                        else
                        {
                            desttom.Endereco.CodigoPais = "1058";
                        }
                        desttom.Endereco.Cep = origtom.Endereco.Cep; 
                    }
                    if (origtom.Contato != null)
                    {
                        desttom.Contato = new tcContato();
                        desttom.Contato.Telefone = origtom.Contato.Telefone;
                        desttom.Contato.Email = origtom.Contato.Email; 
                    }
                }
                // The intermediary is never copied and is set to null explicitly.
                destinf.Intermediario = null;
            }

            return dest;
        }

        /// <summary>
        /// Builds a consult reply of type tagConsultar from a file written by
        /// GravaArquivosConsulta. The first seven lines give the identifiers; the rest is the
        /// stored service reply, deserialized to fill values from its first CompNfse. If that XML
        /// cannot be read, placeholders are used, and only a failure to open or read the file turns
        /// the result into the error 99 reply.
        /// </summary>
        public string ConverteConsultarResposta(string tagConsultar, string chave)
        {
            string resposta = "";
            try
            {
                // The "/" replacement matches the one used for the lot-protocol file when it was
                // written.
                System.IO.StreamReader sr = new System.IO.StreamReader(CaminhoLote(chave.Replace("/","_")));
                string auxnumero = sr.ReadLine();
                string auxserie = sr.ReadLine();
                string auxtipo = sr.ReadLine();
                string auxdataemissao = sr.ReadLine();
                string auxdatarecebimento = sr.ReadLine();
                string auxnumerocomp = sr.ReadLine();
                string auxcodigoverificacao = sr.ReadLine();
                string auxvalorliquido = "";
                string auxcodigomunicipio = "";
                string auxuf = "";
                string auxcompetencia = "";
                string auxvalorservicos = "";
                string auxissretido = "";
                string auxitemlistaservico = "";
                string auxdiscriminacao = "";
                string auxmunicipioincidencia = "";
                string auxexigibilidadeiss = "";
                string auxsimplesnacional = "";
                string auxincentivofiscal = "";
                // This inner try catches any deserialize, cast or null-path failure. The seven
                // header lines still produce a reply, using the placeholder values below.
                try
                {
                    string lotexml = sr.ReadToEnd();
                    System.IO.Stream stream = new System.IO.MemoryStream(512000);
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(lotexml);
                    stream.Write(buffer, 0, buffer.Length);
                    stream.Seek(0, SeekOrigin.Begin);
                    System.Xml.Serialization.XmlSerializer serializer = new XmlSerializer(typeof(EnviarLoteRpsSincronoResposta));
                    EnviarLoteRpsSincronoResposta objetolote = (nfse_siam.EnviarLoteRpsSincronoResposta)serializer.Deserialize(stream);
                    // The cast fails if the service reply held something other than a ListaNfse,
                    // for example a list of error messages, and the fallback values are used.
                    EnviarLoteRpsSincronoRespostaListaNfse nfse = (EnviarLoteRpsSincronoRespostaListaNfse)objetolote.Item;

                    // InvariantCulture keeps a "." decimal separator whatever the machine's
                    // culture is.
                    auxvalorliquido = nfse.CompNfse[0].Nfse.InfNfse.ValoresNfse.ValorLiquidoNfse.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    auxcodigomunicipio = nfse.CompNfse[0].Nfse.InfNfse.OrgaoGerador.CodigoMunicipio.ToString();
                    auxuf = nfse.CompNfse[0].Nfse.InfNfse.OrgaoGerador.Uf;
                    auxcompetencia = nfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia.ToString("yyyy-MM-ddTHH:mm:ss");
                    auxvalorservicos = nfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    auxissretido = nfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.IssRetido.ToString();
                    auxitemlistaservico = nfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.ItemListaServico;
                    auxdiscriminacao = nfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Discriminacao;
                    auxmunicipioincidencia = nfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio.ToString();
                    auxexigibilidadeiss = nfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS.ToString();
                    auxsimplesnacional = nfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional.ToString();
                    auxincentivofiscal = nfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal.ToString();
                }
                catch
                {
                    auxvalorliquido = "0.00";
                    auxcodigomunicipio = "1234567";
                    auxuf = "XX";
                    // Without the stored XML, the accrual date falls back to the RPS emission date
                    // read from the file header.
                    auxcompetencia = auxdataemissao;
                    auxvalorservicos = "0.00";
                    auxissretido = "2";
                    auxitemlistaservico = "X";
                    auxdiscriminacao = "X";
                    auxmunicipioincidencia = "1234567";
                    auxexigibilidadeiss = "2";
                    auxsimplesnacional = "2";
                    auxincentivofiscal = "2";
                }
                sr.Close();
                resposta = "<" + tagConsultar + " xmlns=\"http://www.abrasf.org.br/nfse.xsd\">";
                // Only the lot consult carries a Situacao, and a success reply gives 4.
                if (tagConsultar.Equals("ConsultarLoteRpsResposta"))
                {
                    resposta += "<Situacao>4</Situacao>";
                }
                // The lot and range consults wrap CompNfse in ListaNfse. The RPS consult returns
                // CompNfse directly.
                if (tagConsultar.Equals("ConsultarLoteRpsResposta") || tagConsultar.Equals("ConsultarNfseFaixaResposta"))
                {
                    resposta += "<ListaNfse>";
                }
                // The NFS-e DataEmissao is the local time saved when the lot was sent, and Status
                // is fixed at 1. Of the inserted values, only Discriminacao is escaped.
                resposta += "<CompNfse>" +
                    "<Nfse versao=\"2.00\">" +
                        "<InfNfse>" +
                            "<Numero>" + auxnumerocomp + "</Numero>" +
                            "<CodigoVerificacao>" + auxcodigoverificacao + "</CodigoVerificacao>" +
                            "<DataEmissao>" + auxdatarecebimento + "</DataEmissao>" +
                            "<ValoresNfse>" +
                                "<ValorLiquidoNfse>" + auxvalorliquido + "</ValorLiquidoNfse>" +
                            "</ValoresNfse>" +
                            "<EnderecoPrestadorServico />" +
                            "<OrgaoGerador>" +
                                "<CodigoMunicipio>" + auxcodigomunicipio + "</CodigoMunicipio>" +
                                "<Uf>" + auxuf + "</Uf>" +
                            "</OrgaoGerador>" +
                            "<DeclaracaoPrestacaoServico>" +
                                "<InfDeclaracaoPrestacaoServico>" +
                                    "<Rps>" +
                                        "<IdentificacaoRps>" +
                                            "<Numero>" + auxnumero + "</Numero>" +
                                            "<Serie>" + auxserie + "</Serie>" +
                                            "<Tipo>" + auxtipo + "</Tipo>" +
                                        "</IdentificacaoRps>" +
                                        "<DataEmissao>" + auxdataemissao + "</DataEmissao>" +
                                        "<Status>1</Status>" +
                                    "</Rps>" +
                                    "<Competencia>" + auxcompetencia + "</Competencia>" +                                   
                                    "<Servico>" +
                                        "<Valores>" +
                                            "<ValorServicos>" + auxvalorservicos + "</ValorServicos>" +
                                        "</Valores>" +
                                        "<IssRetido>" + auxissretido + "</IssRetido>" +
                                        "<ItemListaServico>" + auxitemlistaservico + "</ItemListaServico>" +
                                        "<Discriminacao>" + System.Security.SecurityElement.Escape(auxdiscriminacao) + "</Discriminacao>" +
                                        "<CodigoMunicipio>" + auxmunicipioincidencia + "</CodigoMunicipio>" +
                                        "<ExigibilidadeISS>" + auxexigibilidadeiss + "</ExigibilidadeISS>" +
                                    "</Servico>" +
                                    "<Prestador />" +
                                    "<OptanteSimplesNacional>" + auxsimplesnacional + "</OptanteSimplesNacional>" +
                                    "<IncentivoFiscal>" + auxincentivofiscal + "</IncentivoFiscal>" +
                                "</InfDeclaracaoPrestacaoServico>" +
                            "</DeclaracaoPrestacaoServico>" +
                        "</InfNfse>" +
                    "</Nfse>" +
                "</CompNfse>";

                if (tagConsultar.Equals("ConsultarLoteRpsResposta") || tagConsultar.Equals("ConsultarNfseFaixaResposta"))
                {
                    resposta += "</ListaNfse>";
                }
                resposta += "</" + tagConsultar + ">";
            }
            catch
            {
                // Reached when the file cannot be opened or read, for example because it is
                // missing or CaminhoLote rejects the key. The reply has error 99, plus Situacao 3
                // for a lot consult only.
                resposta = "<" + tagConsultar + " xmlns=\"http://www.abrasf.org.br/nfse.xsd\">";
                if (tagConsultar.Equals("ConsultarLoteRpsResposta"))
                {
                    resposta += "<Situacao>3</Situacao>";
                }
                resposta += "<ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Arquivo " + chave + " não encontrado na pasta lotes!</Mensagem></MensagemRetorno></ListaMensagemRetorno></" + tagConsultar + ">";
            }
            return resposta;
        }
    }
}
