using System;
using System.Security.Cryptography.X509Certificates;

namespace BelneLia.AspenUFS
{
    /// <summary>
    /// The helper that AspenUFSWrapper carries encrypted in its resources and binds by reflection.
    /// </summary>
    public class AspenUFSCore
    {
        /// <summary>
        /// True only when the file's Authenticode signing certificate names Aspen in its subject
        /// and chains to a root this machine trusts. Any failure gives false; it never throws.
        /// </summary>
        public bool VerifyFileIsAspenSigned(string fileToCheck)
        {
            try
            {
                var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(fileToCheck));
                if (!certificate.Subject.Contains("Aspen"))
                {
                    return false;
                }
                using (var chain = new X509Chain())
                {
                    return chain.Build(certificate);
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
