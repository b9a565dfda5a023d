/*
 * Keeps a game client folder matching a signed manifest, then obtains a server session before
 * starting the client. Executar validates the local and server manifests, rejects versions below a
 * stored floor, picks a target and hashes each listed file. With reparar it passes the problems to
 * Reparar, which quarantines unlisted code, builds verified replacements from a download or the
 * installer zip, and swaps them in. Real updates get a rollback folder during the swap. Pronto
 * writes the accepted manifest, locks files read-only and raises the floor. Iniciar reads Alvo, so
 * it must follow a successful Executar; it then calls PedirSessao, which signs server challenges
 * and stores the token with DPAPI.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Net;
using System.IO.Compression;
using System.Threading;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace ObvaTo {

    // Launcher: verifica a pasta do cliente contra um manifesto assinado,
    // repara/atualiza os arquivos (cada um com o SHA-256 conferido) e, antes
    // de abrir o cliente, pede uma sessao ao servidor assinando um desafio com
    // a identidade da instalacao. O token vai para o cliente em DPAPI do
    // Windows (data/passatguard-sessao.v2).
    public class Motor {
        public readonly Opcoes O;
        /// <summary>
        /// Set by Executar and read without a null check by Pronto and Iniciar, so those need a run
        /// that got past manifest selection.
        /// </summary>
        public Manifesto Alvo;                 // versao aceita para esta execucao
        public bool AlvoRemoto;                // veio do servidor de atualizacao
        public bool LauncherDesatualizado;
        /// <summary>
        /// Message from the last Falhar; Executar clears it at the start of every run together with
        /// CodigoErro.
        /// </summary>
        public string Erro;
        public int CodigoErro;                 // 0 ok, 2 arquivos com problema,
                                               // 3 sem manifesto, 4 revogado/
                                               // downgrade, 5 cliente aberto,
                                               // 6 sem rede, 7 guard
        private byte[] remotoTxt;
        /// <summary>
        /// Paired with remotoTxt: the raw server manifest and signature bytes, kept so Pronto can
        /// write exactly the signed bytes to disk and Reparar can tell whether the server answered
        /// with a manifest.
        /// </summary>
        private byte[] remotoSig;
        /// <summary>
        /// Set by Reparar before the downloads start; BaixarConferido only reads them to build the
        /// status text.
        /// </summary>
        private int baixandoN, baixandoTotal;  // progresso "3 de 20" do download
        /// <summary>
        /// Zero when the local manifest is missing or fails validation, which makes Atualizando
        /// false, so such a run swaps files without a rollback folder.
        /// </summary>
        private int versaoLocal;               // versao instalada antes da troca
        /// <summary>
        /// When it equals a replaced path, Reparar throws just after moving that file in, which
        /// drives the DesfazerTroca path.
        /// </summary>
        public string TesteFalharTroca;        // teste: falha de proposito ao trocar
        /// <summary>
        /// Becomes true only after the running executable was renamed and the new one moved into
        /// its place.
        /// </summary>
        public bool LauncherAtualizado;

        // ---------- Passat Guard: sessao V2 ----------------------------------

        public const string ARQUIVO_SESSAO = "passatguard-sessao.txt";
        /// <summary>
        /// Session files live in the client data folder; PedirSessao deletes both the plain and the
        /// V2 file before asking the server for a new one.
        /// </summary>
        public const string ARQUIVO_SESSAO_V2 = "passatguard-sessao.v2";
        /// <summary>
        /// Event queue read, decrypted with ENTROPIA and sent by EnviarFila, then deleted on a 200
        /// or 400 answer.
        /// </summary>
        public const string ARQUIVO_FILA = "passatguard-fila.v2";
        /// <summary>
        /// Its mere presence is reported to the server as reparado=1, and it is deleted once a
        /// session is granted.
        /// </summary>
        public const string ARQUIVO_BLOQUEIO = "passatguard-bloqueio.v2";
        /// <summary>
        /// Also returned by VersaoLauncher and embedded in the signed session string, so changing
        /// it changes what the server receives.
        /// </summary>
        public const string VERSAO_GUARD = "2.0";

        // Instalacoes conhecidas do instalador (chaves de desinstalacao).
        private static readonly string[] IdsInstalador = new[] {
            @"{7C4E2A90-5D1B-4F3E-A6C8-2B9D0E1F7A31}_is1",
            @"{9A3D6F12-4B7C-4E0A-8D25-6C1F3B9E5D42}_is1"
        };

        /// <summary>
        /// Called by PedirSessao with the message to show; null means the player cancelled,
        /// otherwise index 0 is the account and index 1 the password. When left null, a server
        /// request to register ends the session attempt with code 7.
        /// </summary>
        public System.Func<string, string[]> PedirLogin; // (mensagem) -> [conta, senha] | null
        /// <summary>
        /// Extra DPAPI entropy for both the session file and the event queue; any reader of those
        /// files has to pass the same bytes, or Unprotect fails.
        /// </summary>
        private static readonly byte[] ENTROPIA = Encoding.ASCII.GetBytes("PassatGuard-V2-sessao");
        public Motor(Opcoes o) { O = o; }
        /// <summary>
        /// Callbacks default to empty delegates so callers may leave them unset without null
        /// checks.
        /// </summary>
        public System.Action<string> Log = delegate { };
        public System.Action<int> Progresso = delegate { };
        public List<Problema> Problemas = new List<Problema>();
        public System.Action<string> Andamento = delegate { };
        /// <summary>
        /// Relative paths moved in by the last successful Reparar; AtualizarCopiaReparo copies
        /// these into the installer zip and does nothing when the list is empty.
        /// </summary>
        private List<string> trocados = new List<string>();

        // ---------- registro em arquivo ----------
        public void Registrar(string s) {
            // Rotation: once the log passes 1 MiB it is copied over the .1 file and then deleted,
            // so roughly 2 MiB of history remains. File errors are swallowed, and Log is still
            // called afterwards.
            try {
                Directory.CreateDirectory(O.Estado);
                string l = Path.Combine(O.Estado, "launcher.log");
                if (File.Exists(l) && new FileInfo(l).Length > 1024 * 1024)
                    File.Copy(l, l + ".1", true);             // guarda um historico curto
                if (File.Exists(l) && new FileInfo(l).Length > 1024 * 1024) File.Delete(l);
                File.AppendAllText(l, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + "\r\n");
            } catch { }
            Log(s);
        }

        // ---------- maior versao ja vista (alimenta o anti rollback) ----------
        private int MaiorVersao() {
            // A missing, empty or non-numeric file reads as 0, which turns off the downgrade check
            // until some version has been recorded.
            try { return int.Parse(File.ReadAllText(Path.Combine(O.Estado, "maior-versao.txt")).Trim()); }
            catch { return 0; }
        }
        private void GravarMaiorVersao(int v) {
            // Only ever raises the floor: with 7 stored, a call with 5 changes nothing and a call
            // with 9 writes 9.
            if (v <= MaiorVersao()) return;
            Directory.CreateDirectory(O.Estado);
            File.WriteAllText(Path.Combine(O.Estado, "maior-versao.txt"), v.ToString());
        }

        // ---------- manifesto ----------

        // Devolve o manifesto so se for exatamente os bytes assinados.
        // Assinatura invalida NUNCA e aceita, nem parcialmente.
        private Manifesto Validar(byte[] txt, byte[] sigB64, string origem) {
            // The signature is base64 text, trimmed before decoding, and is checked against the
            // raw manifest bytes before any parsing happens.
            if (txt == null || sigB64 == null) return null;
            byte[] sig;
            try { sig = Convert.FromBase64String(Encoding.ASCII.GetString(sigB64).Trim()); }
            catch { Registrar("assinatura ilegivel (" + origem + ")"); return null; }
            if (!Cripto.Verificar(txt, sig, O.ChavePublica)) {
                Registrar("ASSINATURA INVALIDA no manifesto " + origem + " - recusado");
                return null;
            }
            // The strict UTF-8 decoder throws on invalid bytes instead of substituting characters,
            // so malformed text is rejected like a failed parse.
            try { return Manifesto.Ler(new UTF8Encoding(false, true).GetString(txt)); }
            catch (Exception e) { Registrar("manifesto " + origem + " invalido: " + e.Message); return null; }
        }

        private static byte[] LerSeExiste(string f) {
            return File.Exists(f) ? File.ReadAllBytes(f) : null;
        }

        // So HTTPS; http:// apenas para localhost/127.0.0.1 (testes locais).
        public static bool UrlPermitida(string url) {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme == Uri.UriSchemeHttps) return true;
            return u.Scheme == Uri.UriSchemeHttp &&
                (u.Host == "127.0.0.1" || u.Host == "localhost");
        }

        // ---------- download ----------

        private string Url(string rel) {
            StringBuilder sb = new StringBuilder(O.UrlAtualizacao.TrimEnd('/'));
            foreach (string p in rel.Split('/')) sb.Append('/').Append(Uri.EscapeDataString(p));
            return sb.ToString();
        }

        /// <summary>
        /// Every HTTP call, including the guard POSTs, goes through here, so they all share these
        /// timeouts and the rule of not following redirects.
        /// </summary>
        private static HttpWebRequest Pedido(string url) {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = 15000;
            r.ReadWriteTimeout = 30000;
            r.UserAgent = "Melvavia-Launcher";
            r.AllowAutoRedirect = false;   // um 302 poderia levar para outro host
            return r;
        }

        // Baixa uma resposta inteira na memoria, recusando se passar do limite.
        private static byte[] Baixar(string url, int limite) {
            // The limit is checked after each write, so up to one 64 KiB chunk may be read past it
            // before the IOException; Executar uses 4 MiB for the manifest and 4 KiB for the
            // signature.
            using (HttpWebResponse r = (HttpWebResponse)Pedido(url).GetResponse())
            using (Stream s = r.GetResponseStream())
            using (MemoryStream m = new MemoryStream()) {
                byte[] b = new byte[65536]; int n;
                while ((n = s.Read(b, 0, b.Length)) > 0) {
                    m.Write(b, 0, n);
                    if (m.Length > limite) throw new IOException("resposta grande demais");
                }
                return m.ToArray();
            }
        }

        // Baixa UM arquivo conferindo tamanho + SHA-256. Retoma a partir do que
        // ja tiver na pasta temporaria (Range).
        // Arquivo invalido e apagado: nunca vira arquivo do Melvavia.
        // Devolve o caminho do arquivo temporario validado, ou null.
        private string BaixarConferido(string rel, Entrada e) {
            string tmp = Path.Combine(O.Cliente, Regras.PASTA_TEMP);
            Directory.CreateDirectory(tmp);
            // The partial file is named after the expected hash, so a resume can only extend bytes
            // meant for that exact content, and Reparar can park a verified file back under this
            // name.
            string part = Path.Combine(tmp, e.Hash.ToLowerInvariant() + ".part");
            try {
                // Example: 1000 bytes expected with 400 on disk sends a Range request from 400;
                // 1200 on disk are discarded and the download restarts.
                long inicio = File.Exists(part) ? new FileInfo(part).Length : 0;
                if (inicio > e.Tamanho) { File.Delete(part); inicio = 0; }  // lixo maior que o esperado
                // A part that already has the full size makes no request at all and goes straight
                // to the size and hash checks.
                if (inicio < e.Tamanho || e.Tamanho == 0) {                 // 0 bytes: so cria o arquivo vazio
                    HttpWebRequest req = Pedido(Url(rel));
                    if (inicio > 0) req.AddRange(inicio);
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream s = resp.GetResponseStream()) {
                        // Resuming counts only on a 206 answer; any other status restarts from
                        // zero and FileMode.Create truncates the old part.
                        bool retomou = inicio > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                        if (inicio > 0) Registrar((retomou ? "retomando " : "servidor sem retomada, baixando de novo: ") + rel +
                            (retomou ? " a partir de " + inicio + " bytes" : ""));
                        if (!retomou) inicio = 0;
                        using (FileStream f = new FileStream(part, retomou ? FileMode.Append : FileMode.Create)) {
                            byte[] b = new byte[65536]; int n;
                            long recebido = inicio;
                            Stopwatch relogio = Stopwatch.StartNew();
                            long ultMs = 0, gravadoIni = recebido;
                            while ((n = s.Read(b, 0, b.Length)) > 0) {
                                recebido += n;
                                // Size is enforced while streaming, so an oversized body stops at
                                // the first chunk past the expected length and the
                                // InvalidDataException handler deletes the part.
                                if (recebido > e.Tamanho) throw new InvalidDataException("maior que o esperado");
                                f.Write(b, 0, n);
                                // Status text is throttled to about one update every 300 ms; the
                                // speed counts only bytes received in this session, not the
                                // resumed prefix.
                                if (relogio.ElapsedMilliseconds - ultMs > 300) {
                                    ultMs = relogio.ElapsedMilliseconds;
                                    double mb = (recebido - gravadoIni) / 1048576.0;
                                    double mbps = mb / Math.Max(0.001, relogio.Elapsed.TotalSeconds);
                                    Andamento(string.Format("Baixando {0}/{1}: {2:0.0} de {3:0.0} MB  ({4:0.0} MB/s)",
                                        baixandoN, baixandoTotal, recebido / 1048576.0, e.Tamanho / 1048576.0, mbps));
                                }
                            }
                            if (relogio.Elapsed.TotalSeconds > 0.5)
                                Registrar(string.Format("baixado {0}: {1:0.0} MB em {2:0.0} s ({3:0.0} MB/s)",
                                    rel, (recebido - gravadoIni) / 1048576.0, relogio.Elapsed.TotalSeconds,
                                    (recebido - gravadoIni) / 1048576.0 / relogio.Elapsed.TotalSeconds));
                        }
                    }
                }
                // A short file is an IOException, handled by the general catch, which keeps the
                // part on disk for the next attempt.
                if (new FileInfo(part).Length != e.Tamanho)
                    throw new IOException("download interrompido (" + new FileInfo(part).Length + " de " + e.Tamanho + " bytes); continua na proxima vez");
                // A full-size part with the wrong hash cannot become valid by resuming, so it is
                // deleted before throwing.
                if (Cripto.Sha256Arquivo(part) != e.Hash) { File.Delete(part); throw new InvalidDataException("arquivo diferente do manifesto (descartado)"); }
                // The verified file gets a random name, which frees the hash-named part slot and
                // keeps two verified files from colliding.
                string pronto = Path.Combine(tmp, Guid.NewGuid().ToString("N")); // fora da pasta do cliente
                File.Move(part, pronto);
                return pronto;
            } catch (InvalidDataException ex) { try { File.Delete(part); } catch { } Registrar("falha ao baixar " + rel + ": " + ex.Message); return null; }
            catch (Exception ex) { Registrar("falha ao baixar " + rel + ": " + ex.Message + (File.Exists(part) ? " (parte guardada para continuar)" : "")); return null; }
        }

        // ---------- copia oficial do proprio instalador ----------
        //
        // O instalador traz uma copia oficial dos arquivos do jogo
        // (reparo\cliente.zip). Devolve o arquivo temporario extraido dela,
        // conferido contra o hash assinado; nunca escreve por cima de um
        // arquivo real.
        private string ExtrairConferido(string rel, Entrada e) {
            string zip = Path.Combine(O.Raiz, "reparo", "cliente.zip");
            // A null Entrada, meaning the path is not in the target, or an absent zip returns null
            // without extracting anything.
            if (e == null || !File.Exists(zip)) return null;
            string tmp = Path.Combine(O.Cliente, Regras.PASTA_TEMP);
            Directory.CreateDirectory(tmp);
            string pronto = Path.Combine(tmp, Guid.NewGuid().ToString("N"));
            try {
                using (ZipArchive z = ZipFile.OpenRead(zip)) {
                    // Entries are tried with forward slashes first and then backslashes, so zips
                    // built with either separator match.
                    ZipArchiveEntry en = z.GetEntry(rel) ?? z.GetEntry(rel.Replace('/', '\\'));
                    if (en == null || en.Length != e.Tamanho) throw new IOException("nao esta na copia oficial desta versao");
                    // CreateNew refuses to overwrite an existing file; the entry length was
                    // already compared, and the extracted bytes are hashed again below before
                    // being returned.
                    using (Stream src = en.Open()) using (FileStream f = new FileStream(pronto, FileMode.CreateNew)) src.CopyTo(f);
                }
                if (new FileInfo(pronto).Length != e.Tamanho || Cripto.Sha256Arquivo(pronto) != e.Hash)
                    throw new IOException("copia oficial diferente do manifesto");
                return pronto;
            } catch (Exception ex) { try { File.Delete(pronto); } catch { } Registrar("copia oficial nao serviu para " + rel + ": " + ex.Message); return null; }
        }

        private static void Liberar(string f) {
            // Clears only the read-only bit and keeps other attributes; errors are ignored, so a
            // later delete or move reports the real failure.
            try { if (File.Exists(f)) { FileAttributes a = File.GetAttributes(f); if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(f, a & ~FileAttributes.ReadOnly); } } catch { }
        }
        // Arquivos do jogo ficam somente-leitura depois da troca.
        private static void Travar(string f) {
            // Sets only the read-only bit; a missing file or any other error is ignored.
            try { FileAttributes a = File.GetAttributes(f);
                if ((a & FileAttributes.ReadOnly) == 0) File.SetAttributes(f, a | FileAttributes.ReadOnly); } catch { }
        }

        /// <summary>
        /// Size is compared before hashing, so a file of the wrong length is rejected without
        /// reading it all.
        /// </summary>
        private bool Confere(string arquivo, Entrada e) {
            if (!File.Exists(arquivo)) return false;
            if (new FileInfo(arquivo).Length != e.Tamanho) return false;
            return Cripto.Sha256Arquivo(arquivo) == e.Hash;
        }

        // ---------- cliente aberto ----------

        // So consulta (nao mata): Reparar com o jogo aberto vira so um aviso.
        public static bool ClienteAberto(string cliente) {
            // Finds processes by name and compares each one's executable folder with the client
            // folder, ignoring case and trailing backslashes.
            foreach (string nome in new[] { "otclient" }) {
                foreach (Process pr in Process.GetProcessesByName(nome)) {
                    try { string c = pr.MainModule.FileName;
                          if (string.Equals(Path.GetDirectoryName(c), Path.GetFullPath(Trim(cliente)), StringComparison.OrdinalIgnoreCase)) return true; }
                    catch { return true; }   // nao consegui ler = tratar como aberto
                }
            }
            return false;
        }
        /// <summary>
        /// Only trailing backslashes are removed, so C:\x\ and C:\x compare equal after
        /// GetFullPath.
        /// </summary>
        private static string Trim(string s) { return s.TrimEnd('\\'); }

        // ============================================================
        //  VERIFICAR / REPARAR / ATUALIZAR
        // ============================================================
        public bool Executar(bool reparar) {
            // Each run starts from a clean result, so callers read Erro, CodigoErro, Problemas and
            // LauncherDesatualizado as the outcome of this call alone.
            Problemas.Clear(); Erro = null; CodigoErro = 0; Alvo = null; AlvoRemoto = false;
            LauncherDesatualizado = false;
            Registrar("verificando " + (reparar ? "e reparando " : "") + "(launcher " + VersaoLauncher() + ")");

            // Code 3 is shared by a missing client folder and by having no usable manifest.
            if (!Directory.Exists(O.Cliente)) return Falhar(3, "Pasta do cliente nao encontrada. Reinstale o Melvavia.");

            // Com o cliente aberto, uma troca interrompida nao e desfeita agora:
            // fica para a proxima vez que o launcher abrir com o jogo fechado.
            if (!ClienteAberto(O.Cliente)) DesfazerTroca("atualizacao anterior foi interrompida no meio da troca");

            // Reset so that a run that swaps nothing leaves AtualizarCopiaReparo with nothing to
            // copy.
            trocados = new List<string>();

            // Read once so both manifests are judged against the same floor.
            int maiorJaVista = MaiorVersao();

            // 1) o que ja esta na pasta
            Manifesto local = Validar(LerSeExiste(Path.Combine(O.Cliente, "manifest.txt")),
                                      LerSeExiste(Path.Combine(O.Cliente, "manifest.sig")), "local");
            versaoLocal = local != null ? local.Versao : 0;

            // 2) o que o servidor de atualizacao oferece
            Manifesto remoto = null;
            // An empty update URL means offline: only the local manifest can become the target,
            // and Reparar can only use the installer zip.
            if (O.UrlAtualizacao.Length > 0) {
                if (!UrlPermitida(O.UrlAtualizacao)) {
                    Registrar("endereco de atualizacao recusado (precisa ser https://): " + O.UrlAtualizacao);
                } else try {
                    // A download or validation failure leaves remoto null and is only logged, so
                    // the run continues with the local manifest.
                    remotoTxt = Baixar(Url("manifest.txt"), 4 * 1024 * 1024);
                    remotoSig = Baixar(Url("manifest.sig"), 4 * 1024);
                    remoto = Validar(remotoTxt, remotoSig, "do servidor");
                } catch (Exception e) { Registrar("servidor de atualizacao indisponivel: " + e.Message); }
            }

            // anti downgrade: nunca rebaixa abaixo do maior manifesto ja aceito,
            // mesmo se a assinatura continuar valida
            bool guardaBateu = false;
            // Example: floor 12, local 10, server 13. The local manifest is dropped and flagged,
            // and the server copy becomes the target. If the server had offered 11 it would be
            // dropped too, and the run ends with code 4.
            if (local != null && local.Versao < maiorJaVista) {
                Registrar("manifesto local v" + local.Versao + " menor que a v" + maiorJaVista + " ja instalada: downgrade recusado");
                local = null; guardaBateu = true;
            }
            if (remoto != null && remoto.Versao < maiorJaVista) {
                Registrar("servidor ofereceu v" + remoto.Versao + " (menor que a v" + maiorJaVista + " ja instalada): downgrade recusado");
                remoto = null;
            }
            // Between two acceptable manifests the server may not offer one lower than the local
            // copy.
            if (remoto != null && local != null && remoto.Versao < local.Versao) {
                Registrar("servidor ofereceu v" + remoto.Versao + " menor que a local v" + local.Versao + ": ignorado");
                remoto = null;
            }

            // 3) escolhe o alvo: remoto (atualizacao) ou local (verificar/reparar)
            if (remoto != null && (local == null || remoto.Versao >= local.Versao)) {
                // Equal versions still prefer the server copy, so Pronto rewrites the manifest
                // files from the server bytes.
                Alvo = remoto; AlvoRemoto = true;
            } else if (local != null) {
                Alvo = local;
                if (remoto == null && O.UrlAtualizacao.Length > 0)
                    Registrar("sem resposta valida do servidor de atualizacao: usando a versao local verificada v" + local.Versao);
            }

            // guardaBateu selects code 4 only when a local manifest existed but was below the
            // floor.
            if (Alvo == null)
                return Falhar(guardaBateu ? 4 : 3, guardaBateu
                    ? "Esta pasta tem uma versao mais antiga que a ja instalada neste PC (downgrade recusado). Conecte-se para atualizar."
                    : "Manifesto ausente ou adulterado e sem atualizacao disponivel. Reinstale o Melvavia pelo instalador oficial.");

            // Revocation is checked only when no server manifest survived the checks, using the
            // local manifest's own list and minimum; for example, local v5 with minimum 6 and no
            // server answer fails with code 4.
            if (!AlvoRemoto && remoto == null && (Alvo.Revogadas.Contains(Alvo.Versao) || Alvo.Versao < Alvo.VersaoMinima))
                return Falhar(4, "Esta versao foi revogada. Conecte-se para atualizar.");

            // 4) verifica os arquivos do alvo
            int n = 0;
            foreach (Entrada e in Alvo.Arquivos) {
                // This loop fills progress 0 to 60: with 30 files, the 15th reports 30.
                Progresso((++n) * 60 / Math.Max(1, Alvo.Arquivos.Count));
                string abs = Regras.NoDisco(O.Cliente, e.Caminho);
                if (!File.Exists(abs)) Problemas.Add(new Problema { Caminho = e.Caminho, Tipo = "ausente" });
                else if (!Confere(abs, e)) Problemas.Add(new Problema { Caminho = e.Caminho, Tipo = "alterado" });
            }
            // arquivos fora do manifesto numa area de codigo
            foreach (string abs in Directory.GetFiles(O.Cliente, "*", SearchOption.AllDirectories)) {
                // Each file in the client folder that is neither ignored nor listed is reported
                // only when its path falls in a code area; other extra files are left alone.
                string rel = Regras.Relativo(O.Cliente, abs);
                if (Regras.Ignorado(rel)) continue;
                if (Alvo.Procurar(rel) == null && Regras.AreaDeCodigo(rel))
                    Problemas.Add(new Problema { Caminho = rel, Tipo = "nao_autorizado" });
            }
            // Adds files from the user data folder marked Externo, so Reparar resolves and
            // quarantines them against that folder.
            ProcurarCodigoExterno();

            // launcher desatualizado entra na mesma leva
            string meuExe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            // The running executable is hashed against the manifest's launcher entry; a mismatch
            // is not a problem entry, but it still makes a reparar run go through Reparar.
            if (Alvo.Launcher != null && !string.Equals(Cripto.Sha256Arquivo(meuExe), Alvo.Launcher.Hash))
                LauncherDesatualizado = true;

            foreach (Problema p in Problemas) Registrar("  " + p);
            if (Problemas.Count == 0 && !LauncherDesatualizado) return Pronto();
            // Without reparar, an outdated launcher by itself still ends in Pronto; problem files
            // give code 2.
            if (!reparar) return Problemas.Count == 0 ? Pronto() : Falhar(2, Problemas.Count + " arquivo(s) com problema. Clique em Reparar.");

            return Reparar(meuExe);
        }

        // Codigo solto na pasta de dados do usuario, que compete com o cliente.
        private void ProcurarCodigoExterno() {
            // Everything under the four named subfolders is flagged whatever its type, but at the
            // top level only .lua and .zip files are; top-level entries are stored as bare file
            // names.
            if (string.IsNullOrEmpty(O.DadosCliente) || !Directory.Exists(O.DadosCliente)) return;
            foreach (string sub in new[] { "modules", "mods", "layouts", "data" }) {
                string p = Path.Combine(O.DadosCliente, sub);
                if (!Directory.Exists(p)) continue;
                foreach (string abs in Directory.GetFiles(p, "*", SearchOption.AllDirectories))
                    Problemas.Add(new Problema { Caminho = Regras.Relativo(O.DadosCliente, abs), Tipo = "nao_autorizado", Externo = true });
            }
            // na raiz da pasta do usuario, qualquer codigo solto
            foreach (string abs in Directory.GetFiles(O.DadosCliente, "*.lua"))
                Problemas.Add(new Problema { Caminho = Path.GetFileName(abs), Tipo = "nao_autorizado", Externo = true });
            foreach (string abs in Directory.GetFiles(O.DadosCliente, "*.zip"))
                Problemas.Add(new Problema { Caminho = Path.GetFileName(abs), Tipo = "nao_autorizado", Externo = true });
        }

        // ------------------------------------------------------------
        //  Reparar (copia local / download) + substituicao com rollback
        // ------------------------------------------------------------
        private string PastaRollback { get { return Path.Combine(O.Estado, "rollback"); } }

        // rollback GUARDA o que vai mudar - so quando e realmente uma atualizacao
        private bool Atualizando { get { return AlvoRemoto && Alvo != null && versaoLocal > 0 && Alvo.Versao > versaoLocal; } }

        /// <summary>
        /// Attributes are reset to Normal first because read-only files stop Directory.Delete. The
        /// result is true whenever the folder no longer exists, even if an exception was thrown
        /// partway.
        /// </summary>
        private static bool ApagarPasta(string d) {
            try {
                if (!Directory.Exists(d)) return true;
                foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
                Directory.Delete(d, true);
                return true;
            } catch { return !Directory.Exists(d); }           // ja nao existe: ok
        }

        /// <summary>
        /// Pending work is marked only by andamento.txt. Saved originals are copied back over the
        /// client and locked again. Paths listed in novos.txt did not exist before, so they are
        /// deleted. Then the whole rollback folder is removed. Each file is handled on its own, so
        /// one failure is logged and the rest still run.
        /// </summary>
        private void DesfazerTroca(string motivo) {
            string rb = PastaRollback;
            if (!File.Exists(Path.Combine(rb, "andamento.txt"))) return;      // nada pendente
            Registrar("ROLLBACK: " + motivo);
            string arq = Path.Combine(rb, "arquivos");
            if (Directory.Exists(arq)) foreach (string f in Directory.GetFiles(arq, "*", SearchOption.AllDirectories)) {
                string rel = Regras.Relativo(arq, f);
                string abs = Regras.NoDisco(O.Cliente, rel);
                try { Directory.CreateDirectory(Path.GetDirectoryName(abs)); Liberar(abs); if (File.Exists(abs)) File.Delete(abs); File.Copy(f, abs); Travar(abs); }
                catch (Exception e) { Registrar("  rollback nao conseguiu devolver " + rel + ": " + e.Message); }
            }
            string novos = Path.Combine(rb, "novos.txt");
            if (File.Exists(novos)) foreach (string rel in File.ReadAllLines(novos)) {
                if (rel.Trim().Length == 0) continue;
                string abs = Regras.NoDisco(O.Cliente, rel.Trim());
                try { Liberar(abs); if (File.Exists(abs)) File.Delete(abs); } catch { }
            }
            ApagarPasta(rb);
            Registrar("ROLLBACK concluido: arquivos da versao anterior devolvidos");
        }

        /// <summary>
        /// Works in two phases. First, every problem is turned into a verified temporary file, or
        /// quarantined, without touching the listed client files. Only then are files moved in.
        /// This split is what lets an update with any failed download leave the installed version
        /// untouched.
        /// </summary>
        private bool Reparar(string meuExe) {
            if (ClienteAberto(O.Cliente))
                return Falhar(5, "Feche o cliente Melvavia antes de reparar.");

            List<Problema> falhou = new List<Problema>();
            // nao_autorizado e SEMPRE movido para quarentena, nunca apagado
            string quaren = Path.Combine(O.Estado, "quarentena", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            List<KeyValuePair<Problema, string>> baixados = new List<KeyValuePair<Problema, string>>();  // (item, arquivo temporario conferido)

            int n = 0;
            // Counts only items that need content, matching the baixandoN increments below, so the
            // status reads 3 of 20 even when quarantined files are mixed in.
            baixandoTotal = 0; foreach (Problema pp in Problemas) if (pp.Tipo != "nao_autorizado") baixandoTotal++;
            baixandoN = 0;
            HashSet<string> veioDaCopiaOficial = new HashSet<string>();  // veio do zip do instalador
            foreach (Problema p in Problemas) {
                // This loop fills progress 60 to 90.
                Progresso(60 + (++n) * 30 / Math.Max(1, Problemas.Count));

                if (p.Tipo == "nao_autorizado") {
                    // raiz ou AppData: a quarentena replica o caminho dentro da
                    // pasta certa, sem misturar os dois.
                    string pasta = p.Externo ? O.DadosCliente : O.Cliente;
                    string abs = Regras.NoDisco(pasta, p.Caminho);
                    string destino = Regras.NoDisco(quaren,
                        (p.Externo ? "appdata/" : "cliente/") + p.Caminho);
                    try {
                        Directory.CreateDirectory(Path.GetDirectoryName(destino));
                        Liberar(abs);
                        File.Move(abs, destino);
                        Registrar("quarentena: " + p);
                    } catch (Exception e) {
                        Registrar("nao consegui mover " + p + ": " + e.Message);
                        // A file that cannot be moved stays listed, because falhou becomes
                        // Problemas at the end.
                        falhou.Add(p);
                    }
                    continue;
                }

                // faltando / alterado: baixa do servidor; se nao der, usa a
                // copia oficial do instalador, sempre validando
                Entrada alvoE = Alvo.Procurar(p.Caminho); string temp = null;
                baixandoN++;
                // The server is tried only when this run has a server manifest body; otherwise, or
                // after a failed download, the installer zip is the fallback.
                if (O.UrlAtualizacao.Length > 0 && remotoTxt != null) temp = BaixarConferido("arquivos/" + p.Caminho, alvoE);
                if (temp == null) {
                    temp = ExtrairConferido(p.Caminho, alvoE);
                    if (temp != null) veioDaCopiaOficial.Add(p.Caminho);
                }

                if (temp == null) falhou.Add(p); else baixados.Add(new KeyValuePair<Problema, string>(p, temp));
            }

            // ---- substituicao: ou entra tudo ou nada -----
            string pastaTmp = Path.Combine(O.Cliente, Regras.PASTA_TEMP);
            // Applies only to real updates: a plain repair with some failures still swaps in the
            // files that did verify.
            if (Atualizando && falhou.Count > 0) {
                // download incompleto NUNCA troca nada na pasta do cliente
                foreach (KeyValuePair<Problema, string> d in baixados) {
                    // Verified files go back to their hash-named part, so the next BaixarConferido
                    // finds them at full size and only rehashes them.
                    try { File.Move(d.Value, Path.Combine(pastaTmp, Alvo.Procurar(d.Key.Caminho).Hash.ToLowerInvariant() + ".part")); }
                    catch { }                                       // guarda para retomar na proxima
                }
                Problemas = falhou;
                foreach (Problema p in falhou) Registrar("  nao baixou: " + p);
                return Falhar(6, "Atualizacao para a v" + Alvo.Versao + " nao terminou (" + falhou.Count
                    + " arquivo(s)). Nada foi trocado: o jogo segue na v" + versaoLocal + ". Abra o launcher de novo para continuar de onde parou.");
            }

            string rb = PastaRollback;
            string arqOld = Path.Combine(rb, "arquivos");
            List<string> novosEntraram = new List<string>();
            // The marker is written before any file is touched, so a crash mid-swap leaves it for
            // DesfazerTroca on the next start.
            if (Atualizando) {
                ApagarPasta(rb);                                    // sempre do zero
                Directory.CreateDirectory(arqOld);
                File.WriteAllText(Path.Combine(rb, "andamento.txt"), "v" + versaoLocal + " -> v" + Alvo.Versao + " " + DateTime.Now.ToString("s"));
            }

            int troca = 0;
            try {
                foreach (KeyValuePair<Problema, string> d in baixados) {
                    Progresso(90 + (++troca) * 8 / Math.Max(1, baixados.Count));
                    string abs = Regras.NoDisco(O.Cliente, d.Key.Caminho);
                    if (Atualizando) {                              // guarda o que vai ser trocado
                        // Originals are copied out before replacement; paths that did not exist go
                        // into novos.txt, rewritten after each addition so the list is current if
                        // the process dies.
                        if (File.Exists(abs)) { string g = Regras.NoDisco(arqOld, d.Key.Caminho); Directory.CreateDirectory(Path.GetDirectoryName(g)); File.Copy(abs, g, true); File.SetAttributes(g, FileAttributes.Normal); }
                        else { novosEntraram.Add(d.Key.Caminho); File.WriteAllLines(Path.Combine(rb, "novos.txt"), novosEntraram); }
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(abs));
                    Liberar(abs);
                    // The old file is deleted first because File.Move does not replace an existing
                    // target.
                    if (File.Exists(abs)) File.Delete(abs);
                    File.Move(d.Value, abs);
                    Travar(abs);                                        // arquivo do jogo vira somente-leitura
                    if (TesteFalharTroca != null && d.Key.Caminho == TesteFalharTroca)
                        throw new IOException("falha simulada pelo teste");
                    Registrar((Atualizando ? "atualizado: " : "restaurado: ") + d.Key.Caminho + (veioDaCopiaOficial.Contains(d.Key.Caminho) ? " (copia oficial local)" : ""));
                }
            } catch (Exception e) {
                // DesfazerTroca restores files only when Atualizando wrote the marker above; it
                // returns at once otherwise.
                DesfazerTroca("erro ao trocar arquivos: " + e.Message);
                return Falhar(6, "A atualizacao falhou ao trocar os arquivos e foi desfeita: o jogo segue na v" + versaoLocal + ". Tente de novo.");
            }

            // tudo trocado: guarda o que entrou, limpa temporarios e o marcador
            trocados = new List<string>(); foreach (KeyValuePair<Problema, string> d in baixados) trocados.Add(d.Key.Caminho);
            // Temporary files are removed only when nothing failed, so parts from failed downloads
            // stay for a resume.
            if (falhou.Count == 0) { try { Directory.Delete(pastaTmp, true); } catch { } }

            // ---- launcher novo, se foi o caso ----
            if (LauncherDesatualizado && remotoTxt != null && AlvoRemoto) {
                string tmp = BaixarConferido("arquivos/launcher/" + Alvo.Launcher.Caminho, Alvo.Launcher);
                if (tmp != null) {
                    string antigo = meuExe + ".old";
                    try { if (File.Exists(antigo)) File.Delete(antigo); } catch { }
                    try {
                        File.Move(meuExe, antigo);                  // o exe rodando pode ser renomeado, nao sobrescrito
                        File.Move(tmp, meuExe);
                        Registrar("launcher atualizado (reinicie o launcher)");
                        LauncherAtualizado = true;
                    } catch (Exception ex) {
                        // o launcher em uso volta ao lugar; o cliente ja esta pronto
                        if (!File.Exists(meuExe)) File.Move(antigo, meuExe);
                        // The client files are already in place, so the launcher failure is only
                        // logged and the run continues.
                        Registrar("launcher nao foi atualizado: " + ex.Message);
                    }
                }
                try { Directory.Delete(pastaTmp, true); } catch { }
            }

            // From here Problemas lists only what is still broken.
            Problemas = falhou;
            if (falhou.Count > 0) {
                foreach (Problema p in falhou) Registrar("  continua com problema: " + p);
                // The message depends on whether a server manifest was available, since without
                // one only the installer zip could help.
                if (O.UrlAtualizacao.Length == 0 || remotoTxt == null)
                    return Falhar(2, "Nao foi possivel reparar todos os arquivos. Reinstale pelo instalador oficial.");
                return Falhar(2, falhou.Count + " arquivo(s) nao puderam ser reparados (download falhou). Tente de novo.");
            }
            return Pronto();
        }

        // A copia oficial que o instalador embute (reparo\cliente.zip) passa a
        // levar os arquivos trocados, para um Reparar offline nao voltar a
        // versao antiga. Best-effort: nunca bloqueia o jogo.
        private void AtualizarCopiaReparo() {
            // For each swapped path the old entry is removed and a new one is built from the file
            // now in the client, so a later offline repair through ExtrairConferido gets the bytes
            // the new manifest lists.
            string zip = Path.Combine(O.Raiz, "reparo", "cliente.zip");
            if (trocados.Count == 0 || !File.Exists(zip)) return;
            try {
                Andamento("Atualizando a copia de reparo...");
                Liberar(zip);
                using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Update)) {
                    foreach (string rel in trocados) {
                        ZipArchiveEntry en = z.GetEntry(rel) ?? z.GetEntry(rel.Replace('/', '\\'));
                        if (en != null) en.Delete();
                        z.CreateEntryFromFile(Regras.NoDisco(O.Cliente, rel), rel, CompressionLevel.Optimal);
                    }
                }
                // The zip is relocked whether or not every entry changed; any failure is only
                // logged.
                Travar(zip);
                Registrar("copia de reparo atualizada (" + trocados.Count + " arquivo(s))");
            } catch (Exception e) { Registrar("nao consegui atualizar a copia de reparo: " + e.Message); }
        }

        private bool Pronto() {
            // Also reached straight from Executar when every file already matched; a newer server
            // target then counts as an applied update even though only the manifest changes.
            bool aplicouAtualizacao = Atualizando;
            // o manifesto baixado substitui o que esta na pasta
            if (AlvoRemoto) {
                Liberar(Path.Combine(O.Cliente, "manifest.txt")); Liberar(Path.Combine(O.Cliente, "manifest.sig"));
                // The exact downloaded bytes are written, never a re-serialized manifest, so
                // manifest.sig still matches on the next local validation.
                File.WriteAllBytes(Path.Combine(O.Cliente, "manifest.txt"), remotoTxt);
                File.WriteAllBytes(Path.Combine(O.Cliente, "manifest.sig"), remotoSig);
            }
            // Travar ignores errors, so listed files that are absent are skipped without notice.
            foreach (Entrada e in Alvo.Arquivos) Travar(Regras.NoDisco(O.Cliente, e.Caminho));   // arquivo do jogo e somente-leitura
            Travar(Path.Combine(O.Cliente, "manifest.txt")); Travar(Path.Combine(O.Cliente, "manifest.sig"));
            // The floor is raised only here, after success; a run that fails never raises it.
            GravarMaiorVersao(Alvo.Versao);                                   // trava anti rollback
            if (aplicouAtualizacao) {
                // If the folder cannot be removed, deleting the marker alone stops DesfazerTroca
                // from undoing a finished update on the next start.
                if (!ApagarPasta(PastaRollback)) { try { File.Delete(Path.Combine(PastaRollback, "andamento.txt")); } catch { } Registrar("aviso: sobrou a pasta de rollback (marcador removido)"); }
                Registrar("ATUALIZADO: v" + versaoLocal + " -> v" + Alvo.Versao);
                AtualizarCopiaReparo();
            }
            Progresso(100);
            Registrar("OK: versao " + Alvo.Versao + " verificada (" + Alvo.Arquivos.Count + " arquivos)");
            return true;
        }

        /// <summary>
        /// Always returns false so callers can write return Falhar(...); progress is pushed to 100
        /// so the UI stops waiting.
        /// </summary>
        private bool Falhar(int codigo, string msg) {
            CodigoErro = codigo; Erro = msg; Registrar("ERRO: " + msg);
            Progresso(100);
            return false;
        }

        // ---------- versao do launcher ----------
        public static string VersaoLauncher() {
            // The same value is sent as versao_launcher and signed inside the session string.
            return VERSAO_GUARD;
        }

        // ============================================================
        //  INICIAR
        // ============================================================
        public bool Iniciar(bool directx) {
            // The DirectX executable is used when asked, or when the manifest names no regular
            // executable.
            string rel = directx || string.IsNullOrEmpty(Alvo.Executavel) ? Alvo.ExecutavelDx : Alvo.Executavel;
            Entrada e = Alvo.Procurar(rel);
            string exe = Regras.NoDisco(O.Cliente, rel);
            // The chosen file must be listed and is hashed again right before launch, so a change
            // made since Executar is refused with code 2.
            if (e == null || !Confere(exe, e)) return Falhar(2, "Executavel do cliente nao confere. Clique em Reparar.");

            // a pasta vive no perfil do usuario: deixa escondida, sem avisar nada
            try {
                DirectoryInfo di = new DirectoryInfo(O.Cliente);
                if ((di.Attributes & FileAttributes.Hidden) == 0)
                    di.Attributes = di.Attributes | FileAttributes.Hidden;
            } catch { }

            // The session must be granted before the process starts; on refusal nothing is
            // launched and the error code comes from PedirSessao.
            if (!PedirSessao()) return false;
            System.Diagnostics.Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = O.Cliente, UseShellExecute = false, CreateNoWindow = true });
            Registrar("cliente iniciado: " + rel + " v" + Alvo.Versao);
            return true;
        }

        // ============================================================
        //  SESSAO (Passat Guard v2)
        // ============================================================
        // Endereco da sessao: o configurado, ou derivado do servidor de atualizacao.
        public string UrlDaSessao() {
            if (!string.IsNullOrEmpty(O.UrlSessao)) return O.UrlSessao;
            Uri u;
            if (!Uri.TryCreate(O.UrlAtualizacao, UriKind.Absolute, out u)) return "";
            return u.Scheme + "://" + u.Authority + "/passatguard/sessao.php";
        }

        // Id aleatorio desta instalacao, criado na primeira vez e guardado.
        private string IdInstalacao() {
            // A stored id is reused only when it is exactly 32 lowercase hex characters; anything
            // else is replaced by 16 fresh random bytes written as hex.
            string f = Path.Combine(O.Estado, "instalacao.id");
            try {
                if (File.Exists(f)) {
                    string t = File.ReadAllText(f).Trim();
                    if (Regex.IsMatch(t, "^[0-9a-f]{32}$")) return t;
                }
                byte[] bytes = new byte[16];
                using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
                string id = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                Directory.CreateDirectory(O.Estado);
                File.WriteAllText(f, id);
                return id;
            } catch { return new string('0', 32); }
        }

        // Confere se o registro de desinstalacao aponta para esta pasta.
        // Devolve "ok" / "ausente" / "divergente" / "erro" - so leitura.
        public string EstadoRegistro() {
            try {
                // Looks only at the current user's Uninstall keys for the listed ids; ok when a
                // found key's InstallLocation resolves to the install root, ignoring case and
                // trailing backslashes.
                string esperada = Path.GetFullPath(O.Raiz).TrimEnd('\\');
                bool encontrou = false;
                using (RegistryKey chave = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall")) {
                    if (chave == null) return "ausente";
                    foreach (string id in IdsInstalador) {
                        using (RegistryKey sub = chave.OpenSubKey(id)) {
                            if (sub == null) continue;
                            encontrou = true;
                            string lid = (sub.GetValue("InstallLocation") as string ?? "").Trim().TrimEnd('\\');
                            if (lid.Length > 0 && string.Equals(Path.GetFullPath(lid).TrimEnd('\\'), esperada, StringComparison.OrdinalIgnoreCase)) return "ok";
                        }
                    }
                }
                // divergente means at least one known key exists but none points at this root.
                return encontrou ? "divergente" : "ausente";
            } catch { return "erro"; }
        }

        // Onde esta a pasta do cliente, sem mover nada. "fora" = fora da raiz
        // da instalacao; "redirecionada" = ponto de juncao/link.
        public string EstadoPasta() {
            try {
                DirectoryInfo d = new DirectoryInfo(O.Cliente);
                if (!d.Exists) return "ausente";
                // A junction or symbolic link is reported before the location check.
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0) return "redirecionada";
                string a = Path.GetFullPath(O.Cliente).TrimEnd('\\');
                string lugar = Path.GetFullPath(O.Raiz).TrimEnd('\\');
                // Example: root C:\G with client C:\G\cliente is ok, while C:\Gx\cliente is fora
                // because the prefix test needs a separator after the root.
                return a.Equals(lugar, StringComparison.OrdinalIgnoreCase) || a.StartsWith(lugar + "\\", StringComparison.OrdinalIgnoreCase)
                    ? "ok" : "fora";
            } catch { return "erro"; }
        }

        public string UrlGuard() {
            // The session URL takes priority over the update URL; only scheme and authority are
            // kept and a fixed v2 path is added, with a trailing slash so callers append file
            // names directly.
            Uri u; string b = !string.IsNullOrEmpty(O.UrlSessao) ? O.UrlSessao : O.UrlAtualizacao;
            if (!Uri.TryCreate(b, UriKind.Absolute, out u)) return "";
            return u.Scheme + "://" + u.Authority + "/passatguard/v2/";
        }
        // POST simples, devolve o corpo como texto e o codigo HTTP
        private string PostarGuard(string arquivo, string campos, out int status) {
            // HTTP error statuses are not thrown: a WebException that carries a response becomes a
            // normal result with its status, so callers can read the server's JSON error. Failures
            // with no response, such as timeouts, still propagate.
            byte[] dados = Encoding.UTF8.GetBytes(campos);
            HttpWebRequest req = Pedido(UrlGuard() + arquivo);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = dados.Length;
            req.Timeout = 15000;
            using (Stream s = req.GetRequestStream()) s.Write(dados, 0, dados.Length);
            HttpWebResponse rs;
            try { rs = (HttpWebResponse)req.GetResponse(); }
            catch (WebException we) { rs = we.Response as HttpWebResponse; if (rs == null) throw; }
            using (rs) using (StreamReader sr = new StreamReader(rs.GetResponseStream())) {
                status = (int)rs.StatusCode;
                // The body is cut to 4096 characters before field lookups.
                string corpo = sr.ReadToEnd(); return corpo.Length > 4096 ? corpo.Substring(0, 4096) : corpo;
            }
        }
        private static string Campo(string json, string nome) {
            // A minimal JSON lookup: it returns the first string value for the key, allowing
            // backslash escapes and decoding them with Regex.Unescape. Absent keys or non-string
            // values such as numbers give null.
            Match m = Regex.Match(json, "\"" + nome + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }
        /// <summary>
        /// Null becomes an empty value; used for fields that may hold reserved characters, while
        /// hex ids and challenges are sent as they are.
        /// </summary>
        private static string E(string v) { return Uri.EscapeDataString(v ?? ""); }

        private string Desafio(Identidade id, string finalidade) {
            // Every signed request first fetches a challenge for a stated purpose, and that
            // challenge is part of the signed string.
            int st; string r = PostarGuard("desafio.php", "instalacao=" + id.Id + "&finalidade=" + finalidade, out st);
            string d = Campo(r, "desafio");
            // Only a 64-character lowercase hex challenge is accepted; otherwise the server's erro
            // text or the HTTP status becomes an IOException, which PedirSessao turns into code 6.
            if (st != 200 || d == null || !Regex.IsMatch(d, "^[0-9a-f]{64}$"))
                throw new IOException(Campo(r, "erro") ?? "desafio recusado (HTTP " + st + ")");
            return d;
        }

        // Registra esta identidade na conta. `null` = registrada; senao uma
        // mensagem pronta para mostrar no login (senha errada...).
        private string RegistrarInstalacao(ref Identidade id, string conta, string senha) {
            // At most two rounds. A 409 on the first replaces the identity with a new one and
            // retries; any other failure returns the server's message at once. The signature
            // covers challenge, id, account, public key and protection level, the same values sent
            // in the form.
            for (int t = 0; t < 2; t++) {
                string d = Desafio(id, "registrar");
                string chave = id.ChavePublica();
                string a = id.Assinar("PGV2|registrar|" + d + "|" + id.Id + "|" + conta + "|" + chave + "|" + id.Protecao);
                int status;
                string r = PostarGuard("registrar.php", "instalacao=" + id.Id + "&conta=" + E(conta) + "&senha=" + E(senha) +
                    "&chave=" + E(chave) + "&protecao=" + id.Protecao + "&versao_launcher=" + VersaoLauncher() +
                    "&desafio=" + d + "&assinatura=" + E(a), out status);
                if (status == 200 && Campo(r, "status") == "ativa") { Registrar("PassatGuard: instalacao registrada (" + id.Protecao + ")"); return null; }
                if (status == 409 && t == 0) {
                    // o id ja pertence a outra chave: cria uma identidade nova
                    Registrar("PassatGuard: id de instalacao em uso por outra chave; criando identidade nova");
                    // id is passed by ref, so the caller signs the following session requests with
                    // the replacement identity.
                    id.Descartar(O.Estado); id = Identidade.Abrir(O.Estado, true, Registrar);
                } else return Campo(r, "erro") ?? "registro recusado (HTTP " + status + ")";
            }
            return "nao foi possivel registrar esta instalacao";
        }

        // Envia a fila local de ocorrencias (em DPAPI) para eventos.php,
        // assinada com a identidade desta instalacao.
        private void EnviarFila(Identidade id) {
            // Failures here never block the session: network errors keep the queue for later, and
            // a queue DPAPI cannot open for this user is deleted.
            string f = Path.Combine(O.DadosCliente, ARQUIVO_FILA);
            if (!File.Exists(f)) return;
            try {
                byte[] velho = File.ReadAllBytes(f);
                string json = Encoding.UTF8.GetString(ProtectedData.Unprotect(velho, ENTROPIA, DataProtectionScope.CurrentUser));
                // An oversized queue is sent as an empty JSON array, and a 200 still deletes the
                // file.
                if (json.Length > 16000) json = "[]";
                string d = Desafio(id, "eventos");
                string assinado = id.Assinar("PGV2|eventos|" + d + "|" + id.Id + "|" +
                    Cripto.Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(json))));
                int status;
                PostarGuard("eventos.php", "instalacao=" + id.Id + "&desafio=" + d +
                    "&eventos=" + E(json) + "&assinatura=" + E(assinado), out status);
                if (status == 200 || status == 400) File.Delete(f);   // 400 = ninguem vai consertar esse JSON
                Registrar("PassatGuard: fila de ocorrencias enviada (HTTP " + status + ")");
            } catch (CryptographicException) {          // escrito por outro usuario neste PC
                try { File.Delete(f); } catch { }
                Registrar("PassatGuard: fila de ocorrencias ilegivel (descartada)");
            } catch (Exception e) { Registrar("PassatGuard: fila de ocorrencias fica para depois: " + e.Message); }
        }

        /// <summary>
        /// Order: delete old session files, check the URL, open the identity, flush the event
        /// queue, then up to three challenge-sign-post rounds. A round asking for registration
        /// loops back for a new session. Other server actions map to codes: reparar 2, atualizar 4,
        /// anything else 7. Exceptions, including challenge failures, end with code 6.
        /// </summary>
        public bool PedirSessao() {
            Directory.CreateDirectory(O.DadosCliente);
            // apaga sessoes anteriores antes de pedir uma nova
            foreach (string velho in new[] { Path.Combine(O.DadosCliente, ARQUIVO_SESSAO),
                                             Path.Combine(O.DadosCliente, ARQUIVO_SESSAO_V2) }) {
                try { if (File.Exists(velho)) File.Delete(velho); } catch { }
            }
            if (!UrlPermitida(UrlGuard() + "sessao.php")) return Falhar(7, "PassatGuard: endereco de autenticacao invalido.");
            if (Andamento != null) Andamento("PassatGuard: autenticando a sessão...");
            try {
                Identidade id = Identidade.Abrir(O.Estado, false, Registrar);
                EnviarFila(id);
                // Hash of the manifest on disk, which Pronto wrote from the accepted target; it is
                // signed together with the version so the server sees which build is starting.
                string hashManifesto = Cripto.Sha256Arquivo(Path.Combine(O.Cliente, "manifest.txt"));
                // marcador de bloqueio local: informado ao servidor como "reparado"
                string marcador = Path.Combine(O.DadosCliente, ARQUIVO_BLOQUEIO);
                string reparado = File.Exists(marcador) ? "1" : "0";
                // Example: the first round asks to register and login succeeds, then the second
                // round returns the token; a register request in the third round is not followed
                // because tentativa must be below 2.
                for (int tentativa = 0; tentativa < 3; tentativa++) {
                    string d = Desafio(id, "sessao");
                    string versao = (Alvo != null ? Alvo.Versao : 0).ToString();
                    string a = id.Assinar("PGV2|sessao|" + d + "|" + id.Id + "|" + versao + "|" + hashManifesto + "|" +
                        VersaoLauncher() + "|2.0|" + reparado);
                    int status;
                    string r = PostarGuard("sessao.php", "instalacao=" + id.Id + "&desafio=" + d + "&assinatura=" + E(a) +
                        "&versao=" + versao + "&manifesto=" + hashManifesto + "&versao_launcher=" + VersaoLauncher() + "&versao_guard=2.0&reparado=" + reparado, out status);
                    string token = Campo(r, "token"), chaveSessao = Campo(r, "chave"), refSessao = Campo(r, "ref");
                    // Both token and key must be 64 lowercase hex characters; the reference is
                    // optional and written as an empty line when absent.
                    if (status == 200 && token != null && Regex.IsMatch(token, "^[0-9a-f]{64}$") &&
                        chaveSessao != null && Regex.IsMatch(chaveSessao, "^[0-9a-f]{64}$")) {
                        // Format: a v2 line, then token, key and reference, each ending in a
                        // newline, encrypted with DPAPI for the current user plus ENTROPIA, so
                        // only this Windows user can read it back.
                        byte[] conteudo = Encoding.ASCII.GetBytes("v2\n" + token + "\n" + chaveSessao + "\n" + (refSessao ?? "") + "\n");
                        File.WriteAllBytes(Path.Combine(O.DadosCliente, ARQUIVO_SESSAO_V2),
                            ProtectedData.Protect(conteudo, ENTROPIA, DataProtectionScope.CurrentUser));
                        // The block marker is cleared only after a session was stored with
                        // reparado=1.
                        if (reparado == "1") { try { File.Delete(marcador); } catch { } }
                        Registrar("PassatGuard: sessao V2 obtida (" + id.Protecao + ", ref " + refSessao + ")");
                        return true;
                    }
                    string acao = Campo(r, "acao"), erro = Campo(r, "erro") ?? "sessao recusada (HTTP " + status + ")";
                    Registrar("PassatGuard: " + erro);
                    if (acao == "registrar" && tentativa < 2) {
                        if (PedirLogin == null) return Falhar(7, "PassatGuard: este computador precisa ser autorizado com o login da sua conta.");
                        // senha errada volta para a tela de login;
                        // o jogador desiste quando quiser, sem precisar reabrir o launcher
                        string aviso = erro;
                        // Up to three login prompts; only an error containing incorretas returns
                        // to the prompt, and any other registration failure ends with code 7.
                        for (int t = 0; ; t++) {
                            if (t == 3) return Falhar(7, "PassatGuard: " + aviso + " (3 tentativas). Abra o launcher de novo para tentar mais uma vez.");
                            string[] login = PedirLogin(aviso);
                            if (login == null) return Falhar(7, "PassatGuard: autorizacao cancelada. Sem ela nao e possivel entrar no Melvavia.");
                            string falha = RegistrarInstalacao(ref id, login[0], login[1]);
                            // After a successful registration the outer loop asks for a session
                            // again, using the identity that may have been replaced.
                            if (falha == null) break;
                            aviso = falha;
                            if (falha.IndexOf("incorretas", StringComparison.OrdinalIgnoreCase) < 0) return Falhar(7, "PassatGuard: " + falha);
                        }
                    } else if (acao == "reparar") return Falhar(2, "PassatGuard: " + erro);
                    else if (acao == "atualizar") return Falhar(4, "PassatGuard: " + erro);
                    else return Falhar(7, "PassatGuard: " + erro);
                }
                // Reached when all three rounds ended in registration without a session being
                // granted.
                return Falhar(7, "PassatGuard: nao foi possivel autenticar a sessao.");
            } catch (Exception e) { return Falhar(6, "PassatGuard: sem comunicacao com o servidor de autenticacao (" + e.Message + "). Tente de novo."); }
        }
    }
}
