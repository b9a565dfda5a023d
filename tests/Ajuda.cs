/*
 * Sets up and tears down the test environment. Cenario builds a throwaway folder tree under the
 * temp path, signs manifests with one P-256 key generated per process, gives Motor those folders
 * and that key, and collects every log line it writes. Servidor serves a folder over HTTP on
 * loopback, answering open-ended Range requests with 206 and recording each one. A test typically
 * creates a Cenario, writes client files, builds and signs a Manifesto, and may start a Servidor
 * on Site before running a Motor. Cenario.Main is the entry point of the child process that the
 * self-update test starts from a copy of the runtime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace ObvaTo.Testes
{
    // Pastas de um teste (raiz do launcher, cliente, estado, dados, site do servidor)
    // e a chave P-256 que assina os manifestos, entregue ao Motor por Opcoes.ChavePublica.
    class Cenario : IDisposable
    {
        /// <summary>
        /// Exists only in memory, so manifests signed in one test process verify only against the
        /// Publica computed in that same process.
        /// </summary>
        static readonly ECPrivateKeyParameters privada;
        /// <summary>
        /// Shared by every Cenario in the process, because both keys are static.
        /// </summary>
        public static readonly byte[] Publica;   // EccPublicBlob: "ECS1", 32, X, Y

        /// <summary>
        /// Runs once per process, before the first use of Cenario, so every test in the run signs
        /// with the same fresh key pair.
        /// </summary>
        static Cenario()
        {
            var g = new ECKeyPairGenerator();
            g.Init(new ECKeyGenerationParameters(new ECDomainParameters(NistNamedCurves.GetByName("P-256")), new SecureRandom()));
            var par = g.GenerateKeyPair();
            privada = (ECPrivateKeyParameters)par.Private;
            // BouncyCastle only exposes AffineXCoord and AffineYCoord on a normalized point, so
            // the point is normalized first.
            var q = ((ECPublicKeyParameters)par.Public).Q.Normalize();
            // Layout: 4 ASCII bytes, then the Int32 32 in BitConverter byte order, then X and Y at
            // 32 bytes each, for 72 bytes in all. This is exactly the length, coordinate size and
            // offsets that CngKey.Import checks.
            Publica = Arrays.ConcatenateAll(Encoding.ASCII.GetBytes("ECS1"), BitConverter.GetBytes(32),
                q.AffineXCoord.GetEncoded(), q.AffineYCoord.GetEncoded());
        }

        /// <summary>
        /// Cliente sits inside Raiz, so Raiz/reparo is beside the client rather than in it. Estado,
        /// Dados and Site are siblings of Raiz under Pasta.
        /// </summary>
        public readonly string Pasta, Raiz, Cliente, Estado, Dados, Site;
        public readonly List<string> Log = new List<string>();

        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so tests running in parallel never
        /// share a folder.
        /// </summary>
        public Cenario() : this(Path.Combine(Path.GetTempPath(), "melvavia-" + Guid.NewGuid().ToString("N"))) { }

        public Cenario(string pasta)
        {
            Pasta = pasta;
            Raiz = Path.Combine(pasta, "raiz");
            Cliente = Path.Combine(Raiz, "cliente");
            Estado = Path.Combine(pasta, "estado");
            Dados = Path.Combine(pasta, "dados");
            Site = Path.Combine(pasta, "site");
            // Creating Cliente also creates Raiz and Pasta. When the folders already exist, as in
            // Main, these calls change nothing.
            foreach (string d in new[] { Cliente, Estado, Dados, Site }) Directory.CreateDirectory(d);
        }

        public Motor Motor(string url = "", byte[] chave = null)
        {
            // An empty url is the default. A null key falls back to Publica, so a test only passes
            // chave to use a different key.
            var o = new Opcoes { Raiz = Raiz, Cliente = Cliente, Estado = Estado, DadosCliente = Dados, UrlAtualizacao = url, ChavePublica = chave ?? Publica };
            var m = new Motor(o);
            // Writes are locked on the same list that Registrou locks, so a line logged from
            // another thread cannot race a reader.
            m.Log = delegate(string s) { lock (Log) Log.Add(s); };
            return m;
        }

        /// <summary>
        /// Matches a substring of any logged line, not a whole line.
        /// </summary>
        public bool Registrou(string trecho) { lock (Log) return Log.Exists(l => l.Contains(trecho)); }

        public static string Escrever(string pasta, string rel, string conteudo)
        {
            string f = Path.Combine(pasta, rel);
            // rel may contain forward slashes, for example "modules/a.lua". Parent folders are
            // created so nested manifest paths can be written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, conteudo);
            return f;
        }

        public static string Ler(string pasta, string rel) { return File.ReadAllText(Path.Combine(pasta, rel)); }

        // manifesto com os arquivos como estao em `pasta`
        public static Manifesto Manifesto(int versao, string pasta, params string[] rels)
        {
            // Only the version varies; the date is a fixed string.
            var m = new Manifesto { Versao = versao, Data = "2026-12-11" };
            // Each rel serves both as the path under pasta that is read now and as the path stored
            // in the manifest. Its hash and size are therefore taken at this moment, and editing
            // the file afterwards makes it differ from the manifest.
            foreach (string r in rels) m.Arquivos.Add(Entrada(Path.Combine(pasta, r), r));
            return m;
        }

        public static Entrada Entrada(string arquivo, string rel)
        {
            return new Entrada { Hash = Cripto.Sha256Arquivo(arquivo), Tamanho = new FileInfo(arquivo).Length, Caminho = rel };
        }

        // grava manifest.txt e manifest.sig (base64 de r||s)
        public static void Assinar(string pasta, Manifesto m)
        {
            // The signature covers exactly the bytes written to manifest.txt, so any later edit of
            // the text, such as changing "versao\t2" to "versao\t3", invalidates it.
            byte[] txt = Encoding.UTF8.GetBytes(m.Escrever());
            // An HMAC-based k calculator makes the nonce deterministic, so signing the same
            // manifest again gives the same signature.
            var s = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            s.Init(true, privada);
            // The SHA-256 digest is signed, matching ECDsaCng.VerifyData, which hashes the data
            // with SHA-256 before verifying.
            var rs = s.GenerateSignature(DigestUtilities.CalculateDigest("SHA-256", txt));
            File.WriteAllBytes(Path.Combine(pasta, "manifest.txt"), txt);
            // Both r and s are left-padded to 32 bytes, so the signature is always 64 bytes. If r
            // were shorter, s would otherwise start at the wrong offset.
            File.WriteAllText(Path.Combine(pasta, "manifest.sig"), Convert.ToBase64String(
                Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]))));
        }

        // reparo/cliente.zip com entradas pelo caminho do manifesto
        public void CopiaReparo(string pasta, params string[] rels)
        {
            Directory.CreateDirectory(Path.Combine(Raiz, "reparo"));
            // Entry names are the manifest-relative paths, while the content is read from
            // pasta/rel at this moment.
            using (var z = ZipFile.Open(Path.Combine(Raiz, "reparo", "cliente.zip"), ZipArchiveMode.Create))
                foreach (string r in rels) z.CreateEntryFromFile(Path.Combine(pasta, r), r);
        }

        // copia do mono numa pasta temporaria: so dela roda o que pode trocar o executavel
        public string CopiarMono()
        {
            string mono = Path.Combine(Pasta, "mono", "mono");
            Directory.CreateDirectory(Path.GetDirectoryName(mono));
            // This copies the executable of the current process, which is the runtime. Motor can
            // then rename and replace the copy without touching the installed one.
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, mono);
            return mono;
        }

        public static Process Rodar(string exe, string args)
        {
            // The program is started directly with the arguments, and the wait is at most 120000
            // ms, which is two minutes.
            var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
            p.WaitForExit(120000);
            return p;
        }

        // pasta do build dos testes (o xunit roda uma copia sombra do assembly)
        public static string Bin(string nome) { return Aspas(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nome)); }

        public static string Aspas(string s) { return "\"" + s + "\""; }

        public void Dispose()
        {
            try
            {
                // Attributes are reset first, so a read-only file left by a test does not stop the
                // recursive delete. Any failure is swallowed so cleanup never fails a test.
                foreach (string f in Directory.GetFiles(Pasta, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
                Directory.Delete(Pasta, true);
            }
            catch { }
        }

        // Processo filho da autoatualizacao: Motor com a chave do teste, rodando de uma
        // copia do mono em pasta temporaria (o Motor renomeia o executavel em uso).
        // args: pasta do cenario, url, chave publica em base64
        static int Main(string[] a)
        {
            // The child exits with 99 unless it runs from a copy under the temp path, because
            // Motor renames the executable in use.
            if (!Process.GetCurrentProcess().MainModule.FileName.StartsWith(Path.GetTempPath())) return 99;
            // Cenario(string) rebuilds the same paths from the parent's folder. The key comes from
            // base64, because the child generates its own Publica.
            Motor m = new Cenario(a[0]).Motor(a[1], Convert.FromBase64String(a[2]));
            // Exit codes: 1 when Executar fails, 0 when the launcher was replaced, and 2 when
            // Executar succeeded without replacing it.
            return !m.Executar(true) ? 1 : m.LauncherAtualizado ? 0 : 2;
        }
    }

    // Servidor de atualizacao dos testes: arquivos estaticos de uma pasta, em 127.0.0.1,
    // com Range (206) para a retomada de um .part.
    class Servidor : IDisposable
    {
        readonly HttpListener ouvinte = new HttpListener();
        readonly string pasta;
        public readonly string Url;
        /// <summary>
        /// Holds each Range header received, in arrival order, so a test can check the resume
        /// offset. It is locked because the list is filled on the server thread.
        /// </summary>
        public readonly List<string> Faixas = new List<string>();

        public Servidor(string pasta)
        {
            this.pasta = pasta;
            // Port 0 lets the system pick a free port. The listener is stopped right away so
            // HttpListener can take that number.
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/";
            t.Stop();
            ouvinte.Prefixes.Add(Url);
            ouvinte.Start();
            // A background thread does not keep the test process alive after the tests finish.
            new Thread(Atender) { IsBackground = true }.Start();
        }

        void Atender()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, which ends this loop.
                try { c = ouvinte.GetContext(); } catch { return; }
                // The URL path is unescaped and its leading slash trimmed, so "/arquivos/b.txt"
                // maps to pasta/arquivos/b.txt.
                string f = Path.Combine(pasta, Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/'));
                if (!File.Exists(f)) { c.Response.StatusCode = 404; c.Response.Close(); continue; }
                byte[] b = File.ReadAllBytes(f);
                int de = 0;
                string faixa = c.Request.Headers["Range"];
                if (faixa != null)
                {
                    lock (Faixas) Faixas.Add(faixa);
                    // Only the open-ended form "bytes=N-" is parsed. For a 24-byte file,
                    // "bytes=9-" gives de = 9, Content-Range "bytes 9-23/24" and a 15-byte body.
                    de = int.Parse(faixa.Substring("bytes=".Length).TrimEnd('-'));
                    c.Response.StatusCode = 206;
                    c.Response.AddHeader("Content-Range", "bytes " + de + "-" + (b.Length - 1) + "/" + b.Length);
                }
                c.Response.ContentLength64 = b.Length - de;
                c.Response.OutputStream.Write(b, de, b.Length - de);
                c.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener also unblocks Atender, which then returns.
        /// </summary>
        public void Dispose() { ouvinte.Close(); }
    }
}
