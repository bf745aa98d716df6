/*
 * Adapts the host's generic NFS-e requests to a municipal web service and maps the replies back.
 * Each public Beltaro method converts its request into the service's types, serializes it with
 * XmlSerializer, signs one element through AssinaXML, calls the matching proxy operation and
 * returns a generic response as XML in its ref string. The synchronous send either generates one
 * note directly or sends the lot, polls its situation and then runs a full lot query.
 * BeltaroEnviarLoteRps leaves its converted reply in respEnvio, and the simulated synchronous path
 * reads it right after. Per-provider settings are looked up on each call: the TLS switch, the
 * operation-nature table and the note-number format.
 */
namespace plugins
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Text;
    using System.Net;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using nfsecomum;

    /// <summary>
    /// Implements the host's IPluginSolucao contract. Apart from constants, its only state is
    /// respEnvio, so the public methods can be called in any order, except that the simulated
    /// synchronous send reads what the lot send it just made left behind.
    /// </summary>
    public class plugin_publica_rtc : IPluginSolucao
    {
        /// <summary>
        /// Hands back VERSAONOVA through the ref parameter; VERSAO is used only as text in log
        /// lines.
        /// </summary>
        public void Versao(ref string versao) 
        {
            versao = VERSAONOVA;
        }
        private const string VERSAONOVA = "1";
        /// <summary>
        /// Label added to the opening log line of each public operation; no code compares or parses
        /// it.
        /// </summary>
        private const string VERSAO = "v1 26/01/2025";
        /// <summary>
        /// Target namespace passed to ValidaXML together with the schema file name; only the
        /// RPS-based NFS-e query validates its request against it.
        /// </summary>
        private const string NAMESPACE = "http://www.publica.inf.br";

        /// <summary>
        /// Municipality codes compared with the provider's address CodigoMunicipio in ConverteRps.
        /// A match forces operation-nature table 2 or 3, whatever table is configured.
        /// </summary>
        private const int CACADOR = 4203006;
        private const int MAFRA = 4210100;

        /// <summary>
        /// Returns two fixed WSDL endpoints, one for production and one for homologation. The other
        /// methods use their url argument as given, and only there does an https prefix decide
        /// whether the client certificate is attached.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://nfem.joinville.sc.gov.br/nfse_integracao/Services?wsdl";
            homologacao = "https://nfsehomologacao.joinville.sc.gov.br/nfse_integracao/Services?wsdl";
        }

        #region EnviarLoteRps

        /// <summary>
        /// Converted reply of the latest BeltaroEnviarLoteRps call.
        /// BeltaroEnviarLoteRpsSincronoSimulado reads it to pass on the first reply item when no
        /// protocol came back. It is replaced on every lot send and stays null until the first one.
        /// </summary>
        nfsetipos.EnviarLoteRpsResposta respEnvio;

        /// <summary>
        /// Sends a lot asynchronously: converts, serializes, signs, calls RecepcionarLoteRps and
        /// turns the service reply into a generic EnviarLoteRpsResposta, whose XML goes into
        /// resposta. The steps must run in this order, because the signature covers the serialized
        /// text and anything changed after signing would no longer match the digest.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_publica BeltaroEnviarLoteRps " + VERSAO);
            // The TLS switch is looked up by the lot's CpfCnpj. Only a value equal to sim, in any
            // letter case, changes the protocol settings further down.
            string usaTLS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "UsaProtocoloTLS");

            //converter objeto
            nfse_publica_rtc.EnviarLoteRpsEnvio enviarLoteRpsEnvio = ConverteEnviarLoteRpsEnvio(envio);

            //serializar a requisicao
            Stream stream = new MemoryStream(512000);
            // XmlSerializer writes the whole request into the MemoryStream. The 512000 given to
            // the stream is only its starting capacity, and the stream grows, so larger lots still
            // fit.
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_publica_rtc.EnviarLoteRpsEnvio));
            serializer.Serialize(stream, enviarLoteRpsEnvio);

            // Rewinds before reading, because Serialize leaves the position at the end of the
            // stream. The byte array is sized from Length, and a MemoryStream hands back all
            // requested bytes in one Read call.
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            // Decoding as UTF-8 matches what XmlSerializer writes to a bare Stream, so accented
            // text in names and descriptions keeps its characters through the round trip.
            string s = System.Text.Encoding.UTF8.GetString(bytes);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + s);

            //assinar o xml
            XmlDocument docAssinar = new XmlDocument();
            // Keeping whitespace on load means the indented text that gets signed is exactly the
            // text OuterXml later sends, so the signed content and the sent content are the same
            // document text.
            docAssinar.PreserveWhitespace = true;
            docAssinar.LoadXml(s);

            // AssinaXML takes the first element named InfRps, in any namespace, and references it
            // by the id attribute that ConverteRps fills from the RPS Id. It then inserts the
            // Signature as that element's next sibling.
            AssinaXML(certificado, "InfRps", "id", ref docAssinar);
            s = docAssinar.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + s);

            //enviar a requisicao
            proxy_publica.ServicesService srv = new proxy_publica.ServicesService();
            // The proxy's built-in address is replaced with the caller's url, so the same proxy
            // class serves both production and homologation.
            srv.Url = url;

            // ServicePointManager is process-wide. Once any provider with the switch on has run,
            // TLS 1.0 to 1.2 and the disabled Expect: 100-continue handshake stay in force for
            // every later request in the process, including requests for providers with the switch
            // off.
            if (usaTLS.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                // Ativar o suporte aos protocolos TLS, incluindo TLS 1.2
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            // The certificate is attached for client authentication only when url begins with
            // lowercase https; an http url, or one written in capitals, goes out without it.
            if (url.StartsWith("https"))
                srv.ClientCertificates.Add(certificado);

            // RecepcionarLoteRps takes and returns the XML as a string. No Timeout is set on this
            // call, so the proxy default applies, unlike the lot and situation queries, which set
            // their own limits.
            string s2 = srv.RecepcionarLoteRps(s);
            Log.WriteLine("RESPOSTA\r\n" + s2);

            stream = new MemoryStream(512000);
            bytes = System.Text.Encoding.UTF8.GetBytes(s2);
            stream.Write(bytes, 0, bytes.Length);
            stream.Seek(0, SeekOrigin.Begin);
            // The reply text is turned back into UTF-8 bytes so XmlSerializer can read it from a
            // stream. A reply that does not fit EnviarLoteRpsResposta makes Deserialize throw
            // InvalidOperationException, which reaches the caller.
            XmlSerializer ser = new XmlSerializer(typeof(nfse_publica_rtc.EnviarLoteRpsResposta));
            nfse_publica_rtc.EnviarLoteRpsResposta resp = (nfse_publica_rtc.EnviarLoteRpsResposta)ser.Deserialize(stream);

            //converter a reposta
            nfsetipos.EnviarLoteRpsResposta erl = new nfsetipos.EnviarLoteRpsResposta();

            // Items and ItemsElementName are parallel arrays in the XmlSerializer choice pattern:
            // entry i of the second names which element entry i of the first holds. Both are
            // therefore sized from the reply and filled at the same index.
            erl.Items = new object[resp.Items.Length];
            erl.ItemsElementName = new nfsetipos.ItemsChoiceType3[resp.Items.Length];

            for (int i = 0; i < resp.Items.Length; i++)
            {
                // Scalar choices are copied as they are; only their enum tag is translated between
                // the two schemas' ItemsChoiceType3. A reply tag outside the four handled ones
                // leaves both slots at their defaults.
                if (resp.ItemsElementName[i] == nfse_publica_rtc.ItemsChoiceType3.NumeroLote)
                {
                    erl.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    erl.Items[i] = resp.Items[i];
                }
                else if (resp.ItemsElementName[i] == nfse_publica_rtc.ItemsChoiceType3.DataRecebimento)
                {
                    erl.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    erl.Items[i] = resp.Items[i];
                }
                else if (resp.ItemsElementName[i] == nfse_publica_rtc.ItemsChoiceType3.Protocolo)
                {
                    erl.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    erl.Items[i] = resp.Items[i];
                }
                else if (resp.ItemsElementName[i] == nfse_publica_rtc.ItemsChoiceType3.ListaMensagemRetorno)
                {
                    // The message list is an object whose type differs between the two schemas, so
                    // it is rebuilt through ConverteListaMensagemRetorno rather than copied by
                    // reference.
                    erl.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    erl.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    ConverteListaMensagemRetorno((nfse_publica_rtc.ListaMensagemRetorno)resp.Items[i], (nfsetipos.ListaMensagemRetorno)(erl.Items[i]));
                }
            }

            //serializar a reposta
            stream = new MemoryStream(512000);
            // The generic response is serialized the same way the request was, so the host gets
            // XML in its own schema rather than the service's.
            serializer = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
            serializer.Serialize(stream, erl);

            stream.Seek(0, SeekOrigin.Begin);
            bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bytes);
            // Stored after resposta is set, so the simulated synchronous path can read the reply's
            // item objects without parsing resposta again.
            respEnvio = erl;
        }

        /// <summary>
        /// Picks the path by the declared QuantidadeRps, not by the length of ListaRps. Exactly 1
        /// goes to GerarNfse, which returns the note in one call; any other value, 0 included,
        /// sends the lot and polls for its situation.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_publica BeltaroEnviarLoteRpsSincrono " + VERSAO);
            if (envio.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps == 1)
                BeltaroEnviarLoteRpsSincronoGerarNfse(envio, url, certificado, tentativas, intervalo, ref resposta);
            else
                BeltaroEnviarLoteRpsSincronoSimulado(envio, url, certificado, tentativas, intervalo, ref resposta);
        }

        /// <summary>
        /// Generates one NFS-e in a single round trip and reshapes the answer as a
        /// ConsultarLoteRpsResposta, so the host can handle it like the result of a polled lot.
        /// tentativas and intervalo are not read here.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincronoGerarNfse(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_publica BeltaroEnviarLoteRpsSincronoGerarNfse " + VERSAO);

            //converter objeto
            nfse_publica_rtc.GerarNfseEnvio gerarNfseEnvio = ConverteGerarNfseEnvio(envio);

            //serializar a requisicao
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_publica_rtc.GerarNfseEnvio));
            serializer.Serialize(stream, gerarNfseEnvio);

            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string s = System.Text.Encoding.UTF8.GetString(bytes);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + s);

            //assinar o xml
            XmlDocument docAssinar = new XmlDocument();
            docAssinar.PreserveWhitespace = true;
            docAssinar.LoadXml(s);

            // Same InfRps signing as the lot send. GerarNfseEnvio holds a single Rps, so the first
            // InfRps is the only one.
            AssinaXML(certificado, "InfRps", "id", ref docAssinar);
            s = docAssinar.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + s);

            //enviar a requisicao
            proxy_publica.ServicesService srv = new proxy_publica.ServicesService();
            // No TLS switch is applied on this path; the call uses whatever ServicePointManager
            // settings earlier operations in the process left behind.
            srv.Url = url;
            if (url.StartsWith("https"))
                srv.ClientCertificates.Add(certificado);
            string s2 = srv.GerarNfse(s);
            Log.WriteLine("RESPOSTA\r\n" + s2);

            stream = new MemoryStream(512000);
            bytes = System.Text.Encoding.UTF8.GetBytes(s2);
            stream.Write(bytes, 0, bytes.Length);
            stream.Seek(0, SeekOrigin.Begin);
            XmlSerializer ser = new XmlSerializer(typeof(nfse_publica_rtc.GerarNfseResposta));
            nfse_publica_rtc.GerarNfseResposta resp = (nfse_publica_rtc.GerarNfseResposta)ser.Deserialize(stream);

            //converter a reposta
            nfsetipos.ConsultarLoteRpsResposta consulta = new nfsetipos.ConsultarLoteRpsResposta();

            // Chooses by the runtime type of the reply's choice element. A message list is
            // reported as Situacao 3, so the host treats it as a finished lot with errors rather
            // than one still being processed.
            if (resp.Item.GetType() == typeof(nfse_publica_rtc.ListaMensagemRetorno))
            {
                consulta.Situacao = 3; //NAO PODE SER ZERO
                consulta.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_publica_rtc.ListaMensagemRetorno)resp.Item, (nfsetipos.ListaMensagemRetorno)(consulta.Item));
            }
            else if (resp.Item.GetType() == typeof(nfse_publica_rtc.GerarNfseRespostaListaNfse))
            {
                // Only CompNfse[0] is converted, into a one-element list, because one RPS yields
                // one note. The lot's CpfCnpj decides in ConverteNfse whether the note number is
                // kept as returned.
                consulta.Situacao = 4; //TEM RETORNO
                nfse_publica_rtc.GerarNfseRespostaListaNfse compNfse = (nfse_publica_rtc.GerarNfseRespostaListaNfse)resp.Item;

                nfsetipos.ConsultarLoteRpsRespostaListaNfse cNfse = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                cNfse.CompNfse = new nfsetipos.tcCompNfse[1];
                cNfse.CompNfse[0] = new nfsetipos.tcCompNfse();
                ConverteNfse(compNfse.CompNfse[0], cNfse.CompNfse[0], envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);

                consulta.Item = cNfse;
            }
            else
            {
                // Any other item type gets the same E99 not-yet-processed message and Situacao 2
                // that the lot query uses, so the host may ask again later.
                nfsetipos.ListaMensagemRetorno lista = new nfsetipos.ListaMensagemRetorno();
                lista.MensagemRetorno = new nfsetipos.tcMensagemRetorno[1];
                lista.MensagemRetorno[0] = new nfsetipos.tcMensagemRetorno();
                lista.MensagemRetorno[0].Codigo = "E99";
                lista.MensagemRetorno[0].Mensagem = "O lote ainda não foi processado";
                consulta.Item = lista;
                consulta.Situacao = 2; //PROCESSANDO
            }

            //serializar a reposta
            stream = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
            serializer.Serialize(stream, consulta);

            stream.Seek(0, SeekOrigin.Begin);
            bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Emulates a synchronous send for lots of several RPS. The lot is sent, its situation is
        /// polled up to tentativas times with intervalo seconds between polls, and the final answer
        /// comes from a full lot query.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincronoSimulado(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_publica BeltaroEnviarLoteRpsSincronoSimulado " + VERSAO);
            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);

            //testar a resposta
            if (resposta.Contains("<Protocolo>"))
            {
                nfsetipos.BeltaroConsultarLoteRpsEnvio consulta = new nfsetipos.BeltaroConsultarLoteRpsEnvio();
                consulta.ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio();
                consulta.ConsultarLoteRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The query's provider identity comes from the first RPS of the lot. Its Protocolo
                // field is filled with the lot's NumeroLote taken from the request.
                consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName;
                consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
                consulta.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;
                consulta.ConsultarLoteRpsEnvio.Protocolo = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;

                // Starts at 1, so when tentativas is 0 or less the loop never runs and the lot is
                // treated as not yet received.
                string situacao = "1";
                for (int tentativa = 0; tentativa < tentativas; tentativa++)
                {
                    resposta = ConsultarSituacaoLoteRps(consulta, url, certificado);
                    // Plain text search rather than deserialization; 10 is the length of
                    // <Situacao>. If <Situacao>4</Situacao> starts at index 50, ini is 60, fim is
                    // 61 and the substring is 4. A reply without the tag gives ini 9 and fim -1,
                    // and Substring then throws ArgumentOutOfRangeException.
                    int ini = resposta.IndexOf("<Situacao>") + 10;
                    int fim = resposta.IndexOf("</Situacao>");
                    situacao = resposta.Substring(ini, fim - ini);
                    Log.WriteLine("Situacao: " + situacao);
                    // 3 and 4 are final states and stop the polling; 1 and 2 sleep intervalo
                    // seconds and retry. With tentativas 3 and intervalo 5, a lot that stays at 2
                    // costs three queries and 15 seconds of sleep, the last sleep coming after the
                    // final query.
                    if (situacao.Equals("3") || situacao.Equals("4"))
                        break;
                    System.Threading.Thread.Sleep(intervalo*1000);
                }
                if (situacao.Equals("1") || situacao.Equals("2"))
                {
                    resposta = "<ConsultarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>O lote ainda nao foi processado</Mensagem><Correcao>Consulte o lote novamente mais tarde</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
                // This always runs the full lot query and overwrites 'resposta', including the
                // placeholder set above. BeltaroConsultarLoteRps checks the situation again and
                // answers "processing" by itself when the lot is still at 1 or 2.
                this.BeltaroConsultarLoteRps(consulta, url, certificado, ref resposta);
            }
            else
            {
                nfsetipos.ConsultarLoteRpsResposta consulta = new nfsetipos.ConsultarLoteRpsResposta();
                consulta.Situacao = 3;
                // This reads the 'respEnvio' field left by the BeltaroEnviarLoteRps call just
                // above. The instance must not be shared by concurrent sends. Only the first reply
                // item is passed on, as a Situacao 3 answer.
                consulta.Item = respEnvio.Items[0];
                Stream stream = new MemoryStream(512000);
                XmlSerializer serializer = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
                serializer.Serialize(stream, consulta);
                stream.Seek(0, SeekOrigin.Begin);
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, (int)stream.Length);
                resposta = System.Text.Encoding.UTF8.GetString(bytes);
            }
        }

        #endregion EnviarLoteRps

        #region ConsultarLoteRps

        /// <summary>
        /// Lot query in two steps: a situation query first, then the full ConsultarLoteRps only
        /// when the situation is final or could not be read. The answer is always a generic
        /// ConsultarLoteRpsResposta in resposta, with Situacao 2 and an E99 message whenever no
        /// result is available yet.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_publica BeltaroConsultarLoteRps " + VERSAO);

            string usaTLS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "UsaProtocoloTLS");

            Stream stream = null;
            XmlSerializer serializer = null;
            byte[] bytes = null;

            // consulta starts as true, so a situation reply without a Situacao tag, such as a
            // message list, still leads to the full query, and that query's own reply decides the
            // outcome.
            bool consulta = true;
            string status = null;

            // Consulta o status do lote antes de consultar uma NFSe.
            string respSituacao = this.ConsultarSituacaoLoteRps(envio, url, certificado);

            // Unlike the polling loop, this search checks that the tag is present before cutting
            // the substring, so a reply without it does not throw here.
            int idx = respSituacao.IndexOf("<Situacao>");
            if (idx >= 0)
            {
                // Example: a reply holding <Situacao>2</Situacao> yields status 2. That skips the
                // full query and goes straight to the locally built E99 answer.
                idx = idx + 10;
                int fim = respSituacao.IndexOf("</Situacao>");
                status = respSituacao.Substring(idx, fim - idx);
                Log.WriteLine("Situacao: " + status);
                // status lote: 1-Não recebido; 2-Não processado; 3-Processado com erro; 4-Processado com sucesso;
                if (status.Equals("1") || status.Equals("2"))
                    consulta = false;
            }

            nfsetipos.ConsultarLoteRpsResposta newResp = new nfsetipos.ConsultarLoteRpsResposta();
            if (consulta)
            {
                //converter objeto
                nfse_publica_rtc.ConsultarLoteRpsEnvio consultarLoteRpsEnvio = ConverteConsultarLoteRpsEnvio(envio);

                //serializar a requisicao
                stream = new MemoryStream(512000);
                serializer = new XmlSerializer(typeof(nfse_publica_rtc.ConsultarLoteRpsEnvio));
                serializer.Serialize(stream, consultarLoteRpsEnvio);

                stream.Seek(0, SeekOrigin.Begin);
                bytes = new byte[stream.Length];
                stream.Read(bytes, 0, (int)stream.Length);
                string s = System.Text.Encoding.UTF8.GetString(bytes);
                nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + s);

                //assinar o xml
                XmlDocument docAssinar = new XmlDocument();
                docAssinar.PreserveWhitespace = true;
                docAssinar.LoadXml(s);

                // The query is signed on its Prestador element, whose id
                // ConverteConsultarLoteRpsEnvio set to the CNPJ. AssinaXML resolves that reference
                // through SignedXmlPorId.
                AssinaXML(certificado, "Prestador", "id", ref docAssinar);
                s = docAssinar.OuterXml;
                docAssinar.LoadXml(s);

                Log.WriteLine("ENVIO assinado\r\n" + s);

                //enviar a requisicao
                if (usaTLS.Equals("sim", StringComparison.OrdinalIgnoreCase))
                {
                    ServicePointManager.Expect100Continue = false;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }

                proxy_publica.ServicesService srv = new proxy_publica.ServicesService();
                srv.Url = url;
                if (url.StartsWith("https"))
                    srv.ClientCertificates.Add(certificado);
                // Ten minutes in milliseconds. The situation query allows five, and the send and
                // generation calls keep the proxy default.
                srv.Timeout = 600000;
                string s2 = srv.ConsultarLoteRps(s);
                Log.WriteLine("RESPOSTA\r\n" + s2);

                stream = new MemoryStream(512000);
                bytes = System.Text.Encoding.UTF8.GetBytes(s2);
                stream.Write(bytes, 0, bytes.Length);
                stream.Seek(0, SeekOrigin.Begin);
                serializer = new XmlSerializer(typeof(nfse_publica_rtc.ConsultarLoteRpsResposta));
                nfse_publica_rtc.ConsultarLoteRpsResposta resp = (nfse_publica_rtc.ConsultarLoteRpsResposta)serializer.Deserialize(stream);

                //converter a reposta
                if (resp.Item.GetType() == typeof(nfse_publica_rtc.ListaMensagemRetorno))
                {
                    // A message list from the full query is reported as finished with errors, the
                    // same way the generation path reports it.
                    newResp.Situacao = 3; //NAO PODE SER ZERO
                    newResp.Item = new nfsetipos.ListaMensagemRetorno();
                    ConverteListaMensagemRetorno((nfse_publica_rtc.ListaMensagemRetorno)resp.Item, (nfsetipos.ListaMensagemRetorno)(newResp.Item));
                }
                else if (resp.Item.GetType() == typeof(nfse_publica_rtc.tcCompNfse) || resp.Item.GetType() == typeof(nfse_publica_rtc.ConsultarLoteRpsRespostaListaNfse))
                {
                    // Each returned note is converted in order. The query's provider CNPJ decides
                    // the number format in ConverteNfse.
                    newResp.Situacao = 4; //TEM RETORNO
                    nfse_publica_rtc.ConsultarLoteRpsRespostaListaNfse cNfse = (nfse_publica_rtc.ConsultarLoteRpsRespostaListaNfse)resp.Item;
                    nfsetipos.ConsultarLoteRpsRespostaListaNfse cNfseTemp = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                    cNfseTemp.CompNfse = new nfsetipos.tcCompNfse[cNfse.CompNfse.Length];
                    for (int i = 0; i < cNfse.CompNfse.Length; i++)
                    {
                        cNfseTemp.CompNfse[i] = new nfsetipos.tcCompNfse();
                        ConverteNfse(cNfse.CompNfse[i], cNfseTemp.CompNfse[i], envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                    }
                    newResp.Item = cNfseTemp;
                }
                else
                {
                    // Reached when the reply item is neither a message list nor a note list; it is
                    // answered like a lot still being processed.
                    nfsetipos.ListaMensagemRetorno lista = new nfsetipos.ListaMensagemRetorno();
                    lista.MensagemRetorno = new nfsetipos.tcMensagemRetorno[1];
                    lista.MensagemRetorno[0] = new nfsetipos.tcMensagemRetorno();
                    lista.MensagemRetorno[0].Codigo = "E99";
                    lista.MensagemRetorno[0].Mensagem = "O lote ainda não foi processado";
                    newResp.Item = lista;
                    newResp.Situacao = 2; //PROCESSANDO
                }
            }
            else
            {
                // Situation 1 or 2: no full query is sent, and the processing answer is built
                // locally.
                newResp.Situacao = 2; //PROCESSANDO
                nfsetipos.ListaMensagemRetorno lista = new nfsetipos.ListaMensagemRetorno();
                lista.MensagemRetorno = new nfsetipos.tcMensagemRetorno[1];
                lista.MensagemRetorno[0] = new nfsetipos.tcMensagemRetorno();
                lista.MensagemRetorno[0].Codigo = "E99";
                lista.MensagemRetorno[0].Mensagem = "O lote ainda não foi processado";
                newResp.Item = lista;
            }

            //serializar a reposta
            stream = new MemoryStream(512000);
            // Serialized whichever branch ran, so resposta always holds a ConsultarLoteRpsResposta
            // document.
            serializer = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
            serializer.Serialize(stream, newResp);

            stream.Seek(0, SeekOrigin.Begin);
            bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bytes);
        }

        #endregion ConsultarLoteRps

        #region CancelarNfse

        /// <summary>
        /// Cancels one NFS-e. The cancellation code and reason are fixed by
        /// ConverteCancelarNfseEnvio instead of taken from the request, and
        /// ConverteCancelarNfseResposta maps the reply.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_publica BeltaroCancelarNfse " + VERSAO);

            // The TLS switch is looked up by the CNPJ of the note being cancelled, the only
            // identity this request carries.
            string usaTLS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "UsaProtocoloTLS");

            //converter objeto
            nfse_publica_rtc.CancelarNfseEnvio cancelarNfseEnvio = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);

            //serializar a requisicao
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_publica_rtc.CancelarNfseEnvio));
            serializer.Serialize(stream, cancelarNfseEnvio);

            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string s = System.Text.Encoding.UTF8.GetString(bytes);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + s);

            //assinar o xml
            XmlDocument docAssinar = new XmlDocument();
            // This load leaves PreserveWhitespace at its default of false. The indentation
            // XmlSerializer wrote is therefore dropped, and the text signed and sent is compact,
            // unlike in the other operations.
            docAssinar.LoadXml(s);

            // The signature target is InfPedidoCancelamento, referenced by the id copied from the
            // request's pedido Id.
            AssinaXML(certificado, "InfPedidoCancelamento", "id", ref docAssinar);
            s = docAssinar.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + s);

            //enviar a requisicao
            if (usaTLS.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                //Ativar o suporte aos protocolos TLS, incluindo TLS 1.2 
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }

            proxy_publica.ServicesService srv = new proxy_publica.ServicesService();
            srv.Url = url;
            if (url.StartsWith("https"))
                srv.ClientCertificates.Add(certificado);
            string s2 = srv.CancelarNfse(s);
            Log.WriteLine("RESPOSTA\r\n" + s2);

            stream = new MemoryStream(512000);
            bytes = System.Text.Encoding.UTF8.GetBytes(s2);
            stream.Write(bytes, 0, bytes.Length);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            serializer = new XmlSerializer(typeof(nfse_publica_rtc.CancelarNfseResposta));
            nfse_publica_rtc.CancelarNfseResposta resp = (nfse_publica_rtc.CancelarNfseResposta)serializer.Deserialize(stream);

            //converter a reposta
            nfsetipos.CancelarNfseResposta newResp = ConverteCancelarNfseResposta(resp);

            //serializar a reposta
            stream = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(nfsetipos.CancelarNfseResposta));
            serializer.Serialize(stream, newResp);

            stream.Seek(0, System.IO.SeekOrigin.Begin);
            bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bytes);
        }

        #endregion CancelarNfse

        #region ConsultarNfseRps

        /// <summary>
        /// Looks up the NFS-e generated for one RPS, identified by number, series and type. The
        /// result comes back as a single generic tcCompNfse or as a message list.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_publica BeltaroConsultarNfseRps " + VERSAO);

            string usaTLS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "UsaProtocoloTLS");

            //converter objeto
            nfse_publica_rtc.ConsultarNfseRpsEnvio consultarNfseRpsEnvio = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);

            //serializar a requisicao
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_publica_rtc.ConsultarNfseRpsEnvio));
            serializer.Serialize(stream, consultarNfseRpsEnvio);

            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string s = System.Text.Encoding.UTF8.GetString(bytes);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + s);

            //assinar o xml
            XmlDocument docAssinar = new XmlDocument();
            docAssinar.PreserveWhitespace = true;
            docAssinar.LoadXml(s);

            AssinaXML(certificado, "Prestador", "id", ref docAssinar);
            s = docAssinar.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + s);

            // The signed document is checked against nfse_publica_rtc.xsd before anything is sent;
            // no other operation in the class validates its request.
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_publica_rtc.xsd", docAssinar);

            //enviar a requisicao
            if (usaTLS.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }

            proxy_publica.ServicesService srv = new proxy_publica.ServicesService();
            srv.Url = url;
            if (url.StartsWith("https"))
                srv.ClientCertificates.Add(certificado);
            string s2 = srv.ConsultarNfsePorRps(s);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + s2);

            stream = new MemoryStream(512000);
            bytes = System.Text.Encoding.UTF8.GetBytes(s2);
            stream.Write(bytes, 0, bytes.Length);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            serializer = new XmlSerializer(typeof(nfse_publica_rtc.ConsultarNfseResposta));
            nfse_publica_rtc.ConsultarNfseResposta resp = (nfse_publica_rtc.ConsultarNfseResposta)serializer.Deserialize(stream);

            //converter a reposta
            nfsetipos.ConsultarNfseRpsResposta newResp = new nfsetipos.ConsultarNfseRpsResposta();
            // A message list is passed on as it is. This method sets no Situacao in any branch.
            if (resp.Item.GetType() == typeof(nfse_publica_rtc.ListaMensagemRetorno))
            {
                newResp.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_publica_rtc.ListaMensagemRetorno)resp.Item, (nfsetipos.ListaMensagemRetorno)(newResp.Item));
            }
            else if (resp.Item.GetType() == typeof(nfse_publica_rtc.tcCompNfse) || resp.Item.GetType() == typeof(nfse_publica_rtc.ConsultarNfseRespostaListaNfse))
            {
                // Only CompNfse[0] is converted, since an RPS identifies one note. The result is
                // set as a bare tcCompNfse item, not wrapped in a list.
                nfse_publica_rtc.ConsultarNfseRespostaListaNfse cNfse = (nfse_publica_rtc.ConsultarNfseRespostaListaNfse)resp.Item;
                nfsetipos.tcCompNfse cNfseTemp = new nfsetipos.tcCompNfse();
                ConverteNfse(cNfse.CompNfse[0], cNfseTemp, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
                newResp.Item = cNfseTemp;
            }
            else
            {
                // Other item types fall back to the same E99 message the lot queries use.
                nfsetipos.ListaMensagemRetorno lista = new nfsetipos.ListaMensagemRetorno();
                lista.MensagemRetorno = new nfsetipos.tcMensagemRetorno[1];
                lista.MensagemRetorno[0] = new nfsetipos.tcMensagemRetorno();
                lista.MensagemRetorno[0].Codigo = "E99";
                lista.MensagemRetorno[0].Mensagem = "O lote ainda não foi processado";
                newResp.Item = lista;
            }

            //serializar a reposta
            stream = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(nfsetipos.ConsultarNfseRpsResposta));
            serializer.Serialize(stream, newResp);

            stream.Seek(0, System.IO.SeekOrigin.Begin);
            bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bytes);
        }

        #endregion ConsultarNfseRps

        #region ConsultarNfseFaixa

        /// <summary>
        /// Queries one NFS-e by number through the range operation. The converter sends
        /// NumeroNfseInicial as both ends of the range, and the reply is narrowed here to the
        /// matching note.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_publica BeltaroConsultarNfseRps " + VERSAO);

            string usaTLS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "UsaProtocoloTLS");

            //converter objeto
            nfse_publica_rtc.ConsultarNfseFaixaEnvio consultarNfseFaixaEnvio = ConverteConsultarNfseFaixaEnvio(envio.ConsultarNfseFaixaEnvio);

            //serializar a requisicao
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_publica_rtc.ConsultarNfseFaixaEnvio));
            serializer.Serialize(stream, consultarNfseFaixaEnvio);

            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string s = System.Text.Encoding.UTF8.GetString(bytes);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + s);

            //assinar o xml
            XmlDocument docAssinar = new XmlDocument();
            docAssinar.PreserveWhitespace = true;
            docAssinar.LoadXml(s);

            AssinaXML(certificado, "Prestador", "id", ref docAssinar);
            s = docAssinar.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + s);

            //enviar a requisicao
            if (usaTLS.Equals("sim", StringComparison.OrdinalIgnoreCase))
            { 
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }

            proxy_publica.ServicesService srv = new proxy_publica.ServicesService();
            srv.Url = url;
            if (url.StartsWith("https"))
            srv.ClientCertificates.Add(certificado);
            string s2 = srv.ConsultarNfseFaixa(s);
            Log.WriteLine("RESPOSTA\r\n" + s2);

            stream = new MemoryStream(512000);
            bytes = System.Text.Encoding.UTF8.GetBytes(s2);
            stream.Write(bytes, 0, bytes.Length);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            serializer = new XmlSerializer(typeof(nfse_publica_rtc.ConsultarNfseFaixaResposta));
            nfse_publica_rtc.ConsultarNfseFaixaResposta resp = (nfse_publica_rtc.ConsultarNfseFaixaResposta)serializer.Deserialize(stream);

            //converter a reposta
            nfsetipos.ConsultarNfseFaixaResposta newResp = new nfsetipos.ConsultarNfseFaixaResposta();
            if (resp.Item.GetType() == typeof(nfse_publica_rtc.ListaMensagemRetorno))
            {
                newResp.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_publica_rtc.ListaMensagemRetorno)resp.Item, (nfsetipos.ListaMensagemRetorno)(newResp.Item));
            }
            else if (resp.Item.GetType() == typeof(nfse_publica_rtc.tcCompNfse) || resp.Item.GetType() == typeof(nfse_publica_rtc.ConsultarNfseFaixaRespostaListaNfse))
            {
                nfse_publica_rtc.ConsultarNfseFaixaRespostaListaNfse cNfse = (nfse_publica_rtc.ConsultarNfseFaixaRespostaListaNfse)resp.Item;
                nfsetipos.ConsultarNfseFaixaRespostaListaNfse cNfseTemp = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                cNfseTemp.CompNfse = new nfsetipos.tcCompNfse[cNfse.CompNfse.Length];
                // Each returned note's Numero is compared as text with the request's
                // NumeroNfseFinal, so leading zeros matter: 0000123 does not match 123. The output
                // array is sized to the whole reply, and only matching positions receive a
                // converted note.
                for (int i = 0; i < cNfse.CompNfse.Length; i++)
                {
                    //como no retorno a prefeitura de Joinville manda todas as notas de um prestador, somente as do cliente devem ser retornadas
                    if (cNfse.CompNfse[i].Nfse.InfNfse.Numero == envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal)
                    { 
                        cNfseTemp.CompNfse[i] = new nfsetipos.tcCompNfse();
                        ConverteNfse(cNfse.CompNfse[i], cNfseTemp.CompNfse[i], envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);
                    }
                }
                newResp.Item = cNfseTemp;
            }
            else
            {
                nfsetipos.ListaMensagemRetorno lista = new nfsetipos.ListaMensagemRetorno();
                lista.MensagemRetorno = new nfsetipos.tcMensagemRetorno[1];
                lista.MensagemRetorno[0] = new nfsetipos.tcMensagemRetorno();
                lista.MensagemRetorno[0].Codigo = "E99";
                lista.MensagemRetorno[0].Mensagem = "O lote ainda não foi processado";
                newResp.Item = lista;
            }

            //serializar a reposta
            stream = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta));
            serializer.Serialize(stream, newResp);

            stream.Seek(0, System.IO.SeekOrigin.Begin);
            bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bytes);
        }

        #endregion ConsultarNfseFaixa

        //========================================================================================================
        //INTERNOS
        //========================================================================================================
        private string ConsultarSituacaoLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            // Builds, signs and sends the situation query, which carries only the provider
            // identity and the protocol. It returns the raw reply text without deserializing it,
            // so each caller finds the Situacao element by string search.
            string usaTLS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "UsaProtocoloTLS");

            //converter objeto
            nfse_publica_rtc.ConsultarSituacaoLoteRpsEnvio consultarSituacaoLoteRpsEnvio = new nfse_publica_rtc.ConsultarSituacaoLoteRpsEnvio();
            consultarSituacaoLoteRpsEnvio.Prestador = new nfse_publica_rtc.tcIdentificacaoPrestador();
            // id gets the CNPJ so AssinaXML can reference the Prestador element as # followed by
            // that CNPJ; Item carries the same value as the identifier.
            consultarSituacaoLoteRpsEnvio.Prestador.id = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            consultarSituacaoLoteRpsEnvio.Prestador.Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            consultarSituacaoLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            consultarSituacaoLoteRpsEnvio.Protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;

            //serializar a requisicao
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_publica_rtc.ConsultarSituacaoLoteRpsEnvio));
            serializer.Serialize(stream, consultarSituacaoLoteRpsEnvio);

            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string s = System.Text.Encoding.UTF8.GetString(bytes);
            nfsecomum.Log.WriteLine("ENVIO CONSULTA SITUACAO\r\n" + s);

            //assinar o xml
            XmlDocument docAssinar = new XmlDocument();
            docAssinar.PreserveWhitespace = true;
            docAssinar.LoadXml(s);

            AssinaXML(certificado, "Prestador", "id", ref docAssinar);
            s = docAssinar.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + s);

            //enviar a requisicao
            if (usaTLS.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                //Ativar o suporte aos protocolos TLS, incluindo TLS 1.2 
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            
            proxy_publica.ServicesService srv = new proxy_publica.ServicesService();
            srv.Url = url;
            if (url.StartsWith("https"))
                srv.ClientCertificates.Add(certificado);
            // Five minutes in milliseconds; the full lot query allows ten.
            srv.Timeout = 300000;
            string resposta = srv.ConsultarSituacaoLoteRps(s);
            Log.WriteLine("RESPOSTA CONSULTA SITUACAO\r\n" + resposta);
            return resposta;
        }

        /// <summary>
        /// Copies each message's code, text and correction into a new array on dest. An empty
        /// source list returns before that array is created, leaving dest.MensagemRetorno unset.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_publica_rtc.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno.Length == 0) return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }
        /// <summary>
        /// Builds the text key for ObterDicionarioNatureza. Example: tab 1, simples true, exig 1,
        /// issRetido 2 and muniDif false give
        /// Tabela:1_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:2_Municipios:I, which maps to
        /// 501.
        /// </summary>
        private static string GerarChave(string tab, bool simples, int exig, int issRetido, bool muniDif)
        {
            string simplesTXT = simples ? "S" : "N";
            string muniTXT = muniDif ? "D" : "I";

            string chave;

            switch (exig)
            {
                // ExigibilidadeISS 1 and 4 build the long form, with IssRetido and D or I. The
                // table has no key for ExigibilidadeISS 4, though, so a 4 never finds a match.
                case 1:
                case 4:
                    chave = string.Format("Tabela:{0}_SimplesNacional:{1}_ExigibilidadeISS:{2}_IssRetido:{3}_Municipios:{4}", tab, simplesTXT, exig, issRetido, muniTXT);
                    break;

                case 2:
                case 3:
                case 5:
                    chave = string.Format("Tabela:{0}_SimplesNacional:{1}_ExigibilidadeISS:{2}", tab, simplesTXT, exig);
                    break;

                // Any other exigibility gets a key that matches no table entry, which sends
                // ConverteRps to its fallback.
                default:
                    chave = "Chave:ExigibilidadeInválida";
                    break;
            }

            return chave;
        }
        /// <summary>
        /// Returns a new table on every call, so each RPS conversion rebuilds it. Dictionary.Add
        /// throws on a repeated key, so each key may appear only once. Combinations without an
        /// entry miss and fall back to the RPS's own NaturezaOperacao: IssRetido 1 with a different
        /// municipality outside table 3, IssRetido values other than 1 and 2, or tables beyond 4.
        /// </summary>
        private static Dictionary<string, int> ObterDicionarioNatureza()
        {
            Dictionary<string, int> dicionario = new Dictionary<string, int>();

            dicionario.Add("Tabela:1_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:2_Municipios:D", 511);
            dicionario.Add("Tabela:1_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:2_Municipios:I", 501);
            dicionario.Add("Tabela:1_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:1_Municipios:I", 601);
            dicionario.Add("Tabela:1_SimplesNacional:S_ExigibilidadeISS:2", 701);
            dicionario.Add("Tabela:1_SimplesNacional:S_ExigibilidadeISS:3", 701);
            dicionario.Add("Tabela:1_SimplesNacional:S_ExigibilidadeISS:5", 701);
            dicionario.Add("Tabela:1_SimplesNacional:N_ExigibilidadeISS:1_IssRetido:2_Municipios:D", 111);
            dicionario.Add("Tabela:1_SimplesNacional:N_ExigibilidadeISS:1_IssRetido:2_Municipios:I", 101);
            dicionario.Add("Tabela:1_SimplesNacional:N_ExigibilidadeISS:1_IssRetido:1_Municipios:I", 201);
            dicionario.Add("Tabela:1_SimplesNacional:N_ExigibilidadeISS:2", 301);
            dicionario.Add("Tabela:1_SimplesNacional:N_ExigibilidadeISS:3", 301);
            dicionario.Add("Tabela:1_SimplesNacional:N_ExigibilidadeISS:5", 301);
            dicionario.Add("Tabela:2_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:2_Municipios:D", 12);
            dicionario.Add("Tabela:2_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:2_Municipios:I", 11);
            dicionario.Add("Tabela:2_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:1_Municipios:I", 14);
            dicionario.Add("Tabela:2_SimplesNacional:S_ExigibilidadeISS:2", 3);
            dicionario.Add("Tabela:2_SimplesNacional:S_ExigibilidadeISS:3", 3);
            dicionario.Add("Tabela:2_SimplesNacional:S_ExigibilidadeISS:5", 3);
            dicionario.Add("Tabela:2_SimplesNacional:N_ExigibilidadeISS:1_IssRetido:2_Municipios:D", 2);
            dicionario.Add("Tabela:2_SimplesNacional:N_ExigibilidadeISS:1_IssRetido:2_Municipios:I", 1);
            dicionario.Add("Tabela:2_SimplesNacional:N_ExigibilidadeISS:1_IssRetido:1_Municipios:I", 9);
            dicionario.Add("Tabela:2_SimplesNacional:N_ExigibilidadeISS:2", 3);
            dicionario.Add("Tabela:2_SimplesNacional:N_ExigibilidadeISS:3", 3);
            dicionario.Add("Tabela:2_SimplesNacional:N_ExigibilidadeISS:5", 3);
            dicionario.Add("Tabela:3_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:2_Municipios:D", 108);
            dicionario.Add("Tabela:3_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:2_Municipios:I", 107);
            dicionario.Add("Tabela:3_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:1_Municipios:D", 110);
            dicionario.Add("Tabela:3_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:1_Municipios:I", 106);
            dicionario.Add("Tabela:3_SimplesNacional:S_ExigibilidadeISS:2", 103);
            dicionario.Add("Tabela:3_SimplesNacional:S_ExigibilidadeISS:3", 103);
            dicionario.Add("Tabela:3_SimplesNacional:S_ExigibilidadeISS:5", 103);
            dicionario.Add("Tabela:3_SimplesNacional:N_ExigibilidadeISS:1_IssRetido:2_Municipios:D", 102);
            dicionario.Add("Tabela:3_SimplesNacional:N_ExigibilidadeISS:1_IssRetido:2_Municipios:I", 101);
            dicionario.Add("Tabela:3_SimplesNacional:N_ExigibilidadeISS:1_IssRetido:1_Municipios:D", 121);
            dicionario.Add("Tabela:3_SimplesNacional:N_ExigibilidadeISS:1_IssRetido:1_Municipios:I", 105);
            dicionario.Add("Tabela:3_SimplesNacional:N_ExigibilidadeISS:2", 103);
            dicionario.Add("Tabela:3_SimplesNacional:N_ExigibilidadeISS:3", 103);
            dicionario.Add("Tabela:3_SimplesNacional:N_ExigibilidadeISS:5", 103);
            dicionario.Add("Tabela:4_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:2_Municipios:D", 115);
            dicionario.Add("Tabela:4_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:2_Municipios:I", 107);
            dicionario.Add("Tabela:4_SimplesNacional:S_ExigibilidadeISS:1_IssRetido:1_Municipios:I", 110);
            dicionario.Add("Tabela:4_SimplesNacional:S_ExigibilidadeISS:2", 103);
            dicionario.Add("Tabela:4_SimplesNacional:S_ExigibilidadeISS:3", 103);
            dicionario.Add("Tabela:4_SimplesNacional:S_ExigibilidadeISS:5", 103);
            dicionario.Add("Tabela:4_SimplesNacional:N_ExigibilidadeISS:1_IssRetido:2_Municipios:D", 114);
            dicionario.Add("Tabela:4_SimplesNacional:N_ExigibilidadeISS:1_IssRetido:2_Municipios:I", 101);
            dicionario.Add("Tabela:4_SimplesNacional:N_ExigibilidadeISS:1_IssRetido:1_Municipios:I", 105);
            dicionario.Add("Tabela:4_SimplesNacional:N_ExigibilidadeISS:2", 103);
            dicionario.Add("Tabela:4_SimplesNacional:N_ExigibilidadeISS:3", 103);
            dicionario.Add("Tabela:4_SimplesNacional:N_ExigibilidadeISS:5", 103);

            return dicionario;
        }

        /// <summary>
        /// Maps one generic declaration into the service's tcInfRps: identification, the operation
        /// nature from the lookup table, values with a derived base and net amount, the NBS code,
        /// provider, taker and the IBS/CBS groups. envio supplies the lot complement, which holds
        /// the provider address and municipality name and the first service complement with the
        /// IBS/CBS rates.
        /// </summary>
        private void ConverteRps(nfsetipos.tcInfDeclaracaoPrestacaoServico declOrig, nfse_publica_rtc.tcInfRps rpsDest, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            nfsetipos.tcInfRps rpsOrig = declOrig.Rps;
            nfsetipos.tcComplementoLote complemento = envio.ComplementoLote;

            // rpsDest.id becomes the reference target of the InfRps signature. The RPS Id must
            // therefore be present, and since GetIdElement returns the first match, it should be
            // unique in the document.
            rpsDest.id = rpsOrig.Id;

            rpsDest.IdentificacaoRps = new nfse_publica_rtc.tcIdentificacaoRps();
            rpsDest.IdentificacaoRps.Numero = rpsOrig.IdentificacaoRps.Numero;
            rpsDest.IdentificacaoRps.Serie = rpsOrig.IdentificacaoRps.Serie;
            rpsDest.IdentificacaoRps.Tipo = rpsOrig.IdentificacaoRps.Tipo;
            rpsDest.DataEmissao = rpsOrig.DataEmissao;

            nfsetipos.tcDadosServico servOrig = declOrig.Servico;

            //verifica se a tabela gerada esta no arquivo de configuração
            string tabGerada = Funcoes.FunGenericas.BuscaComplementosConfigurador(complemento.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "TabelaNaturezaOperacao").Trim();
            if (tabGerada == null || tabGerada == "")
            {
                tabGerada = "1";
            }
            //verifica se o codigo municipio é cacador ou mafra
            if (complemento.DadosPrestador.Endereco.CodigoMunicipio == CACADOR)
            {
                tabGerada = "2";
            }
            else if (complemento.DadosPrestador.Endereco.CodigoMunicipio == MAFRA)
            {
                tabGerada = "3";
            }
            // OptanteSimplesNacional 1 counts as a Simples optant; any other value builds an N
            // key.
            bool simples = declOrig.OptanteSimplesNacional == 1;

            bool muniDif = (complemento != null) && (complemento.DadosPrestador.Endereco.CodigoMunicipio != declOrig.Servico.CodigoMunicipio);

            string chaveSimulada = GerarChave(tabGerada, simples, servOrig.ExigibilidadeISS, declOrig.Servico.IssRetido, muniDif);

            var dicionarioNatureza = ObterDicionarioNatureza();

            // On a hit, the table value replaces the RPS's own NaturezaOperacao. On a miss, the
            // RPS value is converted to int and sent unchanged, and the log records the miss.
            if (dicionarioNatureza.TryGetValue(chaveSimulada, out int valorRetornado))
            {
                rpsDest.NaturezaOperacao = valorRetornado;
                nfsecomum.Log.WriteLine("Chave criada " + chaveSimulada);
                nfsecomum.Log.WriteLine("Valor retornado " + valorRetornado);
            }
            else
            {
                rpsDest.NaturezaOperacao = Convert.ToInt32(rpsOrig.NaturezaOperacao);
                nfsecomum.Log.WriteLine("Nao deu certo a conversao");
            }

            rpsDest.OptanteSimplesNacional = declOrig.OptanteSimplesNacional;
            rpsDest.IncentivadorCultural = declOrig.IncentivoFiscal;
            rpsDest.Status = rpsOrig.Status;

            // A substituted RPS is sent only when the generic RPS names one; its number, series
            // and type are copied as they are.
            if (rpsOrig.RpsSubstituido != null)
            {
                rpsDest.RpsSubstituido = new nfse_publica_rtc.tcIdentificacaoRps();
                rpsDest.RpsSubstituido.Numero = rpsOrig.RpsSubstituido.Numero;
                rpsDest.RpsSubstituido.Serie = rpsOrig.RpsSubstituido.Serie;
                rpsDest.RpsSubstituido.Tipo = rpsOrig.RpsSubstituido.Tipo;
            }

            rpsDest.Servico = new nfse_publica_rtc.tcDadosServico();
            nfse_publica_rtc.tcDadosServico servDest = rpsDest.Servico;

            //valores
            nfsetipos.tcValoresDeclaracaoServico valOrig = declOrig.Servico.Valores;
            servDest.Valores = new nfse_publica_rtc.tcValores();
            nfse_publica_rtc.tcValores valDest = servDest.Valores;

            valDest.ValorServicos = valOrig.ValorServicos;
            valDest.ValorDeducoes = valOrig.ValorDeducoes;
            valDest.ValorDeducoesSpecified = valOrig.ValorDeducoesSpecified;
            valDest.ValorPis = valOrig.ValorPis;
            valDest.ValorPisSpecified = valOrig.ValorPisSpecified;
            valDest.ValorCofins = valOrig.ValorCofins;
            valDest.ValorCofinsSpecified = valOrig.ValorCofinsSpecified;
            valDest.ValorInss = valOrig.ValorInss;
            valDest.ValorInssSpecified = valOrig.ValorInssSpecified;
            valDest.ValorIr = valOrig.ValorIr;
            valDest.ValorIrSpecified = valOrig.ValorIrSpecified;
            valDest.ValorCsll = valOrig.ValorCsll;
            valDest.ValorCsllSpecified = valOrig.ValorCsllSpecified;
            valDest.IssRetido = declOrig.Servico.IssRetido;

            // With ISS retained (IssRetido 1), the computed ISS moves into ValorIssRetido and
            // ValorIss is sent as 0. Otherwise ValorIssRetido is 0 and marked as not specified.
            // Example: ValorIss 50 retained gives ValorIssRetido 50 and ValorIss 0.
            if (declOrig.Servico.IssRetido == 1)
            {
                valDest.ValorIssRetidoSpecified = true;
                valDest.ValorIssRetido = valOrig.ValorIss;
                valDest.ValorIss = 0;
                valDest.ValorIssSpecified = true;
            }
            else
            {
                valDest.ValorIss = valOrig.ValorIss;
                valDest.ValorIssSpecified = valOrig.ValorIssSpecified;
                valDest.ValorIssRetidoSpecified = false;
                valDest.ValorIssRetido = 0;
            }

            valDest.OutrasRetencoes = valOrig.OutrasRetencoes;
            valDest.OutrasRetencoesSpecified = valOrig.OutrasRetencoesSpecified;
            // The calculation base is the service value minus deductions and minus the
            // unconditional discount, each only when specified. Example: 1000 of services, 100 of
            // deductions and a 50 discount give 850.
            valDest.BaseCalculo = valOrig.ValorServicos;

            //base calculo
            if (valOrig.ValorDeducoesSpecified)
            {
                valDest.BaseCalculo -= valOrig.ValorDeducoes;
            }

            if (valOrig.DescontoIncondicionadoSpecified)
            {
                valDest.BaseCalculo -= valOrig.DescontoIncondicionado;
            }

            // Divides the generic rate by 100, so 5 becomes 0.05.
            valDest.Aliquota = valOrig.Aliquota / 100;
            valDest.AliquotaSpecified = valOrig.AliquotaSpecified;
            valDest.ValorLiquidoNfseSpecified = true;

            //liquido nfse
            valDest.ValorLiquidoNfse = valOrig.ValorServicos - valDest.ValorIssRetido;
            // The net value is services minus retained ISS, then minus each specified PIS, COFINS,
            // INSS, IR, CSLL, other retentions and both discounts. Example: 1000 of services, 50
            // retained ISS, 6.50 PIS and 30 COFINS give 913.50. ValorIssRetido is 0 when ISS is
            // not retained, so the first subtraction then changes nothing.
            if (valOrig.ValorPisSpecified)
            {
                valDest.ValorLiquidoNfse -= valOrig.ValorPis;
            }
            if (valOrig.ValorCofinsSpecified)
            {
                valDest.ValorLiquidoNfse -= valOrig.ValorCofins;
            }
            if (valOrig.ValorInssSpecified)
            {
                valDest.ValorLiquidoNfse -= valOrig.ValorInss;
            }
            if (valOrig.ValorIrSpecified)
            {
                valDest.ValorLiquidoNfse -= valOrig.ValorIr;
            }
            if (valOrig.ValorCsllSpecified)
            {
                valDest.ValorLiquidoNfse -= valOrig.ValorCsll;
            }
            if (valOrig.OutrasRetencoesSpecified)
            {
                valDest.ValorLiquidoNfse -= valOrig.OutrasRetencoes;
            }
            if (valOrig.DescontoIncondicionadoSpecified)
            {
                valDest.ValorLiquidoNfse -= valOrig.DescontoIncondicionado;
            }
            if (valOrig.DescontoCondicionadoSpecified)
            {
                valDest.ValorLiquidoNfse -= valOrig.DescontoCondicionado;
            }

            // The discounts are copied after the net value is computed. The order makes no
            // difference, because the calculation reads valOrig, not valDest.
            valDest.DescontoIncondicionado = valOrig.DescontoIncondicionado;
            valDest.DescontoIncondicionadoSpecified = valOrig.DescontoIncondicionadoSpecified;
            valDest.DescontoCondicionado = valOrig.DescontoCondicionado;
            valDest.DescontoCondicionadoSpecified = valOrig.DescontoCondicionadoSpecified;

            servDest.ItemListaServico = servOrig.ItemListaServico;
            servDest.Discriminacao = servOrig.Discriminacao;
            servDest.CodigoMunicipio = servOrig.CodigoMunicipio;
            // The NBS code is required. Dots are stripped and the digits parsed, so 1.2345 becomes
            // 12345. A null code, or one that parses to 0, throws ArgumentException and stops the
            // whole send; non-numeric text throws FormatException from Convert.ToInt32.
            if (servOrig.CodigoNbs != null && Convert.ToInt32(servOrig.CodigoNbs.Replace(".", "")) != 0)
            {
                servDest.cNBS = Convert.ToInt32(servOrig.CodigoNbs.Replace(".", ""));
                servDest.cNBSSpecified = true;
            }
            else
            {
                throw new ArgumentException("É necessário informar o código NBS");
            }

            //prestador
            rpsDest.Prestador = new nfse_publica_rtc.tcIdentificacaoPrestador();

            // The provider block carries no id here. Only the query requests set Prestador.id,
            // because only they sign that element.
            rpsDest.Prestador.Item = declOrig.Prestador.CpfCnpj.Item;
            rpsDest.Prestador.InscricaoMunicipal = declOrig.Prestador.InscricaoMunicipal;

            //tomador
            if (declOrig.Tomador != null)
            {
                rpsDest.Tomador = new nfse_publica_rtc.tcDadosTomador();
                nfse_publica_rtc.tcDadosTomador tomaDest = rpsDest.Tomador;
                nfsetipos.tcDadosTomador tomaOrig = declOrig.Tomador;

                if (tomaOrig.IdentificacaoTomador != null)
                {
                    tomaDest.IdentificacaoTomador = new nfse_publica_rtc.tcIdentificacaoTomador();

                    if (tomaOrig.IdentificacaoTomador.CpfCnpj != null)
                    {
                        tomaDest.IdentificacaoTomador.CpfCnpj = new nfse_publica_rtc.tcCpfCnpj();
                        // Only an explicit CNPJ choice maps to Cnpj; every other generic choice
                        // value is sent as Cpf.
                        tomaDest.IdentificacaoTomador.CpfCnpj.ItemElementName = (tomaOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CNPJ) ? nfse_publica_rtc.ItemChoiceType.Cnpj : nfse_publica_rtc.ItemChoiceType.Cpf;
                        tomaDest.IdentificacaoTomador.CpfCnpj.Item = tomaOrig.IdentificacaoTomador.CpfCnpj.Item;
                    }

                    tomaDest.IdentificacaoTomador.InscricaoMunicipal = tomaOrig.IdentificacaoTomador.InscricaoMunicipal;
                }

                tomaDest.RazaoSocial = tomaOrig.RazaoSocial;

                if (tomaOrig.Endereco != null)
                {
                    tomaDest.Endereco = new nfse_publica_rtc.tcEndereco();
                    tomaDest.Endereco.Endereco = tomaOrig.Endereco.Endereco;
                    tomaDest.Endereco.Numero = tomaOrig.Endereco.Numero;
                    tomaDest.Endereco.Complemento = tomaOrig.Endereco.Complemento;
                    tomaDest.Endereco.Bairro = tomaOrig.Endereco.Bairro;
                    tomaDest.Endereco.CodigoMunicipio = tomaOrig.Endereco.CodigoMunicipio;
                    tomaDest.Endereco.CodigoMunicipioSpecified = tomaOrig.Endereco.CodigoMunicipioSpecified;
                    tomaDest.Endereco.Uf = tomaOrig.Endereco.Uf;
                    // Cep is copied only when present, so otherwise the destination keeps its
                    // default.
                    if (tomaOrig.Endereco.Cep != null)
                    {
                        tomaDest.Endereco.Cep = tomaOrig.Endereco.Cep;
                    }
                }

                if (tomaOrig.Contato != null)
                {
                    tomaDest.Contato = new nfse_publica_rtc.tcContato();
                    tomaDest.Contato.Telefone = tomaOrig.Contato.Telefone;
                    tomaDest.Contato.Email = tomaOrig.Contato.Email;
                }
            }

            // The IBS/CBS groups are built only when the declaration carries IBSCBS. The incidence
            // locality takes the service's municipality code and the provider's municipality name
            // from the lot complement.
            if (declOrig.IBSCBS != null)
            {
                rpsDest.IBSCBS = new nfse_publica_rtc.tcRTCIBSCBS();
                rpsDest.IBSCBS.cLocalidadeIncid = servOrig.CodigoMunicipio;
                rpsDest.IBSCBS.xLocalidadeIncid = envio.ComplementoLote.NomeMunicipioPrestador;

                // pRedutor is filled only for government purchases, and once gCompraGov exists its
                // pRedutor must be present, since .Value throws InvalidOperationException on null.
                if (declOrig.IBSCBS.valores.trib != null && declOrig.IBSCBS.valores.trib.gCompraGov != null)
                {
                    rpsDest.IBSCBS.pRedutor = declOrig.IBSCBS.valores.trib.gCompraGov.pRedutor.Value;
                }

                // totCIBS is created even when trib is null; in that case none of its members are
                // filled.
                rpsDest.IBSCBS.totCIBS = new nfse_publica_rtc.tcRTCTotalCIBS();
                if (declOrig.IBSCBS.valores.trib != null)
                {
                    if (declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gIBS != null)
                    {
                        rpsDest.IBSCBS.totCIBS.gIBS = new nfse_publica_rtc.tcRTCTotalIBS();
                        rpsDest.IBSCBS.totCIBS.gIBS.gIBSMunTot = new nfse_publica_rtc.tcRTCTotalIBSMun();

                        if (declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gIBS.gIBSMun.vDif != null)
                        {
                            rpsDest.IBSCBS.totCIBS.gIBS.gIBSMunTot.vDifMun = declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gIBS.gIBSMun.vDif.Value;
                        }
                        // vDifMunSpecified, and vDifUFSpecified below, are set true whether or not
                        // vDif was given, so an absent deferral is written as 0.
                        rpsDest.IBSCBS.totCIBS.gIBS.gIBSMunTot.vDifMunSpecified = true;

                        if (declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gIBS.gIBSMun.vIBSMun != null)
                        {
                            rpsDest.IBSCBS.totCIBS.gIBS.gIBSMunTot.vIBSMun = declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gIBS.gIBSMun.vIBSMun.Value;
                        }

                        rpsDest.IBSCBS.totCIBS.gIBS.gIBSUFTot = new nfse_publica_rtc.tcRTCTotalIBSUF();

                        if (declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gIBS.gIBSUF.vDif != null)
                        {
                            rpsDest.IBSCBS.totCIBS.gIBS.gIBSUFTot.vDifUF = declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gIBS.gIBSUF.vDif.Value;
                        }
                        rpsDest.IBSCBS.totCIBS.gIBS.gIBSUFTot.vDifUFSpecified = true;

                        if (declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gIBS.gIBSUF.vIBSUF != null)
                        {
                            rpsDest.IBSCBS.totCIBS.gIBS.gIBSUFTot.vIBSUF = declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gIBS.gIBSUF.vIBSUF.Value;
                        }

                        // vIBS must be present whenever gIBS is, because .Value on a null nullable
                        // throws InvalidOperationException.
                        rpsDest.IBSCBS.totCIBS.gIBS.vIBSTot = declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gIBS.vIBS.Value;

                        if (declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gIBS.vCredPres != null)
                        {
                            decimal? calc = null;
                            if(declOrig.Servico != null && declOrig.Servico.IBSCBS != null 
                                && declOrig.Servico.IBSCBS.gIBSCBS != null && 
                                declOrig.Servico.IBSCBS.gIBSCBS.vBC != null)
                            {
                                // The IBS presumed-credit rate is the credit divided by the
                                // service base, rounded to 2 places. Example: 30 / 1000 = 0.03.
                                // Without a base, no gIBSCredPres group is written; a zero base
                                // leaves the rate at 0 instead of dividing.
                                calc = declOrig.Servico.IBSCBS.gIBSCBS.vBC.Value == 0 ? 0.0M : Math.Round(declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gIBS.vCredPres.Value / declOrig.Servico.IBSCBS.gIBSCBS.vBC.Value, 2);
                            }                            

                            if (calc != null)
                            {
                                // The rate is formatted with ToString in the current culture, and
                                // a decimal comma is swapped for a point: 0,03 under a comma
                                // culture becomes 0.03.
                                rpsDest.IBSCBS.totCIBS.gIBS.gIBSCredPres = new nfse_publica_rtc.tcRTCTotalIBSCredPres
                                {
                                    pCredPresIBS = calc.Value.ToString().Replace(",", "."),
                                    vCredPresIBS = declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gIBS.vCredPres.Value,
                                };
                            }                           
                        }
                    }

                    if (declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gCBS != null)
                    {
                        rpsDest.IBSCBS.totCIBS.gCBS = new nfse_publica_rtc.tcRTCTotalCBS();

                        // Unlike the IBS credit, the CBS credit group needs a base before it is
                        // built, and then uses rate 0 when the base is zero. Example: a credit of
                        // 45 over a base of 1500 gives 0.03.
                        if (declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gCBS.vCredPres != null && declOrig.Servico != null && declOrig.Servico.IBSCBS != null &&
                            declOrig.Servico.IBSCBS.gIBSCBS != null && declOrig.Servico.IBSCBS.gIBSCBS.vBC != null)
                        {
                            decimal calc = 0.0M;
                            if (declOrig.Servico != null && declOrig.Servico.IBSCBS != null && declOrig.Servico.IBSCBS.gIBSCBS != null && 
                                declOrig.Servico.IBSCBS.gIBSCBS.vBC.Value != 0)
                            {
                                calc = Math.Round(declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gCBS.vCredPres.Value / declOrig.Servico.IBSCBS.gIBSCBS.vBC.Value, 2);
                            }

                            rpsDest.IBSCBS.totCIBS.gCBS.gCBSCredPres = new nfse_publica_rtc.tcRTCTotalCBSCredPres
                            {
                                pCredPresCBS = calc.ToString().Replace(",", "."),
                                vCredPresCBS = declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gCBS.vCredPres.Value,
                            };
                        }
                        // vCBS and vDif must be present whenever gCBS is. vDifCBSSpecified is
                        // always true, so the CBS deferral is always written.
                        rpsDest.IBSCBS.totCIBS.gCBS.vCBS = declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gCBS.vCBS.Value;
                        rpsDest.IBSCBS.totCIBS.gCBS.vDifCBS = declOrig.IBSCBS.valores.trib.total.IBSCBSTot.gCBS.vDif.Value;
                        rpsDest.IBSCBS.totCIBS.gCBS.vDifCBSSpecified = true;
                    }

                    // Government-purchase rates come from the service's own IBSCBS data, not from
                    // the totals; each rate is written with a decimal point in the same way.
                    if (declOrig.Servico != null && declOrig.Servico.IBSCBS != null && declOrig.Servico.IBSCBS.gIBSCBS != null && declOrig.Servico.IBSCBS.gIBSCBS.gTribCompraGov != null)
                    {
                        rpsDest.IBSCBS.totCIBS.gTribCompraGov = new nfse_publica_rtc.tcRTCTotalTribCompraGov
                        {
                            pCBS = declOrig.Servico.IBSCBS.gIBSCBS.gTribCompraGov.pAliqCBS.ToString().Replace(",", "."),
                            pIBSMun = declOrig.Servico.IBSCBS.gIBSCBS.gTribCompraGov.pAliqIBSMun.ToString().Replace(",", "."),
                            pIBSUF = declOrig.Servico.IBSCBS.gIBSCBS.gTribCompraGov.pAliqIBSUF.ToString().Replace(",", "."),
                            vCBS = declOrig.Servico.IBSCBS.gIBSCBS.gTribCompraGov.vTribCBS.Value,
                            vIBSMun = declOrig.Servico.IBSCBS.gIBSCBS.gTribCompraGov.vTribIBSMun.Value,
                            vIBSUF = declOrig.Servico.IBSCBS.gIBSCBS.gTribCompraGov.vTribIBSUF.Value
                        };
                    }

                    if (declOrig.Servico != null && declOrig.Servico.IBSCBS != null && declOrig.Servico.IBSCBS.gIBSCBS != null && declOrig.Servico.IBSCBS.gIBSCBS.gTribRegular != null)
                    {
                        rpsDest.IBSCBS.totCIBS.gTribRegular = new nfse_publica_rtc.tcRTCTotalTribRegular
                        {
                            pAliqEfeRegCBS = declOrig.Servico.IBSCBS.gIBSCBS.gTribRegular.pAliqEfetRegCBS.ToString().Replace(",", "."),
                            pAliqEfeRegIBSMun = declOrig.Servico.IBSCBS.gIBSCBS.gTribRegular.pAliqEfetRegIBSMun.ToString().Replace(",", "."),
                            pAliqEfeRegIBSUF = declOrig.Servico.IBSCBS.gIBSCBS.gTribRegular.pAliqEfetRegIBSUF.ToString().Replace(",", "."),
                            vTribRegCBS = declOrig.Servico.IBSCBS.gIBSCBS.gTribRegular.vTribRegCBS.Value,
                            vTribRegIBSMun = declOrig.Servico.IBSCBS.gIBSCBS.gTribRegular.vTribRegIBSMun.Value,
                            vTribRegIBSUF = declOrig.Servico.IBSCBS.gIBSCBS.gTribRegular.vTribRegIBSUF.Value
                        };
                    }

                    // vTotNF takes the IBS/CBS base total vBCIBSCBS, which must be present
                    // whenever trib is.
                    rpsDest.IBSCBS.totCIBS.vTotNF = declOrig.IBSCBS.valores.trib.total.IBSCBSTot.vBCIBSCBS.Value;
                }

                // Only the first service complement supplies the per-sphere rates.
                // ComplementoServicos must hold at least one entry whenever IBSCBS is present, or
                // the [0] index throws.
                var servicoG = envio.ComplementoServicos[0].Servico;

                if (servicoG != null)
                {
                    // vBC is required once servicoG exists. The federal, municipal and state
                    // groups that follow are each created only when their source group exists, and
                    // each rate inside them only when present.
                    rpsDest.IBSCBS.valores = new nfse_publica_rtc.tcRTCValoresIBSCBS
                    {
                        vBC = servicoG.IBSCBS.gIBSCBS.vBC.Value
                    };

                    //Federal
                    if(servicoG.IBSCBS.gIBSCBS.gCBS != null)
                    {
                        rpsDest.IBSCBS.valores.fed = new nfse_publica_rtc.tcRTCValoresIBSCBSFed();

                        if (servicoG.IBSCBS.gIBSCBS.gCBS.gRed != null && servicoG.IBSCBS.gIBSCBS.gCBS.gRed.pAliqEfet != null)
                        {
                            // The rates are nullable numbers turned into text. ToString follows
                            // the current culture and Replace forces a decimal point, so 12,5
                            // becomes 12.5.
                            rpsDest.IBSCBS.valores.fed.pAliqEfetCBS = servicoG.IBSCBS.gIBSCBS.gCBS.gRed.pAliqEfet.ToString().Replace(",", ".");
                        }

                        if (servicoG.IBSCBS.gIBSCBS.gCBS.pCBS != null)
                        {
                            rpsDest.IBSCBS.valores.fed.pCBS = servicoG.IBSCBS.gIBSCBS.gCBS.pCBS.ToString().Replace(",", ".");
                        }

                        if (servicoG.IBSCBS.gIBSCBS.gCBS.gRed != null && servicoG.IBSCBS.gIBSCBS.gCBS.gRed.pRedAliq != null)
                        {
                            rpsDest.IBSCBS.valores.fed.pRedAliqCBS = servicoG.IBSCBS.gIBSCBS.gCBS.gRed.pRedAliq.ToString().Replace(",", ".");
                        }
                    }

                    //Municipal
                    if(servicoG.IBSCBS.gIBSCBS.gIBSMun != null)
                    {
                        rpsDest.IBSCBS.valores.mun = new nfse_publica_rtc.tcRTCValoresIBSCBSMun();

                        if (servicoG.IBSCBS.gIBSCBS.gIBSMun.gRed != null && servicoG.IBSCBS.gIBSCBS.gIBSMun.gRed.pAliqEfet != null)
                        {
                            rpsDest.IBSCBS.valores.mun.pAliqEfetMun = servicoG.IBSCBS.gIBSCBS.gIBSMun.gRed.pAliqEfet.ToString().Replace(",", ".");
                        }

                        if (servicoG.IBSCBS.gIBSCBS.gIBSMun.pIBSMun != null)
                        {
                            rpsDest.IBSCBS.valores.mun.pIBSMun = servicoG.IBSCBS.gIBSCBS.gIBSMun.pIBSMun.ToString().Replace(",", ".");
                        }

                        if (servicoG.IBSCBS.gIBSCBS.gIBSMun.gRed != null && servicoG.IBSCBS.gIBSCBS.gIBSMun.gRed.pRedAliq != null)
                        {
                            rpsDest.IBSCBS.valores.mun.pRedAliqMun = servicoG.IBSCBS.gIBSCBS.gIBSMun.gRed.pRedAliq.ToString().Replace(",", ".");
                        }
                    }

                    if (servicoG.IBSCBS.gIBSCBS.gIBSUF != null)
                    {
                        rpsDest.IBSCBS.valores.uf = new nfse_publica_rtc.tcRTCValoresIBSCBSUF();

                        if (servicoG.IBSCBS.gIBSCBS.gIBSUF.gRed != null && servicoG.IBSCBS.gIBSCBS.gIBSUF.gRed.pAliqEfet != null)
                        {
                            rpsDest.IBSCBS.valores.uf.pAliqEfetUF = servicoG.IBSCBS.gIBSCBS.gIBSUF.gRed.pAliqEfet.ToString().Replace(",", ".");
                        }

                        if (servicoG.IBSCBS.gIBSCBS.gIBSUF.pIBSUF != null)
                        {
                            rpsDest.IBSCBS.valores.uf.pIBSUF = servicoG.IBSCBS.gIBSCBS.gIBSUF.pIBSUF.ToString().Replace(",", ".");
                        }

                        if (servicoG.IBSCBS.gIBSCBS.gIBSUF.gRed != null && servicoG.IBSCBS.gIBSCBS.gIBSUF.gRed.pRedAliq != null)
                        {
                            rpsDest.IBSCBS.valores.uf.pRedAliqUF = servicoG.IBSCBS.gIBSCBS.gIBSUF.gRed.pRedAliq.ToString().Replace(",", ".");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the lot envelope at schema version 1.00 and converts every RPS in ListaRps.
        /// QuantidadeRps is copied as declared, not recounted, and the lot's CpfCnpj item goes into
        /// Cnpj whatever its choice.
        /// </summary>
        public nfse_publica_rtc.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            //enviar
            nfse_publica_rtc.EnviarLoteRpsEnvio enviarLoteRpsEnvio = new nfse_publica_rtc.EnviarLoteRpsEnvio();
            enviarLoteRpsEnvio.LoteRps = new nfse_publica_rtc.tcLoteRps();
            enviarLoteRpsEnvio.LoteRps.versao = "1.00";
            enviarLoteRpsEnvio.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            enviarLoteRpsEnvio.LoteRps.Cnpj = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            enviarLoteRpsEnvio.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            enviarLoteRpsEnvio.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;

            enviarLoteRpsEnvio.LoteRps.ListaRps = new nfse_publica_rtc.tcRps[orig.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length];
            for (int i = 0; i < orig.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length; i++)
            {
                enviarLoteRpsEnvio.LoteRps.ListaRps[i] = new nfse_publica_rtc.tcRps();
                enviarLoteRpsEnvio.LoteRps.ListaRps[i].InfRps = new nfse_publica_rtc.tcInfRps();
                ConverteRps(orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico, enviarLoteRpsEnvio.LoteRps.ListaRps[i].InfRps, orig);
            }
            return enviarLoteRpsEnvio;
        }

        /// <summary>
        /// Wraps only ListaRps[0] in a GerarNfseEnvio; the synchronous entry point sends work here
        /// only when QuantidadeRps is 1.
        /// </summary>
        public nfse_publica_rtc.GerarNfseEnvio ConverteGerarNfseEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_publica_rtc.GerarNfseEnvio gerarNfseEnvio = new nfse_publica_rtc.GerarNfseEnvio();
            gerarNfseEnvio.Rps = new nfse_publica_rtc.tcRps();
            gerarNfseEnvio.Rps.InfRps = new nfse_publica_rtc.tcInfRps();
            ConverteRps(orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico, gerarNfseEnvio.Rps.InfRps, orig);
            return gerarNfseEnvio;
        }

        /// <summary>
        /// Prestador.id is set to the CNPJ because BeltaroConsultarLoteRps signs the Prestador
        /// element by that id.
        /// </summary>
        public nfse_publica_rtc.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            //consulta
            nfse_publica_rtc.ConsultarLoteRpsEnvio consultarLoteRpsEnvio = new nfse_publica_rtc.ConsultarLoteRpsEnvio();
            consultarLoteRpsEnvio.Prestador = new nfse_publica_rtc.tcIdentificacaoPrestador();
            consultarLoteRpsEnvio.Prestador.id = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            consultarLoteRpsEnvio.Prestador.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            consultarLoteRpsEnvio.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            return consultarLoteRpsEnvio;
        }

        /// <summary>
        /// Maps one returned NFS-e into the generic schema. Any exception is logged and thrown on
        /// to the caller.
        /// </summary>
        private void ConverteNfse(nfse_publica_rtc.tcCompNfse orig, nfsetipos.tcCompNfse dest, string cnpj)
        {
            try
            {
                dest.Nfse = new nfsetipos.tcNfse();
                // The generic NFS-e is labelled version 2.00, whatever the service returned.
                dest.Nfse.versao = "2.00";

                dest.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                dest.Nfse.InfNfse.Id = orig.Nfse.InfNfse.id;

                // For each provider, integrador_nfse.xml decides the number format: with
                // numeroNotaPrefeitura set to s the number is kept as returned, and otherwise
                // retornaNumeroNfse shortens it. The file is read again for every converted note.
                if (CarregaParamNumeroNotaPrefeitura(cnpj))
                {
                    dest.Nfse.InfNfse.Numero = orig.Nfse.InfNfse.Numero;
                }
                else
                    dest.Nfse.InfNfse.Numero = retornaNumeroNfse(orig.Nfse.InfNfse.Numero);

                dest.Nfse.InfNfse.CodigoVerificacao = orig.Nfse.InfNfse.CodigoVerificacao;
                dest.Nfse.InfNfse.DataEmissao = orig.Nfse.InfNfse.DataEmissao;

                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();

                // Competencia arrives as text and is parsed with Convert.ToDateTime under the
                // current culture; text that cannot be parsed throws FormatException.
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia = Convert.ToDateTime(orig.Nfse.InfNfse.Competencia);
                // IncentivoFiscal is fixed at 2, and ExigibilidadeISS further down at 1; neither
                // is read from the reply.
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal = 2;

                // The RPS link is added only when number, series, a positive type and the RPS
                // issue date are all present; otherwise the note goes back without one.
                if (!(orig.Nfse.InfNfse.IdentificacaoRps == null || orig.Nfse.InfNfse.IdentificacaoRps.Numero == null || orig.Nfse.InfNfse.IdentificacaoRps.Serie == null || orig.Nfse.InfNfse.IdentificacaoRps.Tipo <= 0) &&
                    orig.Nfse.InfNfse.DataEmissaoRps != null)
                {
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps = new nfsetipos.tcInfRps();
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = orig.Nfse.InfNfse.IdentificacaoRps.Numero;
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = orig.Nfse.InfNfse.IdentificacaoRps.Serie;
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = orig.Nfse.InfNfse.IdentificacaoRps.Tipo;
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = orig.Nfse.InfNfse.DataEmissaoRps;
                }

                if (orig.Nfse.InfNfse.IntermediarioServico != null)
                {
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Intermediario = new nfsetipos.tcDadosIntermediario();
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();

                    if (orig.Nfse.InfNfse.IntermediarioServico.Item != null)
                    {
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                        // The intermediary's identifier is always labelled CNPJ and cast to
                        // string; an item of another type makes the cast throw
                        // InvalidCastException.
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.CNPJ;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = (string)orig.Nfse.InfNfse.IntermediarioServico.Item;
                    }

                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = orig.Nfse.InfNfse.IntermediarioServico.InscricaoMunicipal;
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Intermediario.RazaoSocial = orig.Nfse.InfNfse.IntermediarioServico.RazaoSocial;
                }

                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = orig.Nfse.InfNfse.OptanteSimplesNacional;

                if (orig.Nfse.InfNfse.OrgaoGerador != null)
                {
                    dest.Nfse.InfNfse.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                    dest.Nfse.InfNfse.OrgaoGerador.CodigoMunicipio = orig.Nfse.InfNfse.OrgaoGerador.CodigoMunicipio;
                    dest.Nfse.InfNfse.OrgaoGerador.Uf = orig.Nfse.InfNfse.OrgaoGerador.Uf;
                }
                
                dest.Nfse.InfNfse.OutrasInformacoes = orig.Nfse.InfNfse.OutrasInformacoes;

                if (orig.Nfse.InfNfse.PrestadorServico != null)
                {
                    if (orig.Nfse.InfNfse.PrestadorServico.IdentificacaoPrestador != null)
                    {
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                        
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                        // Only the provider's identifier value is copied; ItemElementName keeps
                        // its default.
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = (string)orig.Nfse.InfNfse.PrestadorServico.IdentificacaoPrestador.Item;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = orig.Nfse.InfNfse.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
                    }

                    if (orig.Nfse.InfNfse.PrestadorServico.Endereco != null)
                    {
                        dest.Nfse.InfNfse.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                        dest.Nfse.InfNfse.EnderecoPrestadorServico.Bairro = orig.Nfse.InfNfse.PrestadorServico.Endereco.Bairro;
                        dest.Nfse.InfNfse.EnderecoPrestadorServico.Cep = orig.Nfse.InfNfse.PrestadorServico.Endereco.Cep;
                        dest.Nfse.InfNfse.EnderecoPrestadorServico.CodigoMunicipio = orig.Nfse.InfNfse.PrestadorServico.Endereco.CodigoMunicipio;
                        dest.Nfse.InfNfse.EnderecoPrestadorServico.CodigoMunicipioSpecified = orig.Nfse.InfNfse.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                        if (orig.Nfse.InfNfse.PrestadorServico.Endereco.CodigoPais != null)
                        {
                            // CodigoPais arrives as text and is parsed to int; its Specified flag
                            // is set only when a value was present.
                            dest.Nfse.InfNfse.EnderecoPrestadorServico.CodigoPais = Convert.ToInt32(orig.Nfse.InfNfse.PrestadorServico.Endereco.CodigoPais);
                            dest.Nfse.InfNfse.EnderecoPrestadorServico.CodigoPaisSpecified = true;
                        }
                        if (!string.IsNullOrEmpty(orig.Nfse.InfNfse.PrestadorServico.Endereco.Complemento))
                            dest.Nfse.InfNfse.EnderecoPrestadorServico.Complemento = orig.Nfse.InfNfse.PrestadorServico.Endereco.Complemento;
                        dest.Nfse.InfNfse.EnderecoPrestadorServico.Endereco = orig.Nfse.InfNfse.PrestadorServico.Endereco.Endereco;
                        dest.Nfse.InfNfse.EnderecoPrestadorServico.Numero = orig.Nfse.InfNfse.PrestadorServico.Endereco.Numero;
                        dest.Nfse.InfNfse.EnderecoPrestadorServico.Uf = orig.Nfse.InfNfse.PrestadorServico.Endereco.Uf;
                    }
                }

                if (orig.Nfse.InfNfse.Servico != null)
                {
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico = new nfsetipos.tcDadosServico();
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = orig.Nfse.InfNfse.Servico.CodigoMunicipio;
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.CodigoPais = orig.Nfse.InfNfse.Servico.CodigoPais;
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Discriminacao = orig.Nfse.InfNfse.Servico.Discriminacao;
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = orig.Nfse.InfNfse.Servico.ItemListaServico;
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 1;

                    if (orig.Nfse.InfNfse.Servico.Valores != null)
                    {
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = orig.Nfse.InfNfse.Servico.Valores.Aliquota;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = orig.Nfse.InfNfse.Servico.Valores.AliquotaSpecified;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = orig.Nfse.InfNfse.Servico.Valores.DescontoCondicionado;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = orig.Nfse.InfNfse.Servico.Valores.DescontoCondicionadoSpecified;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = orig.Nfse.InfNfse.Servico.Valores.DescontoIncondicionado;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = orig.Nfse.InfNfse.Servico.Valores.DescontoIncondicionadoSpecified;
                        // In the generic schema IssRetido sits on Servico rather than inside
                        // Valores, so it is moved up one level here.
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.IssRetido = orig.Nfse.InfNfse.Servico.Valores.IssRetido;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = orig.Nfse.InfNfse.Servico.Valores.OutrasRetencoes;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = orig.Nfse.InfNfse.Servico.Valores.OutrasRetencoesSpecified;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = orig.Nfse.InfNfse.Servico.Valores.ValorCofins;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = orig.Nfse.InfNfse.Servico.Valores.ValorCofinsSpecified;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = orig.Nfse.InfNfse.Servico.Valores.ValorCsll;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = orig.Nfse.InfNfse.Servico.Valores.ValorCsllSpecified;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = orig.Nfse.InfNfse.Servico.Valores.ValorDeducoes;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = orig.Nfse.InfNfse.Servico.Valores.ValorDeducoesSpecified;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = orig.Nfse.InfNfse.Servico.Valores.ValorInss;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = orig.Nfse.InfNfse.Servico.Valores.ValorInssSpecified;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = orig.Nfse.InfNfse.Servico.Valores.ValorIr;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = orig.Nfse.InfNfse.Servico.Valores.ValorIrSpecified;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = orig.Nfse.InfNfse.Servico.Valores.ValorIss;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = orig.Nfse.InfNfse.Servico.Valores.ValorIssSpecified;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = orig.Nfse.InfNfse.Servico.Valores.ValorPis;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = orig.Nfse.InfNfse.Servico.Valores.ValorPisSpecified;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = orig.Nfse.InfNfse.Servico.Valores.ValorServicos;
                    }
                }

                if (orig.Nfse.InfNfse.TomadorServico != null)
                {
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador = new nfsetipos.tcDadosTomador();
                    if (orig.Nfse.InfNfse.TomadorServico.Contato != null)
                    {
                        // The contact is copied only if the e-mail or phone has non-blank text, so
                        // a contact made only of whitespace is dropped.
                        bool temContato = false;
                        if (orig.Nfse.InfNfse.TomadorServico.Contato.Email != null && orig.Nfse.InfNfse.TomadorServico.Contato.Email.Trim() != "")
                        {
                            temContato = true;
                        }
                        if (orig.Nfse.InfNfse.TomadorServico.Contato.Telefone != null && orig.Nfse.InfNfse.TomadorServico.Contato.Telefone.Trim() != "")
                        {
                            temContato = true;
                        }
                        if (temContato)
                        {
                            dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Contato = new nfsetipos.tcContato();
                            dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Contato.Email = orig.Nfse.InfNfse.TomadorServico.Contato.Email;
                            dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = orig.Nfse.InfNfse.TomadorServico.Contato.Telefone;
                        }
                    }
                    if (orig.Nfse.InfNfse.TomadorServico.Endereco != null)
                    {
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco = new nfsetipos.tcEndereco();
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = orig.Nfse.InfNfse.TomadorServico.Endereco.Bairro;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = orig.Nfse.InfNfse.TomadorServico.Endereco.Cep;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = orig.Nfse.InfNfse.TomadorServico.Endereco.CodigoMunicipio;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = orig.Nfse.InfNfse.TomadorServico.Endereco.CodigoMunicipioSpecified;
                        if (orig.Nfse.InfNfse.TomadorServico.Endereco.CodigoPais != null)
                        {
                            dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = Convert.ToInt32(orig.Nfse.InfNfse.TomadorServico.Endereco.CodigoPais);
                            dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPaisSpecified = true;
                        }
                        if (orig.Nfse.InfNfse.TomadorServico.Endereco.Complemento != null && !orig.Nfse.InfNfse.TomadorServico.Endereco.Complemento.Equals(""))
                            dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = orig.Nfse.InfNfse.TomadorServico.Endereco.Complemento;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco = orig.Nfse.InfNfse.TomadorServico.Endereco.Endereco;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Numero = orig.Nfse.InfNfse.TomadorServico.Endereco.Numero;
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = orig.Nfse.InfNfse.TomadorServico.Endereco.Uf;
                    }
                    if (orig.Nfse.InfNfse.TomadorServico.IdentificacaoTomador != null)
                    {
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                        if (orig.Nfse.InfNfse.TomadorServico.IdentificacaoTomador.CpfCnpj != null)
                        {
                            dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                            dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = orig.Nfse.InfNfse.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_publica_rtc.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.CNPJ : nfsetipos.ItemChoiceType.CPF;
                            dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item = orig.Nfse.InfNfse.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = orig.Nfse.InfNfse.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial = orig.Nfse.InfNfse.TomadorServico.RazaoSocial;
                }
            }
            catch(Exception e)
            {
                Log.WriteLine("Nota com erro 2: catch: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Maps the cancellation request. CodigoCancelamento C001 and the fixed reason text replace
        /// whatever the caller asked for, and the CpfCnpj item goes into Cnpj regardless of its
        /// choice.
        /// </summary>
        public nfse_publica_rtc.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_publica_rtc.CancelarNfseEnvio cancelarNfseEnvio = new nfse_publica_rtc.CancelarNfseEnvio();
            cancelarNfseEnvio.Pedido = new nfse_publica_rtc.tcPedidoCancelamento();
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento = new nfse_publica_rtc.tcInfPedidoCancelamento();
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.id = orig.Pedido.InfPedidoCancelamento.Id;
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_publica_rtc.tcIdentificacaoNfse();
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = "C001";
            cancelarNfseEnvio.Pedido.InfPedidoCancelamento.MotivoCancelamento = "Dados do tomador incorretos";

            return cancelarNfseEnvio;
        }

        /// <summary>
        /// Maps the cancellation reply. The two type checks are independent, and an item that
        /// matches neither leaves dest.Item null. A confirmation becomes one tcCancelamentoNfse
        /// with version 1.00 and cancellation code 2.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_publica_rtc.CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();

            if (orig.Item.GetType() == typeof(nfse_publica_rtc.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_publica_rtc.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)(dest.Item));
            }

            if (orig.Item.GetType() == typeof(nfse_publica_rtc.tcCancelamentoNfse))
            {
                nfse_publica_rtc.tcCancelamentoNfse cNfse = (nfse_publica_rtc.tcCancelamentoNfse)orig.Item;
                nfsetipos.RetCancelamento cNfseTemp = new nfsetipos.RetCancelamento();
                cNfseTemp.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                cNfseTemp.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                cNfseTemp.NfseCancelamento[0].versao = "1.00";
                nfsetipos.tcConfirmacaoCancelamento conf = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_publica_rtc.tcConfirmacaoCancelamento origConf = cNfse.Confirmacao;
                conf.Pedido = new nfsetipos.tcPedidoCancelamento();
                conf.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                conf.Pedido.InfPedidoCancelamento.Id = origConf.Pedido.InfPedidoCancelamento.id;
                conf.Pedido.InfPedidoCancelamento.CodigoCancelamento = 2;
                conf.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.CNPJ;
                conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj;

                conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                // The same number rule as in ConverteNfse, keyed on the CNPJ echoed back in the
                // confirmation.
                if (CarregaParamNumeroNotaPrefeitura(origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj))
                {
                    conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                }
                else
                    conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = retornaNumeroNfse(origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
                conf.DataHora = origConf.DataHoraCancelamento;
                cNfseTemp.NfseCancelamento[0].Confirmacao = conf;
                dest.Item = cNfseTemp;
            }
            return dest;
        }


        public nfse_publica_rtc.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            nfse_publica_rtc.ConsultarNfseRpsEnvio consultarNfseRpsEnvio = new nfse_publica_rtc.ConsultarNfseRpsEnvio();
            consultarNfseRpsEnvio.IdentificacaoRps = new nfse_publica_rtc.tcIdentificacaoRps();
            consultarNfseRpsEnvio.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            consultarNfseRpsEnvio.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            consultarNfseRpsEnvio.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;

            consultarNfseRpsEnvio.Prestador = new nfse_publica_rtc.tcIdentificacaoPrestador();
            // id is the CNPJ so the Prestador element can be signed by reference, as in the lot
            // query.
            consultarNfseRpsEnvio.Prestador.id = orig.Prestador.CpfCnpj.Item;
            consultarNfseRpsEnvio.Prestador.Item = orig.Prestador.CpfCnpj.Item;
            consultarNfseRpsEnvio.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;

            return consultarNfseRpsEnvio;
        }

        public nfse_publica_rtc.ConsultarNfseFaixaEnvio ConverteConsultarNfseFaixaEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            // A single-number range: NumeroNfseInicial is sent as both ends, and the request's
            // NumeroNfseFinal is not sent; BeltaroConsultarNfse uses it only to filter the reply.
            string nNfse = orig.Faixa.NumeroNfseInicial;

            nfse_publica_rtc.ConsultarNfseFaixaEnvio consultarNfseFaixaEnvio = new nfse_publica_rtc.ConsultarNfseFaixaEnvio();
            consultarNfseFaixaEnvio.Faixa = new nfse_publica_rtc.ConsultarNfseFaixaEnvioFaixa();
            consultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = nNfse;
            consultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = nNfse;

            consultarNfseFaixaEnvio.Prestador = new nfse_publica_rtc.tcIdentificacaoPrestador();
            consultarNfseFaixaEnvio.Prestador.id = orig.Prestador.CpfCnpj.Item;
            consultarNfseFaixaEnvio.Prestador.Item = orig.Prestador.CpfCnpj.Item;
            consultarNfseFaixaEnvio.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;

            return consultarNfseFaixaEnvio;
        }


        /// <summary>
        /// Reduces a service note number to a plain integer. A trimmed length over 11 drops the
        /// first four characters and parses the rest as long, which removes leading zeros, so
        /// 123400000456 becomes 456. The result is then parsed as int. If that fails, it is parsed
        /// again without its first character, so E77 becomes 77, and a second failure throws.
        /// </summary>
        public static string retornaNumeroNfse(string numeroNfse)
        {
            int numNota = 0;
            if (numeroNfse.Trim().Length > 11)
            {
                numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();
            }

            if (numeroNfse != null && numeroNfse != "")
            {
                try
                {
                    numNota = int.Parse(numeroNfse);
                }
                catch
                {
                    numNota = int.Parse(numeroNfse.Substring(1));
                }
            }

            return numNota.ToString();
        }

        /// <summary>
        /// Reads integrador_nfse.xml from a relative path on every call, with XmlResolver null so
        /// external entities are not fetched. The root is taken as the document's second node,
        /// which assumes an XML declaration comes first. For each entry whose first child's text
        /// equals cnpj, later siblings named numeroNotaPrefeitura set the value, and the last one
        /// wins. Only a lowercase s returns true, and a file that cannot be opened makes Load
        /// throw.
        /// </summary>
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load("integrador_nfse.xml");
            XmlNode node = doc.FirstChild.NextSibling;
            string numeroNotaPrefeitura = "";
            foreach (XmlNode nd in node)
            {
                XmlNode child = nd.FirstChild;
                if (child.InnerText.Equals(cnpj))
                {
                    child = child.NextSibling;
                    while (child != null)
                    {
                        if (child.LocalName.Equals("numeroNotaPrefeitura"))
                            numeroNotaPrefeitura = child.InnerText;
                        child = child.NextSibling;
                    }
                }
            }
            return numeroNotaPrefeitura.Equals("s");
        }

        /// <summary>
        /// Finds the referenced element by its id attribute, also where the id is a CNPJ, which is
        /// not an XML name and which SignedXml's own lookup refuses.
        /// </summary>
        public class SignedXmlPorId : SignedXml
        {
            public SignedXmlPorId(XmlElement elemento) : base(elemento) { }

            /// <summary>
            /// Builds an XPath from idValue and selects the first element anywhere in the document
            /// whose id attribute equals it; null comes back when nothing matches.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                return (XmlElement)document.SelectSingleNode("//*[@id='" + idValue + "']");
            }
        }

        /// <summary>
        /// Creates an enveloped XML-DSig signature over one element: the first element with local
        /// name tagAssinar in any namespace, referenced as # plus its idRef attribute,
        /// canonicalized with C14N without comments, with the certificate placed in KeyInfo. The
        /// Signature goes in as the next sibling of that element, not inside it, and doc is changed
        /// in place. The certificate must carry a usable private key.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tagAssinar, string idRef, ref XmlDocument doc)
        {
            XmlNode node = doc.GetElementsByTagName(tagAssinar, "*")[0];

            SignedXml asx = new SignedXmlPorId((XmlElement)node);

            // Add the key to the SignedXml document.
            asx.SigningKey = certificado.PrivateKey;

            Reference reference = new Reference("#" + node.Attributes[idRef].Value);
            // The enveloped transform removes any Signature inside the referenced element before
            // the digest is taken; since this signature is placed beside the element, the digest
            // covers the element's content as serialized.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform(false));
            reference.AddTransform(new XmlDsigC14NTransform(false));
            asx.AddReference(reference);

            KeyInfo info = new KeyInfo();
            info.AddClause(new KeyInfoX509Data(certificado));
            asx.KeyInfo = info;

            asx.ComputeSignature();

            XmlElement xmldsigSignature = asx.GetXml();

            node.ParentNode.InsertAfter(xmldsigSignature, node);
        }
    }
}
