// Does the host program's part: creates the plug-in as an nfsecomum.IPluginSolucao, reads a request
// from XML, calls one operation against a URL with a certificate and prints the plug-in's answer.
// Uso, from the output folder (the plug-in reads integrador_nfse.xml and nfse_publica_rtc.xsd there):
//   mono example.exe OPERACAO REQUISICAO.xml URL CERTIFICADO.pfx SENHA
namespace exemplo
{
    using System;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml.Serialization;
    using nfsecomum;

    public static class Programa
    {
        public static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("uso: mono example.exe OPERACAO REQUISICAO.xml URL CERTIFICADO.pfx SENHA");
                return 2;
            }
            string operacao = args[0], arquivo = args[1], url = args[2];

            IPluginSolucao plugin = new plugins.plugin_publica_rtc();
            string versao = "", producao = "", homologacao = "", resposta = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Console.WriteLine("Versao: " + versao + "\nProducao: " + producao + "\nHomologacao: " + homologacao);

            X509Certificate2 certificado = new X509Certificate2(args[3], args[4]);
            if (operacao == "EnviarLoteRps")
                plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
            else if (operacao == "EnviarLoteRpsSincrono")
                // 5 attempts 1 second apart when a lot of several RPS is polled.
                plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, 5, 1, ref resposta);
            else if (operacao == "ConsultarLoteRps")
                plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
            else if (operacao == "CancelarNfse")
                plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(arquivo), url, certificado, ref resposta);
            else if (operacao == "ConsultarNfseRps")
                plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(arquivo), url, certificado, ref resposta);
            else if (operacao == "ConsultarNfse")
                plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(arquivo), url, certificado, ref resposta);
            else
            {
                Console.Error.WriteLine("operacao desconhecida: " + operacao);
                return 2;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        // Reads the request with XmlSerializer, as the host does.
        private static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}
