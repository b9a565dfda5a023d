/*
 * Integration tests that drive Motor end to end through its public members, one test per launcher
 * task. Each test builds a Cenario and writes client files. It signs manifests into the client
 * folder or into Site, which is served by Servidor, and runs Executar. It then checks the return
 * value, CodigoErro, Erro, Problemas, the files on disk and the captured log lines. The
 * self-update and command-line tests start child processes from a copy of the runtime, and
 * Cenario.Dispose removes all folders afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace ObvaTo.Testes
{
    // Um teste por tarefa do launcher, pelo Motor como o Programa e a Janela o usam.
    public class Tarefas
    {
        /// <summary>
        /// Covers verification without a server. The first run matches the manifest, and the second
        /// run introduces a missing file, an altered file and unlisted code files in both the
        /// client and data folders.
        /// </summary>
        [Fact]
        public void VerificarAcusaAusenteAlteradoENaoAutorizado()
        {
            using (var c = new Cenario())
            {
                Cenario.Escrever(c.Cliente, "modules/a.lua", "a");
                Cenario.Escrever(c.Cliente, "b.txt", "b");
                Cenario.Escrever(c.Cliente, "c.txt", "c");
                Cenario.Assinar(c.Cliente, Cenario.Manifesto(1, c.Cliente, "modules/a.lua", "b.txt", "c.txt"));
                // fotos/ is not a code area, so this unlisted file must not be reported.
                Cenario.Escrever(c.Cliente, "fotos/x.png", "livre");   // fora da area de codigo

                Assert.True(c.Motor().Executar(false));
                // The count 3 is the number of manifest entries; the extra png is not counted.
                Assert.True(c.Registrou("OK: versao 1 verificada (3 arquivos)"));

                File.Delete(Path.Combine(c.Cliente, "modules/a.lua"));
                // This write keeps the size at 1 byte but changes the hash, so the file is
                // reported as "alterado" and not as missing.
                Cenario.Escrever(c.Cliente, "b.txt", "B");
                // mods/ is a code area, so an unlisted file there is unauthorized.
                Cenario.Escrever(c.Cliente, "mods/extra.lua", "x");
                // Files in the data folder are checked too, and are reported with the "[appdata]"
                // prefix.
                Cenario.Escrever(c.Dados, "layouts/y.otui", "y");
                Cenario.Escrever(c.Dados, "solto.lua", "z");
                Motor m = c.Motor();
                Assert.False(m.Executar(false));
                Assert.Equal(2, m.CodigoErro);
                // 5 = 1 missing + 1 altered + 3 unauthorized. The expected order below is missing,
                // then altered, then client extras, then data extras.
                Assert.Equal("5 arquivo(s) com problema. Clique em Reparar.", m.Erro);
                Assert.Equal(new[] { "ausente: modules/a.lua", "alterado: b.txt", "nao_autorizado: mods/extra.lua",
                    "nao_autorizado: [appdata] layouts/y.otui", "nao_autorizado: [appdata] solto.lua" },
                    m.Problemas.Select(p => p.ToString()).ToArray());
            }
        }

        /// <summary>
        /// Covers repair with a server. A missing file comes from the server, a bad download falls
        /// back to the local repair zip, and unlisted code is moved into quarantine.
        /// </summary>
        [Fact]
        public void RepararBaixaUsaCopiaOficialEPoeCodigoEmQuarentena()
        {
            using (var c = new Cenario())
            {
                Cenario.Escrever(c.Cliente, "modules/a.lua", "a");
                Cenario.Escrever(c.Cliente, "b.txt", "b");
                // The manifest is built from the client before a.lua is moved away and b.txt
                // overwritten, so it records the original contents "a" and "b".
                Cenario.Assinar(c.Site, Cenario.Manifesto(1, c.Cliente, "modules/a.lua", "b.txt"));
                File.Copy(Path.Combine(c.Site, "manifest.txt"), Path.Combine(c.Cliente, "manifest.txt"));
                File.Copy(Path.Combine(c.Site, "manifest.sig"), Path.Combine(c.Cliente, "manifest.sig"));
                Directory.CreateDirectory(Path.Combine(c.Site, "arquivos/modules"));
                // After this move, a.lua can only be obtained from the server.
                File.Move(Path.Combine(c.Cliente, "modules/a.lua"), Path.Combine(c.Site, "arquivos/modules/a.lua"));
                c.CopiaReparo(c.Cliente, "b.txt");
                // "x" is 1 byte like "b", so only the hash check can reject it. Repair must then
                // use the zip copy.
                Cenario.Escrever(c.Site, "arquivos/b.txt", "x");   // mesmo tamanho, hash diferente: descartado
                Cenario.Escrever(c.Cliente, "b.txt", "B");
                // Both extras lie in code areas and are unlisted, so repair must move them out.
                Cenario.Escrever(c.Cliente, "modules/terceiro.lua", "x");
                Cenario.Escrever(c.Dados, "mods/y.lua", "y");

                using (var s = new Servidor(c.Site))
                {
                    Motor m = c.Motor(s.Url);
                    // m.Erro is passed as the assertion message so a failure shows the reason.
                    Assert.True(m.Executar(true), m.Erro);
                }
                Assert.Equal("a", Cenario.Ler(c.Cliente, "modules/a.lua"));
                Assert.Equal("b", Cenario.Ler(c.Cliente, "b.txt"));
                Assert.True(c.Registrou("falha ao baixar arquivos/b.txt: arquivo diferente do manifesto (descartado)"));
                Assert.True(c.Registrou("restaurado: b.txt (copia oficial local)"));
                Assert.False(File.Exists(Path.Combine(c.Cliente, "modules/terceiro.lua")));
                Assert.False(File.Exists(Path.Combine(c.Dados, "mods/y.lua")));
                // Single() requires exactly one quarantine subfolder. Inside it, client files go
                // under cliente/ and data files under appdata/, keeping their relative paths.
                string q = Directory.GetDirectories(Path.Combine(c.Estado, "quarentena")).Single();
                Assert.Equal("x", Cenario.Ler(q, "cliente/modules/terceiro.lua"));
                Assert.Equal("y", Cenario.Ler(q, "appdata/mods/y.lua"));
            }
        }

        /// <summary>
        /// Covers the update path. A forced failure during the swap must roll everything back, and
        /// a later run must resume a partial download and refresh the repair zip.
        /// </summary>
        [Fact]
        public void AtualizarRetomaDesfazTrocaFalhaEAtualizaCopiaDeReparo()
        {
            using (var c = new Cenario())
            {
                Cenario.Escrever(c.Cliente, "modules/a.lua", "a v1");
                Cenario.Escrever(c.Cliente, "b.txt", "b");
                Cenario.Assinar(c.Cliente, Cenario.Manifesto(1, c.Cliente, "modules/a.lua", "b.txt"));
                // The zip starts with the v1 contents; the end of the test expects v2 contents in
                // it.
                c.CopiaReparo(c.Cliente, "modules/a.lua", "b.txt");
                string arquivos = Path.Combine(c.Site, "arquivos");
                Cenario.Escrever(arquivos, "modules/a.lua", "a v2, bem maior que a v1");
                Cenario.Escrever(arquivos, "modules/c.lua", "c v2");
                // b.txt is identical in v1 and v2, so only a.lua changes and c.lua is new.
                File.Copy(Path.Combine(c.Cliente, "b.txt"), Path.Combine(arquivos, "b.txt"));
                Manifesto v2 = Cenario.Manifesto(2, arquivos, "modules/a.lua", "b.txt", "modules/c.lua");
                Cenario.Assinar(c.Site, v2);

                using (var s = new Servidor(c.Site))
                {
                    Motor m = c.Motor(s.Url);
                    // Makes the swap fail on c.lua. Expected: code 6, a.lua back at v1, c.lua
                    // absent, manifest still v1 and no rollback folder left.
                    m.TesteFalharTroca = "modules/c.lua";
                    Assert.False(m.Executar(true));
                    Assert.Equal(6, m.CodigoErro);
                    Assert.Equal("a v1", Cenario.Ler(c.Cliente, "modules/a.lua"));
                    Assert.False(File.Exists(Path.Combine(c.Cliente, "modules/c.lua")));
                    Assert.Equal(1, Manifesto.Ler(Cenario.Ler(c.Cliente, "manifest.txt")).Versao);
                    Assert.False(Directory.Exists(Path.Combine(c.Estado, "rollback")));

                    // metade da v2 de a.lua ja baixada numa tentativa anterior
                    Cenario.Escrever(Path.Combine(c.Cliente, Regras.PASTA_TEMP), v2.Arquivos[0].Hash + ".part", "a v2, bem");
                    Assert.True(c.Motor(s.Url).Executar(true));
                    // Across both runs, exactly one ranged request reached the server, and it
                    // started at byte 9.
                    Assert.Equal(new[] { "bytes=9-" }, s.Faixas.ToArray());
                }
                Assert.Equal("a v2, bem maior que a v1", Cenario.Ler(c.Cliente, "modules/a.lua"));
                Assert.Equal("c v2", Cenario.Ler(c.Cliente, "modules/c.lua"));
                // The local manifest must be a byte-for-byte copy of the server one, so its
                // signature still verifies.
                Assert.Equal(File.ReadAllBytes(Path.Combine(c.Site, "manifest.txt")), File.ReadAllBytes(Path.Combine(c.Cliente, "manifest.txt")));
                // maior-versao.txt holds the highest accepted version, which is 2 after this
                // update.
                Assert.Equal("2", File.ReadAllText(Path.Combine(c.Estado, "maior-versao.txt")));
                using (var z = ZipFile.OpenRead(Path.Combine(c.Raiz, "reparo", "cliente.zip")))
                {
                    // The repair zip has been rewritten with the v2 files, including the new
                    // c.lua.
                    Assert.Equal("a v2, bem maior que a v1", new StreamReader(z.GetEntry("modules/a.lua").Open()).ReadToEnd());
                    Assert.Equal("c v2", new StreamReader(z.GetEntry("modules/c.lua").Open()).ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Simulates a process killed mid-swap. arquivos/ holds the backed-up old files, and
        /// novos.txt lists the files the swap added. The next Executar must restore b.txt, delete
        /// c.txt and remove the rollback folder.
        /// </summary>
        [Fact]
        public void TrocaInterrompidaEDesfeitaNaProximaExecucao()
        {
            using (var c = new Cenario())
            {
                Cenario.Escrever(c.Cliente, "b.txt", "b");
                Cenario.Assinar(c.Cliente, Cenario.Manifesto(1, c.Cliente, "b.txt"));
                // o processo morreu no meio da troca: b.txt ja era da v2 e c.txt tinha entrado
                string rollback = Path.Combine(c.Estado, "rollback");
                Cenario.Escrever(rollback, "andamento.txt", "v1 -> v2");
                Cenario.Escrever(rollback, "arquivos/b.txt", "b");
                Cenario.Escrever(rollback, "novos.txt", "c.txt\n");
                Cenario.Escrever(c.Cliente, "b.txt", "b v2");
                Cenario.Escrever(c.Cliente, "c.txt", "c v2");
                Assert.True(c.Motor().Executar(false));
                Assert.Equal("b", Cenario.Ler(c.Cliente, "b.txt"));
                Assert.False(File.Exists(Path.Combine(c.Cliente, "c.txt")));
                Assert.False(Directory.Exists(rollback));
            }
        }

        /// <summary>
        /// Refusal cases in sequence, all reusing one scenario. Each step re-signs the local
        /// manifest to set up the next case.
        /// </summary>
        [Fact]
        public void RecusaManifestoAdulteradoAntigoRevogadoEEnderecoSemHttps()
        {
            using (var c = new Cenario())
            {
                Cenario.Escrever(c.Cliente, "b.txt", "b");
                Manifesto m2 = Cenario.Manifesto(2, c.Cliente, "b.txt");
                Cenario.Assinar(c.Cliente, m2);
                string manifesto = Path.Combine(c.Cliente, "manifest.txt");
                // Editing the text after signing breaks the signature, which gives code 3.
                File.WriteAllText(manifesto, File.ReadAllText(manifesto).Replace("versao\t2", "versao\t3"));
                Motor m = c.Motor();
                Assert.False(m.Executar(false));
                Assert.Equal(3, m.CodigoErro);
                Assert.True(c.Registrou("ASSINATURA INVALIDA no manifesto local"));

                // Re-signing restores a valid local v2.
                Cenario.Assinar(c.Cliente, m2);
                // servidor com versao mais antiga: ignorado
                Cenario.Assinar(c.Site, Cenario.Manifesto(1, c.Cliente, "b.txt"));
                using (var s = new Servidor(c.Site))
                {
                    m = c.Motor(s.Url);
                    Assert.True(m.Executar(true));
                    Assert.False(m.AlvoRemoto);
                    Assert.True(c.Registrou("servidor ofereceu v1 menor que a local v2: ignorado"));
                }

                // endereco sem https: recusado, segue com a versao local
                Assert.True(c.Motor("http://melvavia.invalid/").Executar(false));
                Assert.True(c.Registrou("endereco de atualizacao recusado (precisa ser https://)"));

                // ja aceitou a v2: um manifesto v1 bem assinado e downgrade
                Cenario.Assinar(c.Cliente, Cenario.Manifesto(1, c.Cliente, "b.txt"));
                m = c.Motor();
                Assert.False(m.Executar(false));
                Assert.Equal(4, m.CodigoErro);
                Assert.Contains("downgrade recusado", m.Erro);

                // Listing the manifest's own version as revoked makes it refuse itself.
                m2.Revogadas.Add(2);
                Cenario.Assinar(c.Cliente, m2);
                m = c.Motor();
                Assert.False(m.Executar(false));
                Assert.Equal("Esta versao foi revogada. Conecte-se para atualizar.", m.Erro);

                m2.Revogadas.Clear();
                // A minimum version of 3, above the manifest's own 2, also gives code 4.
                m2.VersaoMinima = 3;
                Cenario.Assinar(c.Cliente, m2);
                m = c.Motor();
                Assert.False(m.Executar(false));
                Assert.Equal(4, m.CodigoErro);
            }
        }

        /// <summary>
        /// Runs the self-update in a child process from the copied runtime. A folder at the ".old"
        /// path first blocks the rename, and the executable must stay intact with exit 2. Once that
        /// folder is removed, the exe is replaced and the previous bytes are kept in ".old".
        /// </summary>
        [Fact]
        public void AutoatualizacaoTrocaOExecutavelEGuardaOOld()
        {
            using (var c = new Cenario())
            {
                string mono = c.CopiarMono();
                byte[] velho = File.ReadAllBytes(mono);
                string novo = Cenario.Escrever(c.Site, "arquivos/launcher/Melvavia Launcher.exe", "launcher novo");
                // The manifest lists no files; only the Launcher entry differs.
                Manifesto m = Cenario.Manifesto(1, c.Cliente);
                m.Launcher = Cenario.Entrada(novo, "Melvavia Launcher.exe");
                Cenario.Assinar(c.Site, m);
                // The same manifest is signed in both places, so the only update the child finds
                // is the launcher.
                Cenario.Assinar(c.Cliente, m);

                using (var s = new Servidor(c.Site))
                {
                    // The copied runtime runs the test assembly, whose entry point is
                    // Cenario.Main. The arguments are the scenario folder, the server URL and the
                    // base64 public key.
                    string args = Cenario.Bin("ObvaTo.Testes.exe") + " " + Cenario.Aspas(c.Pasta)
                        + " " + s.Url + " " + Convert.ToBase64String(Cenario.Publica);
                    // o .old nao sai do caminho: a troca falha, o exe fica e o cliente segue pronto
                    Directory.CreateDirectory(mono + ".old");
                    Assert.Equal(2, Cenario.Rodar(mono, args).ExitCode);
                    Assert.Equal(velho, File.ReadAllBytes(mono));
                    Directory.Delete(mono + ".old");
                    Assert.Equal(0, Cenario.Rodar(mono, args).ExitCode);
                }
                Assert.Equal("launcher novo", File.ReadAllText(mono));
                Assert.Equal(velho, File.ReadAllBytes(mono + ".old"));
            }
        }

        /// <summary>
        /// The client executable is a shell script that writes its working directory to a marker
        /// file. chmod gives it the exec bit.
        /// </summary>
        [Fact]
        public void JogarIniciaOExecutavelSoQuandoConfere()
        {
            using (var c = new Cenario())
            {
                string marcador = Path.Combine(c.Pasta, "jogou");
                string exe = Cenario.Escrever(c.Cliente, "otclient.exe", "#!/bin/sh\npwd > '" + marcador + "'\n");
                Cenario.Rodar("chmod", "+x " + Cenario.Aspas(exe));
                Manifesto m = Cenario.Manifesto(1, c.Cliente, "otclient.exe");
                // The path is not listed in the manifest, so starting must fail with the message
                // below.
                m.ExecutavelDx = "bin/otclient_dx.exe";   // fora do manifesto: nao inicia
                Cenario.Assinar(c.Cliente, m);
                Motor motor = c.Motor();
                // The && stops at Executar if it fails, so the assertion only requires that the
                // combined call fails.
                Assert.False(motor.Executar(false) && motor.Iniciar(true));
                Assert.Equal("Executavel do cliente nao confere. Clique em Reparar.", motor.Erro);

                m.ExecutavelDx = "otclient.exe";
                Cenario.Assinar(c.Cliente, m);
                motor = c.Motor();
                Assert.True(motor.Executar(false) && motor.Iniciar(true));
                // Polls up to 100 times at 100 ms, which is about 10 seconds, because the client
                // runs on its own.
                for (int i = 0; i < 100 && !File.Exists(marcador); i++) Thread.Sleep(100);
                // The script's pwd shows that the client was started with the client folder as its
                // working directory.
                Assert.Equal(Path.GetFullPath(c.Cliente), File.ReadAllText(marcador).Trim());
            }
        }

        [Fact]
        public void LinhaDeComandoRecusaManifestoDeOutraChave()
        {
            using (var c = new Cenario())
            {
                Cenario.Escrever(c.Cliente, "b.txt", "b");
                Cenario.Assinar(c.Cliente, Cenario.Manifesto(1, c.Cliente, "b.txt"));
                string resultado = Path.Combine(c.Pasta, "r.txt");
                // The launcher receives no key on its command line, and the manifest signed with
                // the test key is refused. The result file's last line carries the code and
                // message.
                Process p = Cenario.Rodar(c.CopiarMono(), Cenario.Bin("Melvavia Launcher.exe") + " --verificar --cliente " + Cenario.Aspas(c.Cliente)
                    + " --estado " + Cenario.Aspas(c.Estado) + " --dados " + Cenario.Aspas(c.Dados) + " --resultado " + Cenario.Aspas(resultado));
                Assert.Equal(3, p.ExitCode);
                Assert.Equal("RESULTADO ERRO 3: Manifesto ausente ou adulterado e sem atualizacao disponivel. Reinstale o Melvavia pelo instalador oficial.",
                    File.ReadAllLines(resultado).Last());
            }
        }
    }
}
