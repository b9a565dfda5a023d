// SUBSTITUTO (stub) do CNG do Windows para o Mono, que nao implementa
// CngKey.Import nem ECDsaCng. So os membros que ObvaTo.Cripto.Verificar chama;
// a verificacao ECDSA P-256 de verdade e feita pelo BouncyCastle.
// Compilado no ObvaTo apenas fora do Windows (ver src/DLL/ObvaTo.csproj).
using System;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    public sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    public sealed class CngAlgorithm
    {
        public static readonly CngAlgorithm Sha256 = new CngAlgorithm("SHA-256");
        public readonly string Algorithm;
        CngAlgorithm(string algoritmo) { Algorithm = algoritmo; }
    }

    public sealed class CngKey : IDisposable
    {
        const int MAGICA_P256 = 0x31534345; // "ECS1": chave publica ECDSA P-256
        static readonly X9ECParameters P256 = NistNamedCurves.GetByName("P-256");
        internal ECPublicKeyParameters Publica;

        // BCRYPT_ECCKEY_BLOB: magica, tamanho da coordenada, X, Y
        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPublicBlob || keyBlob == null || keyBlob.Length != 72
                || BitConverter.ToInt32(keyBlob, 0) != MAGICA_P256 || BitConverter.ToInt32(keyBlob, 4) != 32)
                throw new CryptographicException("blob de chave publica P-256 invalido");
            try
            {
                var ponto = P256.Curve.ValidatePoint(new BigInteger(1, keyBlob, 8, 32), new BigInteger(1, keyBlob, 40, 32));
                return new CngKey { Publica = new ECPublicKeyParameters(ponto, new ECDomainParameters(P256)) };
            }
            catch (ArgumentException e) { throw new CryptographicException(e.Message); }
        }

        public void Dispose() { }
    }

    public sealed class ECDsaCng : IDisposable
    {
        readonly CngKey chave;
        public ECDsaCng(CngKey key) { chave = key; }

        public int KeySize { get { return chave.Publica.Parameters.Curve.FieldSize; } }
        public CngAlgorithm HashAlgorithm = CngAlgorithm.Sha256;

        // assinatura no formato do CNG: r||s, 32 bytes cada
        public bool VerifyData(byte[] data, byte[] signature)
        {
            if (signature == null || signature.Length != 64) return false;
            byte[] resumo = DigestUtilities.CalculateDigest(HashAlgorithm.Algorithm, data);
            var v = new ECDsaSigner();
            v.Init(false, chave.Publica);
            return v.VerifySignature(resumo, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public void Dispose() { }
    }
}
