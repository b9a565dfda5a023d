/*
 * Entry point that builds Opcoes from launcher.cfg and the command line, deletes a leftover ".old"
 * copy of its own executable, and then either runs one headless Motor pass or opens the Janela
 * window. With --verificar or --reparar it gathers Motor log lines plus a final result line,
 * writes them to the file after --resultado if one was given, and returns an exit code. Otherwise
 * it runs the form and returns 0.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ObvaTo
{
    internal static class Programa
    {
        [STAThread]
        static int Main(string[] args)
        {
            // If enabling TLS 1.3 throws on this runtime, TLS 1.2 alone is set instead.
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls13 | System.Net.SecurityProtocolType.Tls12; }
            catch { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }
            Opcoes o = MontarOpcoes(args);
            LimparLauncherVelho();

            string modo = null, arquivoResultado = null;
            for (int i = 0; i < args.Length; i++)
            {
                // If both mode flags appear, the last one wins.
                if (args[i] == "--verificar" || args[i] == "--reparar") modo = args[i];
                // --resultado is used only when a value follows it.
                if (args[i] == "--resultado" && i + 1 < args.Length) arquivoResultado = args[i + 1];
            }

            if (modo != null)
            {
                Motor m = new Motor(o);
                StringBuilder registro = new StringBuilder();
                m.Log = delegate(string s) { registro.AppendLine(s); };
                m.TesteFalharTroca = Valor(args, "--teste-falhar-troca");
                bool ok = m.Executar(modo == "--reparar");
                registro.AppendLine(ok ? "RESULTADO OK" : "RESULTADO ERRO " + m.CodigoErro + ": " + m.Erro);
                if (m.LauncherAtualizado) registro.AppendLine("LAUNCHER ATUALIZADO");
                if (arquivoResultado != null) File.WriteAllText(arquivoResultado, registro.ToString());
                // Success returns 0. Failure returns CodigoErro, or 1 when CodigoErro is 0, so a
                // failed run never exits with 0.
                return ok ? 0 : (m.CodigoErro != 0 ? m.CodigoErro : 1);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Janela(o));
            return 0;
        }

        /// <summary>Apaga o .old deixado por uma atualização do próprio launcher, se ainda existir.</summary>
        static void LimparLauncherVelho()
        {
            try
            {
                string velho = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName + ".old";
                if (File.Exists(velho)) File.Delete(velho);
            }
            catch { }
        }

        static string Valor(string[] a, string nome)
        {
            // Returns the value after the first match. A flag in last position has no value and
            // gives null, for example ["--url"].
            for (int i = 0; i + 1 < a.Length; i++) if (a[i] == nome) return a[i + 1];
            return null;
        }

        static Opcoes MontarOpcoes(string[] args)
        {
            Opcoes o = new Opcoes();
            // BaseDirectory ends with a separator, which is trimmed here so Raiz holds a bare
            // folder path.
            o.Raiz = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            o.ChavePublica = System.Convert.FromBase64String(ChavePublica.BASE64);
            string pasta = "cliente";
            string cfg = Path.Combine(o.Raiz, "launcher.cfg");
            if (File.Exists(cfg))
            {
                foreach (string l in File.ReadAllLines(cfg))
                {
                    string t = l.Trim();
                    // Blank lines, lines starting with # and lines without '=' are skipped.
                    // Splitting happens at the first '=', so "a=b=c" gives key "a" and value
                    // "b=c".
                    if (t.StartsWith("#") || t.IndexOf('=') < 0) continue;
                    string k = t.Substring(0, t.IndexOf('=')).Trim();
                    string v = t.Substring(t.IndexOf('=') + 1).Trim();
                    if (k == "atualizacao") o.UrlAtualizacao = v;
                    // A cliente value containing ".." or ':' is ignored, which keeps the folder
                    // relative to Raiz. A later valid line overrides an earlier one.
                    if (k == "cliente" && v.Length > 0 && v.IndexOf("..") < 0 && v.IndexOf(':') < 0) pasta = v;
                }
            }
            // Each command-line value, when present, overrides the file setting or the default
            // path.
            o.Cliente = Valor(args, "--cliente") ?? LocalizarCliente(o.Raiz, pasta);
            o.Estado = Valor(args, "--estado")
                ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Melvavia");
            o.DadosCliente = Valor(args, "--dados")
                ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "otcr", "otclient", "otclient");
            o.UrlAtualizacao = Valor(args, "--url") ?? o.UrlAtualizacao;
            o.Posicao = Valor(args, "--posicao");
            return o;
        }

        /// <summary>Na raiz (jogo solto na pasta) ou dentro da pasta cliente — o que tiver arquivos.</summary>
        static string LocalizarCliente(string raiz, string nome)
        {
            // The named subfolder is checked before Raiz. The first folder holding otclient.exe or
            // manifest.txt wins.
            foreach (string c in new string[] { Path.Combine(raiz, nome), raiz })
                if (File.Exists(Path.Combine(c, "otclient.exe")) || File.Exists(Path.Combine(c, "manifest.txt"))) return c;
            // If neither folder has those files, the subfolder path is returned even if it doesn't
            // exist.
            return Path.Combine(raiz, nome);
        }
    }
}
