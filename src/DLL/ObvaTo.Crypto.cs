/*
 * Computes a lowercase hex SHA-256 of a file and checks ECDSA P-256 signatures over SHA-256
 * against a public key in CNG EccPublicBlob form. Sha256Arquivo streams the file through the hash
 * and hands the digest to Hex, while Verificar stands alone.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObvaTo
{
    //
    // CRYPTO: sha256 + ECDSA P-256
    // --------------------------------------------------------------

    public static class Cripto
    {
        // sha256 de um arquivo em hex minusculo
        public static string Sha256Arquivo(string caminho)
        {
            // The file is opened read-only with FileShare.Read and a 64 KiB buffer; open errors
            // such as a missing file propagate to the caller.
            using (SHA256 h = SHA256.Create())
            using (FileStream fs = new FileStream(caminho, FileMode.Open,
                FileAccess.Read, FileShare.Read, 65536))
            {
                byte[] digest = h.ComputeHash(fs);
                return Hex(digest);
            }
        }

        public static string Hex(byte[] b)
        {
            StringBuilder s = new StringBuilder(b.Length * 2);
            // "x2" yields two lowercase digits per byte, e.g. 0x0A becomes "0a", so a 32-byte
            // digest becomes 64 characters.
            foreach (byte x in b) s.Append(x.ToString("x2"));
            return s.ToString();
        }

        // confere a assinatura ECDSA P-256 (sha256) dos dados com a chave publica
        // no formato EccPublicBlob
        public static bool Verificar(byte[] dados, byte[] assinatura, byte[] chavePublica)
        {
            // Only CryptographicException is turned into false; other exception types pass
            // through.
            try
            {
                using (CngKey key = CngKey.Import(chavePublica, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng d = new ECDsaCng(key))
                {
                    // Keys of any other size are rejected, so only P-256 keys verify.
                    if (d.KeySize != 256) return false;
                    d.HashAlgorithm = CngAlgorithm.Sha256;
                    return d.VerifyData(dados, assinatura);
                }
            }
            catch (CryptographicException) { return false; }
        }
    }
}
