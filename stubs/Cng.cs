/*
 * Stand-in for Windows' CNG, which Mono lacks: only the members that WechatFeatureLicense.Verify
 * calls. It reads an ECC public blob as a P-256 point and verifies a 64-byte r||s signature over
 * the SHA-256 of the data, handing the curve arithmetic to BouncyCastle. Built only off Windows.
 */
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography
{
    sealed class CngKeyBlobFormat
    {
        public static CngKeyBlobFormat EccPublicBlob { get; } = new CngKeyBlobFormat();
    }

    sealed class CngAlgorithm
    {
        public static CngAlgorithm Sha256 { get; } = new CngAlgorithm();
    }

    sealed class CngKey : IDisposable
    {
        internal ECPublicKeyParameters Key;

        /// <summary>Reads magic "ECS1", key length 32, then X and Y as a P-256 point.</summary>
        public static CngKey Import(byte[] blob, CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPublicBlob || blob.Length != 72 || Text.Encoding.ASCII.GetString(blob, 0, 4) != "ECS1" || BitConverter.ToInt32(blob, 4) != 32)
                throw new CryptographicException("无效的 ECC 公钥");
            X9ECParameters p = ECNamedCurveTable.GetByName("P-256");
            var q = p.Curve.ValidatePoint(new BigInteger(1, blob, 8, 32), new BigInteger(1, blob, 40, 32));
            return new CngKey { Key = new ECPublicKeyParameters(q, new ECDomainParameters(p)) };
        }

        public void Dispose() { }
    }

    sealed class ECDsaCng : IDisposable
    {
        readonly CngKey key;
        public ECDsaCng(CngKey key) { this.key = key; }
        public CngAlgorithm HashAlgorithm { get; set; } = CngAlgorithm.Sha256;

        public bool VerifyData(byte[] data, byte[] signature)
        {
            if (signature.Length != 64) return false;
            var signer = new ECDsaSigner();
            signer.Init(false, key.Key);
            using (SHA256 sha = SHA256.Create())
                return signer.VerifySignature(sha.ComputeHash(data), new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public void Dispose() { }
    }
}
