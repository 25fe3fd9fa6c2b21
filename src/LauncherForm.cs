/*
 * Runs a game launcher's login window. It builds a fixed-layout form, then runs an update check on
 * a background thread that posts progress and its outcome back to the UI thread through
 * BeginInvoke. The shared updateDone flag is set true only on the UI thread once that check ends,
 * and it gates both the Start button and the options dialog's file check. OnStart checks the
 * fields and asks Game.Validate online, going on offline after a web error. It then picks a
 * display mode, starts the game and possibly an upscaler process, and hides the form until a
 * watcher thread closes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace TalneDex
{
    internal class LauncherForm : Form
    {
        /// <summary>
        /// Accepts 1 to 12 ASCII letters or digits, matching the text boxes' MaxLength of 12: "abc
        /// 12" fails on the space, and an empty box fails the minimum of one.
        /// </summary>
        static readonly Regex ValidField = new Regex("^[A-Za-z0-9]{1,12}$");

        readonly PictureBox banner;
        readonly Label status;
        readonly ProgressBar bar;
        readonly TextBox idBox;
        readonly TextBox pwBox;
        readonly Button startBtn;
        /// <summary>
        /// True only after an update check has finished, whether it succeeded or failed; it stays
        /// false while a check is running.
        /// </summary>
        bool updateDone;

        public LauncherForm()
        {
            Text = "GB Nostalgic Brasil";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(386, 448);
            BackColor = SystemColors.Control;
            Font = new Font("Tahoma", 8.25f);
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            banner = new PictureBox();
            banner.Bounds = new Rectangle(6, 6, 374, 320);
            banner.BorderStyle = BorderStyle.Fixed3D;
            banner.SizeMode = PictureBoxSizeMode.StretchImage;
            // The drawn bitmap is four pixels smaller than the picture box bounds in each
            // direction, so StretchImage scales a generated banner very little.
            banner.Image = LoadBanner(370, 316);

            status = new Label();
            status.Bounds = new Rectangle(8, 330, 370, 14);
            status.Text = "Verificando atualizações...";

            bar = new ProgressBar();
            bar.Bounds = new Rectangle(8, 345, 370, 10);

            var idLabel = new Label { Text = "Seu ID :", TextAlign = ContentAlignment.MiddleRight, Bounds = new Rectangle(40, 364, 80, 20) };
            idBox = new TextBox();
            idBox.Bounds = new Rectangle(124, 364, 140, 20);
            idBox.MaxLength = 12;

            var pwLabel = new Label { Text = "Senha :", TextAlign = ContentAlignment.MiddleRight, Bounds = new Rectangle(40, 388, 80, 20) };
            pwBox = new TextBox();
            pwBox.Bounds = new Rectangle(124, 388, 140, 20);
            pwBox.MaxLength = 12;
            pwBox.UseSystemPasswordChar = true;

            var forgotBtn = ClassicButton("Esqueci a\nsenha?", new Rectangle(282, 362, 92, 46), Color.White, Color.Black);
            forgotBtn.Click += delegate { OpenSite("/conta/esqueci"); };

            var registerBtn = ClassicButton("Nova conta", new Rectangle(8, 416, 86, 26), Color.FromArgb(64, 96, 160), Color.White);
            registerBtn.Click += delegate { OpenSite("/cadastro"); };

            var optionsBtn = ClassicButton("Opções", new Rectangle(100, 416, 86, 26), Color.FromArgb(64, 96, 160), Color.White);
            optionsBtn.Click += delegate { ShowOptions(); };

            startBtn = new Button();
            startBtn.Text = "Iniciar jogo";
            startBtn.Bounds = new Rectangle(270, 416, 108, 26);
            startBtn.FlatStyle = FlatStyle.Flat;
            startBtn.BackColor = Color.FromArgb(70, 140, 70);
            startBtn.ForeColor = Color.White;
            startBtn.Font = new Font("Tahoma", 9f, FontStyle.Bold);
            startBtn.Enabled = false;
            startBtn.Click += OnStart;
            // Enter in either text box clicks Start, and a click only acts once the button has
            // been enabled.
            AcceptButton = startBtn;

            Controls.AddRange(new Control[] { banner, status, bar, idLabel, idBox, pwLabel, pwBox, forgotBtn, registerBtn, optionsBtn, startBtn });

            if (Settings.RememberId) idBox.Text = Settings.Get("LastID", "");

            // This handler runs once the window is visible, so its handle exists when the update
            // thread posts through BeginInvoke. With a remembered ID, the cursor goes straight to
            // the password box.
            Shown += delegate
            {
                (idBox.Text.Length > 0 ? pwBox : idBox).Focus();
                StartUpdate();
            };

            CleanupOldLauncher();
        }

        /// <summary>
        /// Builds a flat button with the given colors and a dark border.
        /// </summary>
        static Button ClassicButton(string text, Rectangle bounds, Color back, Color fore)
        {
            var b = new Button();
            b.Text = text;
            b.Bounds = bounds;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = back;
            b.ForeColor = fore;
            b.FlatAppearance.BorderColor = Color.FromArgb(40, 40, 60);
            return b;
        }

        // banner do GB: logo do jogo sobre um degrade laranja-quente, tudo local
        static Image LoadBanner(int w, int h)
        {
            // A banner.png in the settings directory replaces the drawn banner; if it exists but
            // cannot be loaded, the drawing below is used instead.
            string file = Path.Combine(Settings.Dir, "banner.png");
            if (File.Exists(file))
            {
                try { return Image.FromFile(file); }
                catch { }
            }
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(255, 214, 90), Color.FromArgb(240, 120, 40), 60f))
                    g.FillRectangle(bg, 0, 0, w, h);
                using (var sun = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
                    g.FillEllipse(sun, -60, -80, w + 120, h - 40);
                DrawOutlined(g, "NOSTALGIC", new Font("Arial Black", 38f, FontStyle.Italic), new RectangleF(0, 70, w, 80), Color.FromArgb(255, 220, 40), Color.FromArgb(120, 50, 0), 8);
                DrawOutlined(g, "BRASIL", new Font("Arial Black", 18f), new RectangleF(0, 140, w, 40), Color.FromArgb(56, 209, 122), Color.FromArgb(10, 31, 82), 5);
                DrawOutlined(g, "THOR'S HAMMER", new Font("Arial Black", 16f, FontStyle.Italic), new RectangleF(0, 200, w, 40), Color.FromArgb(230, 40, 40), Color.White, 5);
            }
            return bmp;
        }

        /// <summary>
        /// Takes ownership of the font and disposes it at the end, which is why every caller passes
        /// a freshly created Font.
        /// </summary>
        static void DrawOutlined(Graphics g, string text, Font font, RectangleF rect, Color fill, Color outline, float width)
        {
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // AddString expects the em size in pixels, so points are converted by DpiY/72: at
                // 96 dpi the 38 pt title becomes 96*38/72 ≈ 50.7 px.
                path.AddString(text, font.FontFamily, (int)font.Style, g.DpiY * font.Size / 72f, rect, fmt);
                using (var pen = new Pen(outline, width) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                    g.DrawPath(pen, path);
                using (var brush = new SolidBrush(fill))
                    g.FillPath(brush, path);
            }
            font.Dispose();
        }

        // verificação de arquivos e launcher em background; atualizar é recomendado, não obrigatório
        void StartUpdate()
        {
            // Reset at the start of each check, so Start and the options dialog's Verify button
            // stay off while the check runs again.
            updateDone = false;
            startBtn.Enabled = false;
            new Thread(delegate()
            {
                bool restart = false;
                bool ok = true;
                string message = null;
                try
                {
                    restart = Updater.Run(delegate(string text, int pct)
                    {
                        BeginInvoke((Action)delegate
                        {
                            status.Text = text;
                            // Progress is clamped to the bar's default 0..100 range, because
                            // ProgressBar.Value throws outside that range: 120 becomes 100 and -5
                            // becomes 0.
                            bar.Value = Math.Max(0, Math.Min(100, pct));
                        });
                    });
                }
                catch (Exception ex)
                {
                    ok = false;
                    message = "Não foi possível atualizar (" + ex.Message + ").";
                }
                // The final outcome is also applied on the UI thread. A true result from
                // Updater.Run means the launcher has to restart: a new instance is started and
                // this one closes before the Start button is ever enabled. A failed update still
                // enables Start, so updating is a recommendation, not a requirement. A window
                // closed before the check ends has no handle to post to, and the outcome is dropped.
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        if (restart)
                        {
                            Process.Start(Application.ExecutablePath);
                            Close();
                            return;
                        }
                        if (!ok) status.Text = message + " Você ainda pode jogar.";
                        bar.Value = 100;
                        updateDone = true;
                        startBtn.Enabled = true;
                    });
                }
                catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        void OnStart(object sender, EventArgs e)
        {
            if (!updateDone) return;
            // Only the ID is trimmed. The password is used exactly as typed, so a leading or
            // trailing space makes it fail the pattern.
            string login = idBox.Text.Trim();
            string pass = pwBox.Text;
            if (!ValidField.IsMatch(login) || !ValidField.IsMatch(pass))
            {
                MessageBox.Show(this, "Digite seu ID e sua senha (apenas letras e números).", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!File.Exists(Path.Combine(Settings.Dir, "GunBound.exe")))
            {
                MessageBox.Show(this, "GunBound.exe não encontrado. Coloque o launcher na pasta do jogo.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Validate runs synchronously on the UI thread, so the window waits until it returns;
            // Start is disabled meanwhile.
            startBtn.Enabled = false;
            status.Text = "Conectando...";
            try
            {
                // valida no site; com o site fora do ar a entrada segue offline
                // Only a WebException falls through to the offline start. Any other exception from
                // Validate leaves this handler after the finally block re-enables Start, and the
                // game is not launched.
                try
                {
                    LoginResult result = Game.Validate(login, pass);
                    if (!result.ok)
                    {
                        status.Text = result.error;
                        MessageBox.Show(this, result.error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        pwBox.SelectAll();
                        pwBox.Focus();
                        return;
                    }
                }
                catch (WebException)
                {
                    status.Text = "Site indisponível, entrando direto no jogo...";
                }
            }
            finally
            {
                // Runs on every exit path, including the early return after a rejected login, so
                // Start can be clicked again.
                startBtn.Enabled = true;
            }

            // Stores the ID only when remembering is on; otherwise any earlier stored ID is
            // overwritten with an empty string.
            Settings.Set("LastID", Settings.RememberId ? login : "");
            string mode = Settings.DisplayMode;
            // An empty scaling index means the chosen mode uses no upscaler.
            string scaling = Upscaler.ScalingIndex(mode);
            Process magpie = null;
            // When the upscaler is not available or fails to start, the mode falls back to
            // "stretch", which the watcher handles with Game.MakeFullscreen.
            if (scaling != "" && Upscaler.Available)
            {
                try { magpie = Upscaler.Start(scaling); }
                catch { mode = "stretch"; }
            }
            else if (scaling != "")
            {
                mode = "stretch";
            }
            Process game = Game.Start(login, pass);
            // The launcher closes at once if the game did not start. It also closes at once if the
            // mode is not "stretch" and no upscaler is running, for example a mode whose scaling
            // index is empty; in that case the watcher thread never starts.
            if (game == null || (mode != "stretch" && magpie == null))
            {
                Close();
                return;
            }
            // The form is hidden rather than closed, so it and its handle remain for the watcher's
            // final BeginInvoke.
            Hide();
            new Thread(delegate()
            {
                try
                {
                    // With an upscaler, the watcher waits for the game to exit and then stops the
                    // upscaler; otherwise it only calls Game.MakeFullscreen before closing the
                    // launcher.
                    if (magpie != null)
                    {
                        game.WaitForExit();
                        Upscaler.Stop(magpie);
                    }
                    else
                    {
                        Game.MakeFullscreen(game);
                    }
                }
                catch { }
                // Exceptions above are swallowed, so this close is still posted.
                BeginInvoke((Action)Close);
            }) { IsBackground = true }.Start();
        }

        void ShowOptions()
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Opções";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ClientSize = new Size(260, 176);
                dlg.Font = Font;

                var remember = new CheckBox { Text = "Lembrar meu ID", Checked = Settings.RememberId, Bounds = new Rectangle(16, 14, 220, 20) };
                var dispLabel = new Label { Text = "Tela:", Bounds = new Rectangle(16, 41, 40, 18) };
                var display = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(58, 38, 186, 22) };
                foreach (var m in Upscaler.Modes) display.Items.Add(m[1]);
                // Index 3 is the fallback selection when the saved mode matches no entry. Each
                // Modes entry holds the stored id at [0] and the shown label at [1].
                display.SelectedIndex = 3;
                for (int i = 0; i < Upscaler.Modes.Length; i++)
                    if (Upscaler.Modes[i][0] == Settings.DisplayMode) display.SelectedIndex = i;

                // Verify is offered only when no check is running, so two updates never overlap.
                var verifyBtn = new Button { Text = "Verificar arquivos do jogo", Bounds = new Rectangle(16, 68, 228, 26), Enabled = updateDone };
                verifyBtn.Click += delegate
                {
                    // The dialog is closed first, and the new check begins before ShowDialog
                    // returns, so it starts before the settings below are saved.
                    dlg.Close();
                    StartUpdate();
                };

                var folderBtn = new Button { Text = "Abrir pasta do jogo", Bounds = new Rectangle(16, 100, 228, 26) };
                folderBtn.Click += delegate { Process.Start("explorer.exe", Settings.Dir); };

                var okBtn = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(164, 140, 80, 26) };
                dlg.Controls.AddRange(new Control[] { remember, dispLabel, display, verifyBtn, folderBtn, okBtn });
                dlg.AcceptButton = okBtn;
                dlg.ShowDialog(this);

                // Settings are saved however the dialog is dismissed, including the title bar
                // close, because its result is not checked.
                Settings.RememberId = remember.Checked;
                Settings.DisplayMode = Upscaler.Modes[display.SelectedIndex][0];
                // Unchecking the box clears the stored ID immediately, not only at the next
                // successful start.
                if (!remember.Checked) Settings.Set("LastID", "");
            }
        }

        static void OpenSite(string path)
        {
            // UseShellExecute opens the URL in the default browser. The path is appended as is, so
            // "/cadastro" joins SiteUrl directly.
            Process.Start(new ProcessStartInfo(Settings.SiteUrl + path) { UseShellExecute = true });
        }

        static void CleanupOldLauncher()
        {
            try
            {
                // Looks for "<launcher path>.old" beside the executable. Failures such as a
                // still-locked file are ignored, and the delete is tried again each time the form
                // is constructed.
                string oldLauncher = Application.ExecutablePath + ".old";
                if (File.Exists(oldLauncher)) File.Delete(oldLauncher);
            }
            catch { }
        }
    }
}
