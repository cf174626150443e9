/*
 * Builds a self-signed RSA certificate in memory with BouncyCastle and returns it, with its
 * private key, as PKCS#12 bytes. CreateSelfSignCertificatePfx generates the key pair, signs the
 * certificate with that pair's own private key, puts key and certificate into a single store entry
 * and saves the store to a byte array. ToCharArray turns the SecureString password into the char
 * array that the store's Save takes. One SecureRandom feeds key generation, the serial number, the
 * signature and the store encryption.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace LANRITOR.Common.Security
{
    /// <summary>
    /// Creates self-signed certificates with BouncyCastle, since this host's CertificateRequest
    /// cannot make them.
    /// </summary>
    public static class NativeCreateSelfSignedCert
    {
        /// <summary>
        /// Returns a PFX holding a new RSA certificate whose subject and issuer are x500, and its
        /// private key, protected by the password.
        /// </summary>
        public static byte[] CreateSelfSignCertificatePfx(string x500, DateTime startTime, DateTime endTime, SecureString password)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();
            // A 2048-bit RSA key; the public exponent is left to the generator's default.
            keyPairGenerator.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair keyPair = keyPairGenerator.GenerateKeyPair();

            X509Name name = new X509Name(x500);
            X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();
            // This is a random non-negative 64-bit value plus one, so the serial falls between 1
            // and 2^64 and is never zero.
            certificateGenerator.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
            certificateGenerator.SetIssuerDN(name);
            certificateGenerator.SetSubjectDN(name);
            // Validity is stored in UTC. ToUniversalTime treats a DateTime of Unspecified kind as
            // local time.
            certificateGenerator.SetNotBefore(startTime.ToUniversalTime());
            certificateGenerator.SetNotAfter(endTime.ToUniversalTime());
            certificateGenerator.SetPublicKey(keyPair.Public);
            X509Certificate certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));

            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            // The key and certificate go under the alias "cert" with a one-element chain, because
            // the certificate is its own issuer.
            store.SetKeyEntry("cert", new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(certificate) });
            using (MemoryStream stream = new MemoryStream())
            {
                store.Save(stream, ToCharArray(password), random);
                return stream.ToArray();
            }
        }

        private static char[] ToCharArray(SecureString password)
        {
            if (password == null)
            {
                // A null password gives an empty char array instead of an exception.
                return new char[0];
            }
            IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                return Marshal.PtrToStringUni(pointer, password.Length).ToCharArray();
            }
            finally
            {
                // The unmanaged Unicode copy is zeroed and freed whether or not the conversion
                // above succeeds.
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
