// Stand-in for the host program's common library (nfsecomum and Funcoes): the plug-in interface
// and the helpers that the plug-in calls, written from their callers.
namespace nfsecomum
{
    using System;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml;
    using System.Xml.Schema;

    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        public static void WriteLine(string linha)
        {
            Console.Error.WriteLine(linha);
        }
    }

    public static class ValidadorXml
    {
        /// <summary>
        /// Validates the document against the schema file (a path from the working directory) and
        /// throws on the first error.
        /// </summary>
        public static void ValidaXML(string ns, string arquivoSchema, XmlDocument doc)
        {
            doc.Schemas.Add(ns, arquivoSchema);
            doc.Validate((sender, e) => { throw new XmlSchemaValidationException(e.Message, e.Exception); });
        }
    }
}

namespace Funcoes
{
    using System.Xml;

    public static class FunGenericas
    {
        /// <summary>
        /// The text of the child named 'chave' in the provider's entry of integrador_nfse.xml (the
        /// entry whose first child is the CNPJ), or "" where there is no such entry or child.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cnpj, string chave)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load("integrador_nfse.xml");
            foreach (XmlNode entrada in doc.DocumentElement.ChildNodes)
            {
                if (entrada.FirstChild != null && entrada.FirstChild.InnerText.Equals(cnpj) && entrada[chave] != null)
                    return entrada[chave].InnerText;
            }
            return "";
        }
    }
}
