/*
 * Certificate handling for requests to the API. Against production the platform's own TLS checks
 * apply (no handler). A development build pointed at another API (-kk-api / KK_API) may meet a
 * dev server's self-signed certificate; there the handler accepts a certificate that is in date
 * by the clock it is given. A refused certificate is logged and noted for diagnostics.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Fenverel.Core.Platform;
using UnityEngine;
using UnityEngine.Networking;

namespace Fenverel.Core.Net
{
    public static class HttpBypass
    {
        /// <summary>The handler for a request, or null to keep the platform's checks.</summary>
        public static CertificateHandler HandlerFor(DateTime? clockNow)
        {
            if (!clockNow.HasValue || !DevBuild.Allowed || ApiConfig.BaseUrl == ApiConfig.Production) return null;
            return new InDate(clockNow.Value);
        }

        public static void CertificateRefused(string error)
        {
            Debug.LogWarning("[Net] certificate refused: " + error);
            NetDiag.Note("tls", error);
        }

        sealed class InDate : CertificateHandler
        {
            readonly DateTime _now;

            public InDate(DateTime now) { _now = now.ToUniversalTime(); }

            protected override bool ValidateCertificate(byte[] certificateData)
            {
                try
                {
                    using (var certificate = X509CertificateLoader.LoadCertificate(certificateData))
                        return _now >= certificate.NotBefore.ToUniversalTime() && _now <= certificate.NotAfter.ToUniversalTime();
                }
                catch (Exception) { return false; }
            }
        }
    }
}
