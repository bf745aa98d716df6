// Client of the municipality's SOAP web service (SOAP 1.1, document/literal wrapped): each
// operation sends the signed message as the text of XML and returns the text of return.
namespace proxy_publica
{
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    /// <summary>
    /// This class sets no Url, so the caller sets the inherited Url before calling any operation.
    /// </summary>
    [WebServiceBinding(Name = "ServicesServiceSoapBinding", Namespace = ServicesService.NAMESPACE)]
    public class ServicesService : SoapHttpClientProtocol
    {
        /// <summary>
        /// NAMESPACE qualifies the wrapper element of every request and response through the
        /// attributes below.
        /// </summary>
        public const string NAMESPACE = "http://service.nfse.integracao.ws.publica/";

        private string Chama(string operacao, string xml)
        {
            // Invoke finds the SOAP metadata by the method name it gets. Each operacao string must
            // therefore equal the name of the public method that passes it. Index 0 of the result
            // array is the value of the return element.
            return (string)Invoke(operacao, new object[] { xml })[0];
        }

        /// <summary>
        /// The empty action sends an empty SOAPAction header. The request wrapper takes the method
        /// name in NAMESPACE, while the XML child and the return element are unqualified.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string RecepcionarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string XML)
        {
            // The message goes as the text of XML, so its markup is escaped, not embedded as child
            // elements.
            return Chama("RecepcionarLoteRps", XML);
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string GerarNfse([XmlElement(Form = XmlSchemaForm.Unqualified)] string XML)
        {
            return Chama("GerarNfse", XML);
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarSituacaoLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string XML)
        {
            return Chama("ConsultarSituacaoLoteRps", XML);
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string XML)
        {
            return Chama("ConsultarLoteRps", XML);
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string CancelarNfse([XmlElement(Form = XmlSchemaForm.Unqualified)] string XML)
        {
            return Chama("CancelarNfse", XML);
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfsePorRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string XML)
        {
            // The wrapper element name comes from the method name, so renaming the method changes
            // the operation that is called.
            return Chama("ConsultarNfsePorRps", XML);
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfseFaixa([XmlElement(Form = XmlSchemaForm.Unqualified)] string XML)
        {
            return Chama("ConsultarNfseFaixa", XML);
        }
    }
}
