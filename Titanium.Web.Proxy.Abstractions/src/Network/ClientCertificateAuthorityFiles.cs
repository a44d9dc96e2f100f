/*
 * Loads certificates from a file or a byte array. Text holding a PEM certificate marker is
 * imported as every PEM certificate block; any other input is loaded as one certificate.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Titanium.Web.Proxy.Abstractions.Network
{
    public static class ClientCertificateAuthorityFiles
    {
        public static X509Certificate2Collection Load(string path)
        {
            return Parse(File.ReadAllBytes(path));
        }

        public static X509Certificate2Collection Parse(byte[] content)
        {
            X509Certificate2Collection certificates = new X509Certificate2Collection();
            // The UTF-8 decode only serves to detect PEM text; binary input falls through to
            // loading the raw bytes.
            string text = Encoding.UTF8.GetString(content);
            if (text.Contains("BEGIN CERTIFICATE", StringComparison.Ordinal))
            {
                certificates.ImportFromPem(text.AsSpan());
            }
            else
            {
                certificates.Add(X509CertificateLoader.LoadCertificate(content));
            }

            return certificates;
        }
    }
}
