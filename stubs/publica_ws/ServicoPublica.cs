// Stand-in for the municipality's NFS-e SOAP web service: serves the seven operations of
// proxy_publica.ServicesService at http://127.0.0.1:PORT/nfse_integracao/Services with
// HttpListener, keeps its lots and NFS-e in memory and reads and writes the messages with the
// plug-in's nfse_publica_rtc classes.
namespace publica_ws
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Serialization;
    using nfse_publica_rtc;

    [XmlRoot(Namespace = "http://www.publica.inf.br")]
    public class ConsultarSituacaoLoteRpsResposta
    {
        public string NumeroLote;
        public string Situacao;
        public ListaMensagemRetorno ListaMensagemRetorno;
    }

    public class ServicoPublica
    {
        private const string SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string SERVICO = "http://service.nfse.integracao.ws.publica/";

        private class Nota
        {
            public string Cnpj;
            public string Rps;
            public tcCompNfse CompNfse;
            public bool Cancelada;
        }

        private class Lote
        {
            public string NumeroLote;
            public List<tcCompNfse> Notas = new List<tcCompNfse>();
            public List<tcMensagemRetorno> Erros = new List<tcMensagemRetorno>();
        }

        private readonly HttpListener ouvinte = new HttpListener();
        private readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
        private readonly List<Nota> notas = new List<Nota>();
        private long sequencia;

        public string Url { get; private set; }

        public ServicoPublica(int porta)
        {
            Url = "http://127.0.0.1:" + porta + "/nfse_integracao/Services";
            ouvinte.Prefixes.Add(Url + "/");
        }

        public void Inicia()
        {
            ouvinte.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        public static void Main(string[] args)
        {
            ServicoPublica servico = new ServicoPublica(int.Parse(args[0]));
            servico.Inicia();
            Console.WriteLine("publica_ws (stand-in for the municipal web service) at " + servico.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Atende()
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                XmlDocument envelope = new XmlDocument();
                envelope.Load(contexto.Request.InputStream);
                XmlElement pedido = envelope.GetElementsByTagName("Body", SOAP)[0].ChildNodes.OfType<XmlElement>().First();
                string resposta = Processa(pedido.LocalName, pedido["XML"].InnerText);

                XmlDocument saida = new XmlDocument();
                XmlElement corpo = (XmlElement)saida.AppendChild(saida.CreateElement("soap", "Envelope", SOAP)).AppendChild(saida.CreateElement("soap", "Body", SOAP));
                XmlElement retorno = (XmlElement)corpo.AppendChild(saida.CreateElement("ns2", pedido.LocalName + "Response", SERVICO)).AppendChild(saida.CreateElement("return"));
                retorno.InnerText = resposta;
                byte[] bytes = Encoding.UTF8.GetBytes(saida.OuterXml);
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.ContentLength64 = bytes.Length;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        /// <summary>
        /// Checks the message's signatures, then answers the operation with the message read into
        /// its nfse_publica_rtc class.
        /// </summary>
        public string Processa(string operacao, string mensagem)
        {
            ListaMensagemRetorno erro = VerificaAssinaturas(mensagem);
            switch (operacao)
            {
                case "RecepcionarLoteRps":
                    return Escreve(erro != null ? LoteRecusado(erro) : RecepcionarLoteRps(Le<EnviarLoteRpsEnvio>(mensagem).LoteRps));
                case "GerarNfse":
                    return Escreve(new GerarNfseResposta { Item = erro ?? GerarNfse(Le<GerarNfseEnvio>(mensagem).Rps.InfRps) });
                case "ConsultarSituacaoLoteRps":
                    return Escreve(erro != null ? new ConsultarSituacaoLoteRpsResposta { ListaMensagemRetorno = erro } : ConsultarSituacaoLoteRps(Le<ConsultarSituacaoLoteRpsEnvio>(mensagem)));
                case "ConsultarLoteRps":
                    return Escreve(new ConsultarLoteRpsResposta { Item = erro ?? ConsultarLoteRps(Le<ConsultarLoteRpsEnvio>(mensagem)) });
                case "ConsultarNfsePorRps":
                    return Escreve(new ConsultarNfseResposta { Item = erro ?? ConsultarNfsePorRps(Le<ConsultarNfseRpsEnvio>(mensagem)) });
                case "ConsultarNfseFaixa":
                    return Escreve(new ConsultarNfseFaixaResposta { Item = erro ?? ConsultarNfseFaixa(Le<ConsultarNfseFaixaEnvio>(mensagem)) });
                case "CancelarNfse":
                    return Escreve(new CancelarNfseResposta { Item = erro ?? CancelarNfse(Le<CancelarNfseEnvio>(mensagem).Pedido) });
            }
            throw new ArgumentException("Operação desconhecida: " + operacao);
        }

        private EnviarLoteRpsResposta RecepcionarLoteRps(tcLoteRps loteRps)
        {
            string chave = ChaveLote(loteRps.Cnpj, loteRps.NumeroLote);
            if (lotes.ContainsKey(chave))
                return LoteRecusado(Mensagens("E02", "Lote " + loteRps.NumeroLote + " já enviado pelo prestador"));

            // A lot with an RPS already issued is processed with errors and issues no NFS-e.
            Lote lote = new Lote { NumeroLote = loteRps.NumeroLote };
            foreach (tcRps rps in loteRps.ListaRps)
            {
                if (BuscaNota(loteRps.Cnpj, rps.InfRps.IdentificacaoRps) != null)
                    lote.Erros.Add(Mensagens("E03", "RPS " + rps.InfRps.IdentificacaoRps.Numero + " já emitido").MensagemRetorno[0]);
            }
            if (lote.Erros.Count == 0)
            {
                foreach (tcRps rps in loteRps.ListaRps)
                    lote.Notas.Add(Emite(loteRps.Cnpj, rps.InfRps));
            }
            lotes[chave] = lote;
            return new EnviarLoteRpsResposta
            {
                Items = new object[] { lote.NumeroLote, DateTime.Now, lote.NumeroLote },
                ItemsElementName = new[] { ItemsChoiceType3.NumeroLote, ItemsChoiceType3.DataRecebimento, ItemsChoiceType3.Protocolo }
            };
        }

        private object GerarNfse(tcInfRps rps)
        {
            if (BuscaNota((string)rps.Prestador.Item, rps.IdentificacaoRps) != null)
                return Mensagens("E03", "RPS " + rps.IdentificacaoRps.Numero + " já emitido");
            return new GerarNfseRespostaListaNfse { CompNfse = new[] { Emite((string)rps.Prestador.Item, rps) } };
        }

        private ConsultarSituacaoLoteRpsResposta ConsultarSituacaoLoteRps(ConsultarSituacaoLoteRpsEnvio envio)
        {
            Lote lote;
            if (!lotes.TryGetValue(ChaveLote((string)envio.Prestador.Item, envio.Protocolo), out lote))
                return new ConsultarSituacaoLoteRpsResposta { ListaMensagemRetorno = Mensagens("E04", "Protocolo " + envio.Protocolo + " não encontrado") };
            return new ConsultarSituacaoLoteRpsResposta { NumeroLote = lote.NumeroLote, Situacao = lote.Erros.Count > 0 ? "3" : "4" };
        }

        private object ConsultarLoteRps(ConsultarLoteRpsEnvio envio)
        {
            Lote lote;
            if (!lotes.TryGetValue(ChaveLote((string)envio.Prestador.Item, envio.Protocolo), out lote))
                return Mensagens("E04", "Protocolo " + envio.Protocolo + " não encontrado");
            if (lote.Erros.Count > 0)
                return new ListaMensagemRetorno { MensagemRetorno = lote.Erros.ToArray() };
            return new ConsultarLoteRpsRespostaListaNfse { CompNfse = lote.Notas.ToArray() };
        }

        private object ConsultarNfsePorRps(ConsultarNfseRpsEnvio envio)
        {
            Nota nota = BuscaNota((string)envio.Prestador.Item, envio.IdentificacaoRps);
            if (nota == null)
                return Mensagens("E05", "NFS-e não encontrada para o RPS " + envio.IdentificacaoRps.Numero);
            return new ConsultarNfseRespostaListaNfse { CompNfse = new[] { nota.CompNfse } };
        }

        private object ConsultarNfseFaixa(ConsultarNfseFaixaEnvio envio)
        {
            long inicial = long.Parse(envio.Faixa.NumeroNfseInicial);
            long final = long.Parse(envio.Faixa.NumeroNfseFinal);
            tcCompNfse[] encontradas = notas.Where(n => n.Cnpj == (string)envio.Prestador.Item && long.Parse(n.CompNfse.Nfse.InfNfse.Numero) >= inicial && long.Parse(n.CompNfse.Nfse.InfNfse.Numero) <= final).Select(n => n.CompNfse).ToArray();
            if (encontradas.Length == 0)
                return Mensagens("E05", "Nenhuma NFS-e na faixa informada");
            return new ConsultarNfseFaixaRespostaListaNfse { CompNfse = encontradas };
        }

        private object CancelarNfse(tcPedidoCancelamento pedido)
        {
            tcIdentificacaoNfse id = pedido.InfPedidoCancelamento.IdentificacaoNfse;
            Nota nota = notas.FirstOrDefault(n => n.Cnpj == id.Cnpj && n.CompNfse.Nfse.InfNfse.Numero == id.Numero);
            if (nota == null)
                return Mensagens("E05", "NFS-e " + id.Numero + " não encontrada");
            if (nota.Cancelada)
                return Mensagens("E06", "NFS-e " + id.Numero + " já cancelada");
            nota.Cancelada = true;
            return new tcCancelamentoNfse { Confirmacao = new tcConfirmacaoCancelamento { Pedido = pedido, DataHoraCancelamento = DateTime.Now } };
        }

        /// <summary>
        /// Issues the RPS's NFS-e: the year and an eleven-digit sequence as its number, and a
        /// verification code computed from the number and the provider.
        /// </summary>
        private tcCompNfse Emite(string cnpj, tcInfRps rps)
        {
            DateTime agora = DateTime.Now;
            string numero = agora.Year.ToString("0000") + (++sequencia).ToString("00000000000");
            string codigo;
            using (SHA1 sha = SHA1.Create())
                codigo = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(numero + cnpj)), 0, 4).Replace("-", "");

            tcInfNfse inf = new tcInfNfse();
            inf.id = "Nfse" + numero;
            inf.Numero = numero;
            inf.CodigoVerificacao = codigo;
            inf.DataEmissao = agora;
            inf.Competencia = rps.DataEmissao.ToString("yyyy-MM-dd");
            inf.IdentificacaoRps = rps.IdentificacaoRps;
            inf.DataEmissaoRps = rps.DataEmissao;
            inf.OptanteSimplesNacional = rps.OptanteSimplesNacional;
            inf.Servico = rps.Servico;
            inf.PrestadorServico = new tcDadosPrestador { IdentificacaoPrestador = new tcIdentificacaoPrestador { Item = cnpj, InscricaoMunicipal = rps.Prestador.InscricaoMunicipal } };
            inf.TomadorServico = rps.Tomador;

            tcCompNfse comp = new tcCompNfse { Nfse = new tcNfse { InfNfse = inf } };
            notas.Add(new Nota { Cnpj = cnpj, Rps = ChaveRps(rps.IdentificacaoRps), CompNfse = comp });
            return comp;
        }

        private Nota BuscaNota(string cnpj, tcIdentificacaoRps rps)
        {
            return notas.FirstOrDefault(n => n.Cnpj == cnpj && n.Rps == ChaveRps(rps));
        }

        private static string ChaveLote(string cnpj, string protocolo)
        {
            return cnpj + "|" + protocolo;
        }

        private static EnviarLoteRpsResposta LoteRecusado(ListaMensagemRetorno erro)
        {
            return new EnviarLoteRpsResposta { Items = new object[] { erro }, ItemsElementName = new[] { ItemsChoiceType3.ListaMensagemRetorno } };
        }

        private static string ChaveRps(tcIdentificacaoRps rps)
        {
            return rps.Numero + "|" + rps.Serie + "|" + rps.Tipo;
        }

        private static ListaMensagemRetorno Mensagens(string codigo, string mensagem)
        {
            return new ListaMensagemRetorno { MensagemRetorno = new[] { new tcMensagemRetorno { Codigo = codigo, Mensagem = mensagem } } };
        }

        /// <summary>
        /// Every message carries at least one xmldsig Signature, each checked with the
        /// certificate in its KeyInfo; null when all verify, else the error message.
        /// </summary>
        private static ListaMensagemRetorno VerificaAssinaturas(string mensagem)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(mensagem);
            XmlNodeList assinaturas = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (assinaturas.Count == 0)
                return Mensagens("E01", "Mensagem sem assinatura");
            foreach (XmlElement assinatura in assinaturas)
            {
                SignedXml signedXml = new plugins.plugin_publica_rtc.SignedXmlPorId(doc.DocumentElement);
                signedXml.LoadXml(assinatura);
                X509Certificate2 certificado = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.OfType<X509Certificate2>()).FirstOrDefault();
                if (certificado == null || !signedXml.CheckSignature(certificado, true))
                    return Mensagens("E01", "Assinatura inválida");
            }
            return null;
        }

        private static T Le<T>(string mensagem)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(mensagem));
        }

        private static string Escreve(object resposta)
        {
            StringWriter texto = new StringWriter();
            using (XmlWriter escritor = XmlWriter.Create(texto, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new XmlSerializer(resposta.GetType()).Serialize(escritor, resposta);
            return texto.ToString();
        }
    }
}
