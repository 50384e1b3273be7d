/*
 * Implements the legacy ICertificatePolicy so a server certificate is accepted only when the
 * reported certificate problem code is zero.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace WEB2APIExpediaReceive
{
    public class CustomCertificatePolicy : ICertificatePolicy
    {
        public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem)
        {
            return certificateProblem == 0;
        }
    }
}
