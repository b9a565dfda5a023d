using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace ObvaTo
{
    public class Motor
    {
        public readonly Opcoes O;
        public Action<string> Log = delegate { };
        public Action<int> Progresso = delegate { };
        public List<Problema> Problemas = new List<Problema>();
        public Manifesto Alvo;        // o que o cliente DEVE ser
        public bool AlvoRemoto;       // true se o alvo veio do servidor online
        public bool LauncherDesatualizado;
        public bool LauncherAtualizado;
        public string Erro;
        public int CodigoErro;
        public Action<string> Andamento = delegate { };

        byte[] remotoTxt;
        byte[] remotoSig;

        public Motor(Opcoes o) { O = o; }

        /// <summary>
        /// Failures to write the log file are swallowed; the Log callback is always called.
        /// </summary>
        public void Registrar(string s)
        {
            try
            {
                Directory.CreateDirectory(O.Estado);
                string arq = Path.Combine(O.Estado, "launcher.log");
                // sem rotacao o log cresce a cada verificacao
                if (File.Exists(arq) && new FileInfo(arq).Length > 1024 * 1024) File.Copy(arq, arq + ".1", true);
                if (File.Exists(arq) && new FileInfo(arq).Length > 1024 * 1024) File.Delete(arq);
                File.AppendAllText(arq, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine);
            }
            catch { }
            Log(s);
        }

        // Versao mais alta ja confirmada nesta instalacao. Impede que um
        // manifesto antigo, ainda bem assinado, vire o alvo (downgrade).
        int MaiorVersao()
        {
            // A missing or unreadable file gives 0, which means there is no floor.
            try { return int.Parse(File.ReadAllText(Path.Combine(O.Estado, "maior-versao.txt")).Trim()); }
            catch { return 0; }
        }
        void GravarMaiorVersao(int v)
        {
            // The value only ever goes up.
            if (v <= MaiorVersao()) return;
            Directory.CreateDirectory(O.Estado);
            File.WriteAllText(Path.Combine(O.Estado, "maior-versao.txt"), v.ToString());
        }

        // ---------- manifesto ----------

        Manifesto Validar(byte[] txt, byte[] sigB64, string origem)
        {
            // The signature is checked over the raw bytes before any parsing. The decoder with
            // throwOnInvalid rejects bytes that are not UTF-8 instead of replacing them.
            if (txt == null || sigB64 == null) return null;
            byte[] assinatura;
            // The .sig file holds Base64 text. Trim drops a trailing newline or spaces.
            try { assinatura = Convert.FromBase64String(Encoding.ASCII.GetString(sigB64).Trim()); }
            catch { Registrar("assinatura ilegivel (" + origem + ")"); return null; }
            if (!Cripto.Verificar(txt, assinatura, O.ChavePublica))
            {
                Registrar("ASSINATURA INVALIDA no manifesto " + origem + " - recusado");
                return null;
            }
            try { return Manifesto.Ler(new UTF8Encoding(false, true).GetString(txt)); }
            catch (Exception e) { Registrar("manifesto " + origem + " invalido: " + e.Message); return null; }
        }

        static byte[] LerSeExiste(string f) { return File.Exists(f) ? File.ReadAllBytes(f) : null; }

        // Aceita so https. A excecao para 127.0.0.1/localhost serve apenas para
        // teste ponta-a-ponta com um servidor local.
        public static bool UrlPermitida(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme == Uri.UriSchemeHttps) return true;
            return u.Scheme == Uri.UriSchemeHttp && (u.Host == "127.0.0.1" || u.Host == "localhost");
        }

        // ---------- rede (o manifesto e os arquivos vem do MESMO servidor) ----------

        string Url(string rel)
        {
            // Each path segment is escaped on its own and '/' is kept. Example: "arquivos/data/a
            // b.png" becomes ".../arquivos/data/a%20b.png".
            var sb = new StringBuilder(O.UrlAtualizacao.TrimEnd('/'));
            foreach (string p in rel.Split('/')) sb.Append('/').Append(Uri.EscapeDataString(p));
            return sb.ToString();
        }

        static HttpWebRequest Pedido(string url)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            // 15 s to connect and get the answer, 30 s for each read.
            r.Timeout = 15000;
            r.ReadWriteTimeout = 30000;
            r.UserAgent = "Melvavia-Launcher";
            // um redirecionamento poderia levar a um endereco sem esta validacao
            r.AllowAutoRedirect = false;
            return r;
        }

        static byte[] Baixar(string url, int limite)
        {
            using (var resp = (HttpWebResponse)Pedido(url).GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                var buf = new byte[65536];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, n);
                    // Checked after each write, so up to one 64 KiB buffer beyond the limit is
                    // held before the throw.
                    if (ms.Length > limite) throw new IOException("resposta grande demais");
                }
                return ms.ToArray();
            }
        }

        // Baixa direto do servidor de atualizacao, com RETOMADA de onde parou.
        // O arquivo so e aceito se o hash bater com o manifesto assinado.
        string BaixarConferido(string rel, Entrada e)
        {
            string dir = Path.Combine(O.Cliente, Regras.PASTA_TEMP);
            Directory.CreateDirectory(dir);
            // The partial file is named by the content hash, so an interrupted download of the
            // same content resumes across runs. A different hash always starts a new file.
            string parcial = Path.Combine(dir, e.Hash.ToLowerInvariant() + ".part");
            try
            {
                long ja = File.Exists(parcial) ? new FileInfo(parcial).Length : 0;
                // A partial file larger than the expected size cannot be a prefix of it, so it is
                // discarded and the download starts from zero.
                if (ja > e.Tamanho) { File.Delete(parcial); ja = 0; }
                // When the partial file already has the full size, no request is made and it goes
                // straight to the hash check. A zero-size entry still makes a request, so an empty
                // file is created and any byte received fails.
                if (ja < e.Tamanho || e.Tamanho == 0)
                {
                    var req = Pedido(Url(rel));
                    // Example: 40 MB kept of 100 MB asks the server for the range starting at byte
                    // 41943040.
                    if (ja > 0) req.AddRange(ja);
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (Stream s = resp.GetResponseStream())
                    {
                        // so retoma se o servidor CONFIRMAR o trecho: se mandar 200
                        // seria arquivo inteiro e concatenar daria lixo garantido
                        bool parcialAceito = ja > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                        if (ja > 0) Registrar((parcialAceito
                            ? "retomando " + rel + " a partir de " + ja + " bytes"
                            : "servidor sem retomada, baixando de novo: " + rel));
                        // Resetting to zero also makes the FileMode below Create, which truncates
                        // the old partial file instead of appending to it.
                        if (!parcialAceito) ja = 0;
                        using (var fs = new FileStream(parcial, parcialAceito ? FileMode.Append : FileMode.Create))
                        {
                            var buf = new byte[65536];
                            long total = ja;
                            var relogio = Stopwatch.StartNew();   // Environment.TickCount e assinado de 32 bits e vira perto de 25 dias
                            long parcial0 = total, ultimo = 0;
                            int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                            {
                                total += n;
                                // Checked before writing, so the partial file never grows past the
                                // signed size. InvalidDataException makes the catch below delete
                                // it.
                                if (total > e.Tamanho) throw new InvalidDataException("maior que o esperado");
                                fs.Write(buf, 0, n);
                                // andamento medido no que TRAFEGA, nao no total:
                                // retomada comeca cheia e a taxa real aparece mais rapido
                                if (relogio.ElapsedMilliseconds - ultimo > 300)
                                {
                                    ultimo = relogio.ElapsedMilliseconds;
                                    // Example: resuming at 80 MB and receiving 10 MB in 2 s shows
                                    // 5 MB/s. Counting from the total would show 45.
                                    double mb = (total - parcial0) / 1048576.0;
                                    // The floor of 1 ms avoids dividing by zero on the first
                                    // chunk.
                                    double mbs = mb / Math.Max(0.001, relogio.Elapsed.TotalSeconds);
                                    Andamento(string.Format("Baixando {0}/{1}: {2:0.0} de {3:0.0} MB  ({4:0.0} MB/s)",
                                        baixandoN, baixandoTotal, total / 1048576.0, e.Tamanho / 1048576.0, mbs));
                                }
                            }
                            if (relogio.Elapsed.TotalSeconds > 0.5)
                                Registrar(string.Format("baixado {0}: {1:0.0} MB em {2:0.0} s ({3:0.0} MB/s)",
                                    rel, (total - parcial0) / 1048576.0, relogio.Elapsed.TotalSeconds,
                                    (total - parcial0) / 1048576.0 / relogio.Elapsed.TotalSeconds));
                        }
                    }
                }
                // The size is checked before hashing. IOException falls into the generic catch,
                // which keeps the partial file so the next run resumes.
                if (new FileInfo(parcial).Length != e.Tamanho)
                    throw new IOException("download interrompido (" + new FileInfo(parcial).Length + " de " + e.Tamanho + " bytes); continua na proxima vez");
                // o disco e hostil: arquivo diferente do assinado nunca passa
                if (Cripto.Sha256Arquivo(parcial) != e.Hash)
                { File.Delete(parcial); throw new InvalidDataException("arquivo diferente do manifesto (descartado)"); }
                // so depois de conferido vira arquivo de verdade, com nome proprio
                // (tentativas simultaneas nunca se misturam no caminho do manifesto)
                string final = Path.Combine(dir, Guid.NewGuid().ToString("N"));
                File.Move(parcial, final);
                return final;
            }
            catch (InvalidDataException ex) { try { File.Delete(parcial); } catch { } Registrar("falha ao baixar " + rel + ": " + ex.Message); return null; }
            catch (Exception ex) { Registrar("falha ao baixar " + rel + ": " + ex.Message + (File.Exists(parcial) ? " (parte guardada para continuar)" : "")); return null; }
        }

        // copia LOCAL confiavel: o ZIP oficial desta versao, ao lado do launcher.
        // Cada arquivo extraido e conferido contra o manifesto; se estiver
        // adulterado/corrompido, nao usa.
        string ExtrairConferido(string rel, Entrada e)
        {
            string zip = Path.Combine(O.Raiz, "reparo", "cliente.zip");
            if (e == null || !File.Exists(zip)) return null;
            string tmp = Path.Combine(O.Cliente, Regras.PASTA_TEMP);
            Directory.CreateDirectory(tmp);
            string outp = Path.Combine(tmp, Guid.NewGuid().ToString("N"));
            try
            {
                using (var z = ZipFile.OpenRead(zip))
                {
                    // The entry is looked up with either separator, since the archive can store
                    // either form.
                    var entry = z.GetEntry(rel) ?? z.GetEntry(rel.Replace('/', '\\'));
                    // The length is compared from the archive header before anything is extracted.
                    if (entry == null || entry.Length != e.Tamanho) throw new IOException("nao esta na copia oficial desta versao");
                    // CreateNew on a new GUID name never overwrites an existing file.
                    using (Stream src = entry.Open(), dst = new FileStream(outp, FileMode.CreateNew))
                        src.CopyTo(dst);
                }
                if (new FileInfo(outp).Length != e.Tamanho || Cripto.Sha256Arquivo(outp) != e.Hash)
                    throw new IOException("copia oficial diferente do manifesto");
                return outp;
            }
            catch (Exception ex) { try { File.Delete(outp); } catch { } Registrar("copia oficial nao serviu para " + rel + ": " + ex.Message); return null; }
        }

        static void Liberar(string f) { try { if (File.Exists(f)) { FileAttributes a = File.GetAttributes(f); if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(f, a & ~FileAttributes.ReadOnly); } } catch { } }
        static void Travar(string f) { try { FileAttributes a = File.GetAttributes(f); if ((a & FileAttributes.ReadOnly) == 0) File.SetAttributes(f, a | FileAttributes.ReadOnly); } catch { } }

        // Nao basta medir tamanho: confere tambem o SHA-256.
        bool Confere(string arquivo, Entrada e)
        {
            if (!File.Exists(arquivo)) return false;
            // The cheap size check runs first; the hash is computed only when the size matches.
            if (new FileInfo(arquivo).Length != e.Tamanho) return false;
            return Cripto.Sha256Arquivo(arquivo) == e.Hash;
        }

        // ---------- fora do cliente: modulos, layouts e injetaveis ----------

        // Processos do cliente: todo otclient que roda DESTA pasta. O nome
        // otclient so identifica o EXE; o que vale e de onde ele roda.
        public static bool ClienteAberto(string cliente)
        {
            foreach (string n in new[] { "otclient" })
                foreach (Process t in Process.GetProcessesByName(n))
                {
                    try
                    {
                        string p = t.MainModule.FileName;
                        // Only a process whose EXE is directly in the client folder counts; one in
                        // a subfolder does not.
                        if (string.Equals(Path.GetDirectoryName(p), Path.GetFullPath(Trim(cliente)), StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { return true; } // sem ler o caminho, nao da para provar que e de fora
                }
            return false;
        }
        static string Trim(string s)
        { return s.TrimEnd('\\'); }

        void ProcurarCodigoExterno()
        {
            if (string.IsNullOrEmpty(O.DadosCliente) || !Directory.Exists(O.DadosCliente)) return;
            // shaders/minimap/music FORA do reparo proibiriam jogar sem reparo
            foreach (string pasta in new[] { "modules", "mods", "layouts", "data" })
            {
                string d = Path.Combine(O.DadosCliente, pasta);
                if (!Directory.Exists(d)) continue;
                foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                    Problemas.Add(new Problema { Caminho = Regras.Relativo(O.DadosCliente, f), Tipo = "nao_autorizado", Externo = true });
            }
            // Here only the top level of the data folder is scanned for .lua and .zip files.
            foreach (string f in Directory.GetFiles(O.DadosCliente, "*.lua"))
                Problemas.Add(new Problema { Caminho = Path.GetFileName(f), Tipo = "nao_autorizado", Externo = true });
            foreach (string f in Directory.GetFiles(O.DadosCliente, "*.zip"))
                Problemas.Add(new Problema { Caminho = Path.GetFileName(f), Tipo = "nao_autorizado", Externo = true });
        }

        // ---------- atualizacao com diferenca ----------
        // O alvo e o manifesto do servidor quando a versao dele e igual ou mais
        // nova que a local; senao, o manifesto local.
        // Assim downgrade e proibido: um mirror atrasado nunca sobrepoe um pacote mais novo,
        // e um launcher antigo nunca rebaixa o cliente.
        public bool Executar(bool reparar)
        {
            // All result state is reset, so the same Motor can run again.
            Problemas.Clear(); Erro = null; CodigoErro = 0; Alvo = null; AlvoRemoto = false; LauncherDesatualizado = false;
            Registrar("verificando " + (reparar ? "e reparando " : "") + "(launcher " + VersaoLauncher() + ")");
            if (!Directory.Exists(O.Cliente)) return Falhar(3, "Pasta do cliente nao encontrada. Reinstale o Melvavia.");
            // com o cliente aberto nao mexe nos arquivos: o rollback pendente fica para depois
            if (!ClienteAberto(O.Cliente)) DesfazerTroca("atualizacao anterior foi interrompida no meio da troca");
            trocados = new List<string>();

            // Read once, before any manifest is accepted in this run.
            int maiorJaVista = MaiorVersao();
            Manifesto local = Validar(LerSeExiste(Path.Combine(O.Cliente, "manifest.txt")), LerSeExiste(Path.Combine(O.Cliente, "manifest.sig")), "local");
            versaoLocal = local != null ? local.Versao : 0;
            Manifesto remoto = null;
            if (O.UrlAtualizacao.Length > 0)
            {
                if (!UrlPermitida(O.UrlAtualizacao))
                {
                    Registrar("endereco de atualizacao recusado (precisa ser https://): " + O.UrlAtualizacao);
                }
                else
                try
                {
                    // Size caps: 4 MiB for the manifest and 4096 bytes for the signature. A larger
                    // answer throws, and the code continues with the local version.
                    remotoTxt = Baixar(Url("manifest.txt"), 4 * 1024 * 1024);
                    remotoSig = Baixar(Url("manifest.sig"), 4096);
                    remoto = Validar(remotoTxt, remotoSig, "do servidor");
                }
                catch (Exception e) { Registrar("servidor de atualizacao indisponivel: " + e.Message); }
            }

            // Versao mais antiga que a maior ja vista nesta instalacao: recusa.
            // Mesmo um manifesto com ASSINATURA BOA pode ser antigo.
            bool rebaixado = false;
            // The order matters. Both manifests are first held against the highest version already
            // confirmed here, and only then compared with each other.
            if (local != null && local.Versao < maiorJaVista)
            {
                Registrar("manifesto local v" + local.Versao + " menor que a v" + maiorJaVista + " ja instalada: downgrade recusado");
                local = null; rebaixado = true;
            }
            if (remoto != null && remoto.Versao < maiorJaVista)
            { Registrar("servidor ofereceu v" + remoto.Versao + " (menor que a v" + maiorJaVista + " ja instalada): downgrade recusado"); remoto = null; }
            if (remoto != null && local != null && remoto.Versao < local.Versao)
            { Registrar("servidor ofereceu v" + remoto.Versao + " menor que a local v" + local.Versao + ": ignorado"); remoto = null; }
            // An equal version also picks the server copy. This marks the target as remote, so
            // Pronto rewrites manifest.txt/.sig with the downloaded bytes.
            if (remoto != null && (local == null || remoto.Versao >= local.Versao)) { Alvo = remoto; AlvoRemoto = true; }
            else if (local != null)
            {
                Alvo = local;
                // servidor indisponivel: avisa e segue com a versao local
                if (remoto == null && O.UrlAtualizacao.Length > 0) Registrar("sem resposta valida do servidor de atualizacao: usando a versao local verificada v" + local.Versao);
            }
            if (Alvo == null) return rebaixado
                ? Falhar(4, "Esta pasta tem uma versao mais antiga que a ja instalada neste PC (downgrade recusado). Conecte-se para atualizar.")
                : Falhar(3, "Manifesto ausente ou adulterado e sem atualizacao disponivel. Reinstale o Melvavia pelo instalador oficial.");
            // The revocation list and minimum version of the target itself are checked only when
            // no server manifest was accepted. A server answer replaces the target instead.
            if (!AlvoRemoto && remoto == null && (Alvo.Revogadas.Contains(Alvo.Versao) || Alvo.Versao < Alvo.VersaoMinima))
                return Falhar(4, "Esta versao foi revogada. Conecte-se para atualizar.");

            int n = 0;
            foreach (Entrada e in Alvo.Arquivos)
            {
                // Progress bands are 0-60 for checking, 60-90 for fetching and 90-98 for swapping;
                // 100 comes from Pronto or Falhar. Example: file 3 of 10 gives 18.
                Progresso(60 * (++n) / Math.Max(1, Alvo.Arquivos.Count));
                string arq = Regras.NoDisco(O.Cliente, e.Caminho);
                // tamanho igual nao basta: confere o SHA-256 do manifesto
                if (!File.Exists(arq)) Problemas.Add(new Problema { Caminho = e.Caminho, Tipo = "ausente" });
                else if (!Confere(arq, e)) Problemas.Add(new Problema { Caminho = e.Caminho, Tipo = "alterado" });
            }
            // Every file in the client folder is scanned. Ignored paths and paths listed in the
            // target are skipped.
            foreach (string c in Directory.GetFiles(O.Cliente, "*", SearchOption.AllDirectories))
            {
                string rel = Regras.Relativo(O.Cliente, c);
                // so areas que o cliente CARREGA como codigo
                if (!Regras.Ignorado(rel) && Alvo.Procurar(rel) == null && Regras.AreaDeCodigo(rel))
                    Problemas.Add(new Problema { Caminho = rel, Tipo = "nao_autorizado" });
            }
            ProcurarCodigoExterno();

            string meuExe = Process.GetCurrentProcess().MainModule.FileName;
            // The launcher is compared by hash to its entry in the target manifest.
            if (Alvo.Launcher != null && !string.Equals(Cripto.Sha256Arquivo(meuExe), Alvo.Launcher.Hash))
            { LauncherDesatualizado = true; }

                    foreach (Problema p in Problemas) { Registrar("  " + p); }
                    if (Problemas.Count == 0 && !LauncherDesatualizado) return Pronto();      // tudo confere: nada e baixado
                    if (!reparar)
                    {
                        // ja esta atualizado mas o launcher antigo recusava ate pedir reparo
                        if (Problemas.Count == 0) return Pronto();
                        return Falhar(2, Problemas.Count + " arquivo(s) com problema. Clique em Reparar.");
                    }
                    return Reparar(meuExe);
        }

        string PastaRollback { get { return Path.Combine(O.Estado, "rollback"); } }
        /// <summary>
        /// True only when a server manifest is strictly newer than a valid local one. A plain
        /// repair keeps no rollback copy. versaoLocal is read before the downgrade check, so it
        /// also holds the version of a local manifest that was refused.
        /// </summary>
        bool Atualizando { get { return AlvoRemoto && Alvo != null && versaoLocal > 0 && Alvo.Versao > versaoLocal; } }

        static bool ApagarPasta(string d)
        {
            // Read-only flags are cleared first because Directory.Delete fails on read-only files.
            // Success means the folder is gone, even after an exception.
            try { if (!Directory.Exists(d)) return true; foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal); Directory.Delete(d, true); return true; }
            catch { return !Directory.Exists(d); }
        }

        // Volta a pasta aos mesmos arquivos do instante anterior a atualizacao.
        // Arquivos substituidos retornam da copia da versao antiga; novos sao
        // removidos conforme a lista gravada antes de qualquer troca.
        void DesfazerTroca(string motivo)
        {
            string d = PastaRollback;
            // Without the marker there is nothing to undo. This makes the method safe to call on
            // every run.
            if (!File.Exists(Path.Combine(d, "andamento.txt"))) return;
            Registrar("ROLLBACK: " + motivo);
            string antigos = Path.Combine(d, "arquivos");
            if (Directory.Exists(antigos))
                foreach (string f in Directory.GetFiles(antigos, "*", SearchOption.AllDirectories))
                {
                    string rel = Regras.Relativo(antigos, f);
                    string dest = Regras.NoDisco(O.Cliente, rel);
                    // Files in the client are kept read-only, so the flag is cleared before delete
                    // and set again after the copy.
                    try { Directory.CreateDirectory(Path.GetDirectoryName(dest)); Liberar(dest); if (File.Exists(dest)) File.Delete(dest); File.Copy(f, dest); Travar(dest); }
                    catch (Exception e) { Registrar("  rollback nao conseguiu devolver " + rel + ": " + e.Message); }
                }

            string listaNovos = Path.Combine(d, "novos.txt");
            if (File.Exists(listaNovos))
                foreach (string l in File.ReadAllLines(listaNovos))
                {
                    if (l.Trim().Length == 0) continue;
                    string dest = Regras.NoDisco(O.Cliente, l.Trim());
                    try { Liberar(dest); if (File.Exists(dest)) File.Delete(dest); } catch { }
                }

            // The marker goes away with the folder, so a finished rollback never runs twice.
            ApagarPasta(d);
            Registrar("ROLLBACK concluido: arquivos da versao anterior devolvidos");
        }

        bool Reparar(string meuExe)
        {
            if (ClienteAberto(O.Cliente)) return Falhar(5, "Feche o cliente Melvavia antes de reparar.");

            //   1. quarentena tudo o que nao e do pacote (modulo de terceiro, layout novo...).
            //   2. baixa (ou extrai da copia oficial) o que falta e confere; so entao troca:
            //      arquivo com hash errado nao substitui nada.
            //   3. numa atualizacao, os arquivos antigos ficam de reserva no ROLLBACK
            //      antes da troca.
            var semConserto = new List<Problema>();
            // One quarantine folder per run, named to the second.
            string quarentena = Path.Combine(O.Estado, "quarentena", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            var baixados = new List<KeyValuePair<Problema, string>>();   // (problema, copia ja conferida)
            var usadosDaLocal = new HashSet<string>();                    // vindos da copia OFICIAL local
            int n = 0;
            baixandoTotal = 0;
            // Only files that are fetched count toward the "N/total" download text; quarantined
            // files do not.
            foreach (Problema p in Problemas) if (p.Tipo != "nao_autorizado") baixandoTotal++;
            baixandoN = 0;
            foreach (Problema p in Problemas)
            {
                Progresso(60 + 30 * (++n) / Math.Max(1, Problemas.Count));

                if (p.Tipo == "nao_autorizado")
                {
                    // fora da pasta do cliente tambem carrega codigo Lua e precisa ser posto de lado
                    string raiz = p.Externo ? O.DadosCliente : O.Cliente;
                    string origem = Regras.NoDisco(raiz, p.Caminho);
                    string destino = Regras.NoDisco(quarentena, (p.Externo ? "appdata/" : "cliente/") + p.Caminho);
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destino));
                        Liberar(origem);
                        File.Move(origem, destino);
                        Registrar("quarentena: " + p);
                    }
                    catch (Exception e) { Registrar("nao consegui mover " + p + ": " + e.Message); semConserto.Add(p); }
                    continue;
                }

                baixandoN++;
                // se o arquivo nao pode ser baixado agora, a copia oficial local e
                // usada em seu lugar, desde que confira com o manifesto atual
                Entrada oficial = Alvo.Procurar(p.Caminho);
                string baixado = null;
                if (O.UrlAtualizacao.Length > 0 && remotoTxt != null)
                    baixado = BaixarConferido("arquivos/" + p.Caminho, oficial);
                if (baixado == null)
                {
                    baixado = ExtrairConferido(p.Caminho, oficial);
                    if (baixado != null) usadosDaLocal.Add(p.Caminho);
                }
                if (baixado == null) { semConserto.Add(p); continue; }
                baixados.Add(new KeyValuePair<Problema, string>(p, baixado));
            }
            string tmpAtu = Path.Combine(O.Cliente, Regras.PASTA_TEMP);
            // An incomplete update swaps nothing. Each verified copy is renamed back to
            // <hash>.part at its full size, so the next run only re-hashes it and does not
            // download it again.
            if (Atualizando && semConserto.Count > 0)
            {
                // mantidos para a retomada: nao precisa baixar de novo a cada tentativa
                foreach (var b in baixados) { try { File.Move(b.Value, Path.Combine(tmpAtu, Alvo.Procurar(b.Key.Caminho).Hash.ToLowerInvariant() + ".part")); } catch { } }
                Problemas = semConserto;
                foreach (Problema p in semConserto) Registrar("  nao baixou: " + p);
                return Falhar(6, "Atualizacao para a v" + Alvo.Versao + " nao terminou (" + semConserto.Count + " arquivo(s)). Nada foi trocado: o jogo segue na v" + versaoLocal + ". Abra o launcher de novo para continuar de onde parou.");
            }

            // Antes de SUBSTITUIR, guarda a versao antiga em estado.
            // Sem essa copia, uma falha no meio deixava o cliente misturado.
            string d = PastaRollback;
            string antigos = Path.Combine(d, "arquivos");
            var substituidos = new List<string>();
            // The folder is cleared and the marker is written before any file is touched.
            // DesfazerTroca checks only that andamento.txt exists; its text is just for reading.
            if (Atualizando) { ApagarPasta(d); Directory.CreateDirectory(antigos); File.WriteAllText(Path.Combine(d, "andamento.txt"), "v" + versaoLocal + " -> v" + Alvo.Versao + " " + DateTime.Now.ToString("s")); }

            try
            {
              int i = 0;
              foreach (var b in baixados)
              {
                Progresso(90 + 8 * (++i) / Math.Max(1, baixados.Count));
                string arq = Regras.NoDisco(O.Cliente, b.Key.Caminho);
                if (Atualizando)
                {
                    if (File.Exists(arq))
                    {
                        // a versao antiga vai para reserva ANTES de ser substituida
                        string guarda = Regras.NoDisco(antigos, b.Key.Caminho);
                        Directory.CreateDirectory(Path.GetDirectoryName(guarda));
                        // The old file is copied, not moved, so it stays in place until it is
                        // replaced. Normal attributes let the rollback copy and ApagarPasta handle
                        // it later.
                        File.Copy(arq, guarda, true);
                        File.SetAttributes(guarda, FileAttributes.Normal);
                    }
                    else { substituidos.Add(b.Key.Caminho); File.WriteAllLines(Path.Combine(d, "novos.txt"), substituidos); }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(arq));
                Liberar(arq);
                // File.Move does not overwrite, so the read-only flag is cleared and the old file
                // is deleted first.
                if (File.Exists(arq)) File.Delete(arq);
                File.Move(b.Value, arq);
                Travar(arq);
                if (TesteFalharTroca != null && b.Key.Caminho == TesteFalharTroca) throw new IOException("falha simulada pelo teste");
                Registrar((Atualizando ? "atualizado: " : "restaurado: ") + b.Key.Caminho + (usadosDaLocal.Contains(b.Key.Caminho) ? " (copia oficial local)" : ""));
              }
            }
            catch (Exception ex)
            {
                // This only has effect in update mode, because only then does the marker exist. In
                // a plain repair, files already swapped stay in place.
                DesfazerTroca("erro ao trocar arquivos: " + ex.Message);
                return Falhar(6, "A atualizacao falhou ao trocar os arquivos e foi desfeita: o jogo segue na v" + versaoLocal + ". Tente de novo.");
            }

            // This list feeds AtualizarCopiaReparo; it is filled only after every swap succeeded.
            trocados = new List<string>();
            foreach (var b in baixados) trocados.Add(b.Key.Caminho);

            // The temp folder is removed only when every file was fixed. Otherwise verified parts
            // stay for the next attempt.
            if (semConserto.Count == 0)
            {
                // pasta temporaria some: nada mais a retomar
                try { Directory.Delete(tmpAtu, true); } catch { }
            }

            // launcher antigo: se o alvo e uma versao nova e o launcher local e diferente,
            // baixa o launcher novo e so troca DEPOIS que os arquivos do cliente confirmaram
            if (LauncherDesatualizado && remotoTxt != null && AlvoRemoto)
            {
                string lz = BaixarConferido("arquivos/launcher/" + Alvo.Launcher.Caminho, Alvo.Launcher);
                if (lz != null)
                {
                    // The running launcher is moved aside to free its name for the new file. The
                    // .old copy from a previous update is removed first.
                    string velho = meuExe + ".old";
                    try { if (File.Exists(velho)) File.Delete(velho); } catch { }
                    try
                    {
                        File.Move(meuExe, velho);
                        File.Move(lz, meuExe);
                        Registrar("launcher atualizado (reinicie o launcher)");
                        LauncherAtualizado = true;
                    }
                    catch (Exception ex)
                    {
                        // o launcher em uso volta ao lugar; o cliente ja esta pronto
                        if (!File.Exists(meuExe)) File.Move(velho, meuExe);
                        Registrar("launcher nao foi atualizado: " + ex.Message);
                    }
                }
                // o launcher nao e arquivo do cliente: nao e retomavel, limpa
                try { Directory.Delete(tmpAtu, true); } catch { }
            }

            Problemas = semConserto;
            if (semConserto.Count > 0)
            {
                foreach (Problema p in semConserto) Registrar("  continua com problema: " + p);
                // With no server or no server answer, another try cannot help, so the message
                // points to the installer.
                if (O.UrlAtualizacao.Length == 0 || remotoTxt == null)
                    return Falhar(2, "Nao foi possivel reparar todos os arquivos. Reinstale pelo instalador oficial.");
                return Falhar(2, semConserto.Count + " arquivo(s) nao puderam ser reparados (download falhou). Tente de novo.");
            }
            return Pronto();
        }

        // A copia de reparo nao envelhece: a cada diferenca aplicada, o arquivo ja
        // CONFERIDO vira a nova copia oficial. Assim a reparacao manual volta para
        // a versao ATUAL, nao para a versao da instalacao.
        void AtualizarCopiaReparo()
        {
            string zip = Path.Combine(O.Raiz, "reparo", "cliente.zip");
            if (trocados.Count == 0 || !File.Exists(zip)) return;
            try
            {
                Andamento("Atualizando a copia de reparo...");
                Liberar(zip);
                using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Update))
                {
                    foreach (string c in trocados)
                    {
                        // An old entry under either separator is removed, so the archive never
                        // holds two copies of one path.
                        var velho = z.GetEntry(c) ?? z.GetEntry(c.Replace('/', '\\'));
                        if (velho != null) velho.Delete();
                        z.CreateEntryFromFile(Regras.NoDisco(O.Cliente, c), c, CompressionLevel.Optimal);
                    }
                }
                Travar(zip);
                Registrar("copia de reparo atualizada (" + trocados.Count + " arquivo(s))");
            }
            catch (Exception e) { Registrar("nao consegui atualizar a copia de reparo: " + e.Message); }
        }
        List<string> trocados = new List<string>();

        int baixandoN = 0, baixandoTotal = 0, versaoLocal;
        // TESTE (só preenchido por automação): falha a troca deste arquivo no meio
        public string TesteFalharTroca;
        // A pasta de rollback so some DEPOIS de gravar os arquivos e o manifesto
        // novos. Se o processo morrer antes, o proximo abrir ainda desfaz a troca.
        bool Pronto()
        {
            // Taken before the manifest is written and the maximum version is recorded.
            bool atualizou = Atualizando;

            // Manifesto SO entra DEPOIS que os arquivos forem gravados.
            // Gravar antes e morrer no meio deixava o manifesto novo com
            // arquivos antigos.
            if (AlvoRemoto)
            {
                Liberar(Path.Combine(O.Cliente, "manifest.txt"));
                Liberar(Path.Combine(O.Cliente, "manifest.sig"));
                // The bytes are written exactly as downloaded, so the signature still checks on
                // the next run.
                File.WriteAllBytes(Path.Combine(O.Cliente, "manifest.txt"), remotoTxt);
                File.WriteAllBytes(Path.Combine(O.Cliente, "manifest.sig"), remotoSig);
            }
            // SO agora a pasta volta a ficar somente leitura.
            foreach (Entrada en in Alvo.Arquivos) Travar(Regras.NoDisco(O.Cliente, en.Caminho));
            Travar(Path.Combine(O.Cliente, "manifest.txt"));
            Travar(Path.Combine(O.Cliente, "manifest.sig"));

            // Raising the floor only after the manifest is on disk keeps a valid local copy at or
            // above it.
            GravarMaiorVersao(Alvo.Versao);
            if (atualizou)
            {
                // TUDO pronto (arquivos + manifesto). SO agora o rollback some.
                if (!ApagarPasta(PastaRollback))
                {
                    // remove pelo menos o marcador "andamento": senao o proximo
                    // abrir dispara rollback falso
                    try { File.Delete(Path.Combine(PastaRollback, "andamento.txt")); }
                    catch { }
                    Registrar("aviso: sobrou a pasta de rollback (marcador removido)");
                }
                Registrar("ATUALIZADO: v" + versaoLocal + " -> v" + Alvo.Versao);
                // e agora a copia de reparo evolui junto com o cliente
                AtualizarCopiaReparo();
            }
            Progresso(100);
            Registrar("OK: versao " + Alvo.Versao + " verificada (" + Alvo.Arquivos.Count + " arquivos)");
            return true;
        }

        /// <summary>
        /// Codes: 2 repair needed or repair incomplete, 3 client or manifest missing, 4 downgrade
        /// or revoked, 5 client open, 6 update did not finish.
        /// </summary>
        bool Falhar(int codigo, string msg)
        {
            CodigoErro = codigo; Erro = msg;
            Registrar("ERRO: " + msg);
            Progresso(100);
            return false;
        }

        // ---------- abrir o cliente ----------

        public static string VersaoLauncher()
        {
            return "1.0";
        }

        public bool Iniciar(bool directx)
        {
            // DirectX is used when asked for, or when no other executable is listed.
            string rel = directx || string.IsNullOrEmpty(Alvo.Executavel) ? Alvo.ExecutavelDx : Alvo.Executavel;
            Entrada e = Alvo.Procurar(rel);
            string exe = Regras.NoDisco(O.Cliente, rel);
            // The executable is checked again right before launch, since files may have changed
            // since the last check.
            if (e == null || !Confere(exe, e)) { Falhar(2, "Executavel do cliente nao confere. Clique em Reparar."); return false; }
            try { var di = new DirectoryInfo(O.Cliente); if ((di.Attributes & FileAttributes.Hidden) == 0) di.Attributes |= FileAttributes.Hidden; } catch { }
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = O.Cliente, UseShellExecute = false, CreateNoWindow = true });
            Registrar("cliente iniciado: " + rel + " v" + Alvo.Versao);
            return true;
        }
    }
}
