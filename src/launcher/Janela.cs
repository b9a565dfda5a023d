/*
 * Windows Forms window that lays out a fixed-size launcher screen, starts a Motor check on a
 * background thread as soon as the form is shown, and turns the result into status text and button
 * states. Motor reports back through its Log, Progresso and Andamento callbacks, which Linha,
 * Barra and Estado pass to the UI thread with BeginInvoke. The ocupado flag keeps a second check
 * or launch from starting while one is running. Terminar clears that flag and then either restarts
 * the launcher, enables JOGAR, or shows the error. Jogar runs one more non-repair pass before
 * starting the client and closes the window if both steps succeed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ObvaTo
{
    internal class Janela : Form
    {
        static readonly Color FUNDO = Color.FromArgb(20, 22, 27);
        static readonly Color CARTAO = Color.FromArgb(27, 30, 37);
        static readonly Color OURO = Color.FromArgb(242, 194, 92);
        static readonly Color TEXTO = Color.FromArgb(220, 224, 232);
        static readonly Color CINZA = Color.FromArgb(154, 163, 178);
        static readonly Color VERDE = Color.FromArgb(31, 138, 60);
        static readonly Color VERMELHO = Color.FromArgb(138, 36, 36);

        readonly Opcoes o;
        readonly Label status;
        readonly ProgressBar barra;
        readonly TextBox detalhes;
        readonly Button jogar, reparar, logs;
        Motor motor;
        bool ocupado;
        bool semFoco; // quando abre em cima do jogo, nao roba o foco dele

        /// <summary>
        /// When a valid position was given, the window appears without activating, so whatever
        /// window currently has focus keeps it.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return semFoco; } }

        public Janela(Opcoes opcoes)
        {
            o = opcoes;
            Text = "Melvavia Launcher";
            ClientSize = new Size(620, 420);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Posicao must be exactly two integers separated by a comma. For example, "100,200"
            // places the top-left corner at (100,200) and sets semFoco. Any other text, such as
            // "100" or "a,b", leaves the window centered and able to take focus.
            if (!string.IsNullOrEmpty(o.Posicao))
            {
                string[] p = o.Posicao.Split(',');
                int px, py;
                if (p.Length == 2 && int.TryParse(p[0], out px) && int.TryParse(p[1], out py))
                {
                    StartPosition = FormStartPosition.Manual;
                    Location = new Point(px, py);
                    semFoco = true;
                }
            }
            BackColor = FUNDO;
            ForeColor = TEXTO;
            Font = new Font("Segoe UI", 9.5f);
            // If the icon can't be extracted, the error is ignored and the form keeps its default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The text label is the fallback. It is replaced only when the embedded resource
            // "banner.png" exists and decodes, and any error keeps the label.
            Control marca = new Label { Text = "Melvavia", Font = new Font("Segoe UI Semibold", 26f), ForeColor = OURO, AutoSize = true, Location = new Point(22, 14) };
            try
            {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("banner.png");
                if (s != null) marca = new PictureBox { Image = Image.FromStream(s), SizeMode = PictureBoxSizeMode.StretchImage, Location = new Point(22, 12), Size = new Size(576, 49) };
            }
            catch { }
            Label sub = new Label { Text = "Launcher oficial  -  verifica, atualiza e inicia o jogo", ForeColor = CINZA, AutoSize = true, Location = new Point(26, 64) };

            Panel caixa = new Panel { BackColor = CARTAO, Location = new Point(22, 96), Size = new Size(576, 236) };
            status = new Label { Text = "Verificando arquivos...", Font = new Font("Segoe UI Semibold", 11f), AutoSize = false, Size = new Size(548, 24), Location = new Point(14, 12) };
            barra = new ProgressBar { Location = new Point(14, 42), Size = new Size(548, 10), Style = ProgressBarStyle.Continuous };
            detalhes = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = FUNDO, ForeColor = CINZA, BorderStyle = BorderStyle.None, Location = new Point(14, 64), Size = new Size(548, 160), Font = new Font("Consolas", 8.5f) };
            caixa.Controls.AddRange(new Control[] { status, barra, detalhes });

            jogar = Botao("JOGAR", VERDE, new Point(22, 348), new Size(290, 48), 13f);
            reparar = Botao("Verificar e reparar", Color.FromArgb(52, 58, 70), new Point(326, 348), new Size(180, 48), 9.5f);
            logs = Botao("Registro", Color.FromArgb(52, 58, 70), new Point(518, 348), new Size(80, 48), 9.5f);
            ToolTip ajuda = new ToolTip();
            ajuda.SetToolTip(reparar, "Confere todos os arquivos e baixa de novo os que estiverem faltando ou alterados.");
            ajuda.SetToolTip(logs, "Abre a pasta com o registro tecnico do launcher (para enviar ao suporte).");

            jogar.Click += delegate { Jogar(); };
            reparar.Click += delegate { Rodar(true, false); };
            // The folder is created first so Explorer always has an existing path to open.
            logs.Click += delegate { Directory.CreateDirectory(o.Estado); Process.Start("explorer.exe", "\"" + o.Estado + "\""); };
            Controls.AddRange(new Control[] { marca, sub, caixa, jogar, reparar, logs });
            // The first check runs automatically once the form is visible, with repair off and
            // automatico on, which allows the retry in Rodar.
            Shown += delegate { Rodar(false, true); };
        }

        Button Botao(string t, Color c, Point p, Size s, float tam)
        {
            Button b = new Button
            {
                Text = t, BackColor = c, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Location = p, Size = s, Font = new Font("Segoe UI Semibold", tam), Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Color.Black;
            return b;
        }

        void Estado(string s)
        {
            // The Motor callbacks arrive on the worker thread. BeginInvoke queues the update and
            // returns without waiting, so the worker never blocks on the UI.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Estado), s); return; }
            status.ForeColor = TEXTO;
            status.Text = s;
        }

        void Linha(string s)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string>(Linha), s); return; }
            detalhes.AppendText(s + "\r\n");
        }

        void Barra(int v)
        {
            if (InvokeRequired) { BeginInvoke(new Action<int>(Barra), v); return; }
            // ProgressBar throws when Value is outside 0 to 100, so input is clamped first: 130
            // becomes 100 and -5 becomes 0.
            barra.Value = Math.Max(0, Math.Min(100, v));
        }

        void Rodar(bool reparar_, bool automatico)
        {
            // A second click during a run is ignored. ocupado is cleared only in Terminar or in
            // the completion of Jogar.
            if (ocupado) return;
            ocupado = true;
            jogar.Enabled = false;
            reparar.Enabled = false;
            jogar.BackColor = Color.FromArgb(60, 64, 72);
            status.ForeColor = TEXTO;
            status.Text = reparar_ ? "Reparando..." : "Verificando arquivos...";
            detalhes.Clear();
            Barra(0);

            // A fresh Motor on every run replaces the previous Erro, CodigoErro and Alvo. Jogar
            // and Terminar read the most recent one.
            motor = new Motor(o);
            motor.Log = Linha;
            motor.Progresso = Barra;
            motor.Andamento = Estado;
            new Thread(delegate()
            {
                bool ok = motor.Executar(reparar_);
                // Only the automatic run retries. If the first pass fails with code 2, it runs
                // once more in repair mode, and that second result is the one shown.
                if (!ok && automatico && motor.CodigoErro == 2)
                    ok = motor.Executar(true);
                // The result is handed back to the UI thread, because Terminar touches controls.
                BeginInvoke(new Action(delegate { Terminar(ok); }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>True se a versão do alvo já é maior que a instalada — ou seja, um update de verdade. Reparo de versão igual não conta.</summary>
        static bool SoAtualizacao(Motor m)
        {
            try
            {
                string marcador = Path.Combine(m.O.Cliente, "manifest.txt");
                // A missing manifest.txt counts as an update. Any exception in the try also
                // returns true.
                if (!File.Exists(marcador)) return true;
                Manifesto atual = Manifesto.Ler(File.ReadAllText(marcador));
                // A null Alvo gives false. Equal versions give false, so a same-version repair is
                // not treated as an update.
                return m.Alvo != null && m.Alvo.Versao > atual.Versao;
            }
            catch { return true; }
        }

        void Terminar(bool ok)
        {
            ocupado = false;
            reparar.Enabled = true;
            // A launcher self-update takes priority over the ok result. A new copy of the
            // executable is started and this window closes.
            if (motor.LauncherAtualizado)
            {
                MessageBox.Show(this, "O launcher foi atualizado. Ele sera reaberto agora.", "Melvavia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Process.Start(Application.ExecutablePath);
                Close();
                return;
            }
            if (ok)
            {
                status.ForeColor = Color.FromArgb(0x7F, 0xE6, 0x8C);
                status.Text = "Tudo certo - versao " + motor.Alvo.Versao + ". Pronto para jogar.";
                jogar.Enabled = true;
                jogar.BackColor = VERDE;
            }
            else
            {
                status.ForeColor = Color.FromArgb(0xFF, 0x8C, 0x8C);
                status.Text = motor.Erro ?? "Falha na verificacao.";
                // On failure JOGAR stays disabled, so the re-enabled repair button is the way to
                // try again.
                jogar.Enabled = false;
                jogar.BackColor = VERMELHO;
            }
        }

        void Jogar()
        {
            // This needs a completed Motor run, and nothing happens while a check is in progress.
            if (ocupado || motor == null) return;
            if (Motor.ClienteAberto(o.Cliente))
            {
                MessageBox.Show(this, "O cliente ja esta aberto.", "Melvavia");
                return;
            }
            ocupado = true;
            jogar.Enabled = false;
            new Thread(delegate()
            {
                // Iniciar runs only if the preceding non-repair Executar returns true, because &&
                // short-circuits.
                bool ok = motor.Executar(false) && motor.Iniciar(true);
                BeginInvoke(new Action(delegate
                {
                    ocupado = false;
                    // On success the launcher closes. On failure Terminar shows motor.Erro and
                    // restores the buttons, as it does after a check.
                    if (ok) Close();
                    else Terminar(false);
                }));
            }) { IsBackground = true }.Start();
        }
    }
}
