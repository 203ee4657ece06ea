using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Evritra.CertificateValidation
{
    /// <summary>
    /// Checks the enveloped XML signature of a document: the signature must verify against the
    /// certificate it carries, and that certificate must chain to a root this machine trusts.
    /// </summary>
    public class XMLFileValidator
    {
        public TrustStatus GetTrustStatus(string path)
        {
            try
            {
                var document = new XmlDocument { PreserveWhitespace = true };
                document.Load(path);
                return GetTrustStatus(document);
            }
            catch (Exception)
            {
                return TrustStatus.NotTrusted;
            }
        }

        public TrustStatus GetTrustStatus(XmlDocument document)
        {
            var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count == 0)
            {
                return TrustStatus.NotSigned;
            }

            try
            {
                var signedXml = new SignedXml(document);
                signedXml.LoadXml((XmlElement)signatures[0]);
                var certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>()
                    .SelectMany(data => data.Certificates.Cast<X509Certificate2>())
                    .FirstOrDefault();
                return certificate != null && signedXml.CheckSignature(certificate, verifySignatureOnly: false)
                    ? TrustStatus.Trusted
                    : TrustStatus.NotTrusted;
            }
            catch (Exception)
            {
                return TrustStatus.NotTrusted;
            }
        }
    }
}
