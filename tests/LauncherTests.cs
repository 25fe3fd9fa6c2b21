using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalneDex.Tests
{
    // cada teste tem o site substituto (stubs/Site.cs) com uma pasta de atualização própria
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so temp already exists when the update
        /// folder is made inside it.
        /// </summary>
        readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly string updates;
        readonly HttpListener site;

        public LauncherTests()
        {
            updates = Directory.CreateDirectory(Path.Combine(temp, "update")).FullName;
            File.WriteAllText(Path.Combine(temp, "contas.txt"), "jogador=senha123\n");
            int port = FreePort();
            site = Site.Start(port, updates, Path.Combine(temp, "contas.txt"));
            // Set writes the address into launcher.ini, so every launcher part in the test talks
            // to this test's site.
            Settings.Set("SiteUrl", "http://127.0.0.1:" + port);
            // Window mode has an empty scaling index, so no upscaler is involved unless a test
            // asks for one.
            Settings.DisplayMode = "window";
        }

        public void Dispose()
        {
            // Closing the listener makes the serving thread's GetContext throw, which ends that
            // thread.
            site.Close();
            Directory.Delete(temp, true);
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port; it is read back and released so the caller
            // can use it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void WriteScript(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The shebang plus chmod lets the system run the file directly even under an .exe
            // name; waiting on chmod ensures it is executable before use.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        static void WaitFor(Func<bool> done)
        {
            // At most 400 polls of 50 ms, about 20 seconds; DoEvents lets queued UI callbacks from
            // background work run on this thread.
            for (int i = 0; i < 400 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            // Fails the test if the condition never became true within the limit.
            Assert.True(done());
        }

        static T Find<T>(Form form, Func<T, bool> which = null) where T : Control
        {
            // Searches only the form's direct child controls and takes the first match; First
            // throws when none matches.
            return form.Controls.OfType<T>().First(which ?? (c => true));
        }

        // mostra o launcher e espera a verificação de arquivos terminar
        static LauncherForm ShowUpdated()
        {
            var form = new LauncherForm();
            form.Show();
            // The start button turning enabled is the signal that the file check is over, whether
            // it succeeded or failed.
            WaitFor(() => Find<Button>(form, b => b.Text == "Iniciar jogo").Enabled);
            return form;
        }

        [Fact]
        public void BannerComesFromGameFolderOrIsDrawn()
        {
            string png = Path.Combine(Settings.Dir, "banner.png");
            // With no banner.png the form must draw its own 370×316 image.
            File.Delete(png);
            using (var form = new LauncherForm())
                Assert.Equal(new Size(370, 316), Find<PictureBox>(form).Image.Size);
            using (var bmp = new Bitmap(5, 4)) bmp.Save(png);
            using (var form = new LauncherForm())
                Assert.Equal(new Size(5, 4), Find<PictureBox>(form).Image.Size);
            File.Delete(png);
        }

        [Fact]
        public void IdIsFilledOnlyWhenRememberIdIsOn()
        {
            Settings.Set("LastID", "jogador");
            Settings.RememberId = true;
            // With no filter the first TextBox is taken to be the ID field.
            using (var form = new LauncherForm()) Assert.Equal("jogador", Find<TextBox>(form).Text);
            Settings.RememberId = false;
            using (var form = new LauncherForm()) Assert.Equal("", Find<TextBox>(form).Text);
        }

        [Fact]
        public void UpdateDownloadsMissingAndChangedFilesOnly()
        {
            Directory.CreateDirectory(Path.Combine(updates, "data"));
            File.WriteAllText(Path.Combine(updates, "novo.dat"), "novo");
            File.WriteAllText(Path.Combine(updates, "data", "mudou.dat"), "versão 2");
            File.WriteAllText(Path.Combine(updates, "igual.dat"), "igual");
            // Gives three cases: novo.dat missing here, data/mudou.dat with different content in a
            // subfolder, igual.dat identical.
            File.Delete(Path.Combine(Settings.Dir, "novo.dat"));
            Directory.CreateDirectory(Path.Combine(Settings.Dir, "data"));
            File.WriteAllText(Path.Combine(Settings.Dir, "data", "mudou.dat"), "versão 1");
            string same = Path.Combine(Settings.Dir, "igual.dat");
            File.WriteAllText(same, "igual");
            // An old timestamp lets the last assert detect a rewrite, since writing the file would
            // reset it to now.
            File.SetLastWriteTimeUtc(same, new DateTime(2000, 1, 1));

            using (var form = ShowUpdated())
                Assert.Equal("Arquivos atualizados.", Find<Label>(form).Text);
            Assert.Equal("novo", File.ReadAllText(Path.Combine(Settings.Dir, "novo.dat")));
            Assert.Equal("versão 2", File.ReadAllText(Path.Combine(Settings.Dir, "data", "mudou.dat")));
            Assert.Equal(2000, File.GetLastWriteTimeUtc(same).Year);
        }

        [Fact]
        public void UpdateMovesRunningLauncherAsideAndAsksForRestart()
        {
            string launcher = typeof(Updater).Assembly.Location;
            byte[] running = File.ReadAllBytes(launcher);
            // A file under the launcher's own name with different content, so its MD5 differs and
            // the updater replaces the running assembly.
            File.WriteAllText(Path.Combine(updates, Path.GetFileName(launcher)), "nova versão");
            try
            {
                // Called directly with a progress callback that does nothing; true means a restart
                // is needed.
                Assert.True(Updater.Run(delegate { }));
                Assert.Equal("nova versão", File.ReadAllText(launcher));
                Assert.Equal(running, File.ReadAllBytes(launcher + ".old"));
            }
            finally
            {
                // Puts the original bytes back so the assembly file is unchanged for later tests.
                File.WriteAllBytes(launcher, running);
                File.Delete(launcher + ".old");
            }
        }

        [Fact]
        public void FailedUpdateStillLetsThePlayerStart()
        {
            // A freshly released port has nothing listening, so the update check fails; the start
            // button must still become enabled.
            Settings.Set("SiteUrl", "http://127.0.0.1:" + FreePort());
            using (var form = ShowUpdated())
            {
                Assert.StartsWith("Não foi possível atualizar", Find<Label>(form).Text);
                Assert.EndsWith("Você ainda pode jogar.", Find<Label>(form).Text);
            }
        }

        [Fact]
        public void LoginStartsGameWithIdAndPassword()
        {
            string args = Path.Combine(Settings.Dir, "game.txt");
            File.Delete(args);
            // The script writes its working directory and arguments to game.txt relative to that
            // directory, so the file lands in the game folder only if the game was started there.
            WriteScript(Path.Combine(Settings.Dir, "GunBound.exe"), "echo \"$(pwd) $*\" > game.txt");
            Settings.RememberId = true;
            using (var form = ShowUpdated())
            {
                Find<TextBox>(form).Text = "jogador";
                // The password box is the TextBox that masks its text.
                Find<TextBox>(form, t => t.UseSystemPasswordChar).Text = "senha123";
                Find<Button>(form, b => b.Text == "Iniciar jogo").PerformClick();
                // Waits for non-empty content, since the file can exist before the echo has
                // finished writing.
                WaitFor(() => File.Exists(args) && File.ReadAllText(args).Length > 0);
            }
            Assert.Equal(Settings.Dir + " jogador senha123", File.ReadAllText(args).Trim());
            // A successful login with RememberId on stores the ID as LastID.
            Assert.Contains("LastID=jogador", File.ReadAllLines(Path.Combine(Settings.Dir, "launcher.ini")));
        }

        [Fact]
        public void LoginRefusesWrongPasswordAndSiteDownIsAWebException()
        {
            // Matches the contas.txt entry except for the password, so the site answers ok false
            // with its message.
            LoginResult wrong = Game.Validate("jogador", "errada");
            Assert.False(wrong.ok);
            Assert.Equal("Senha incorreta.", wrong.error);
            Settings.Set("SiteUrl", "http://127.0.0.1:" + FreePort());
            Assert.Throws<WebException>(() => Game.Validate("jogador", "senha123"));
        }

        [Fact]
        public void OptionsSaveRememberIdAndDisplayMode()
        {
            Settings.RememberId = true;
            Settings.Set("LastID", "jogador");
            // durante a verificação inicial não dá para verificar de novo
            bool verifyWhileUpdating = true;
            using (var form = new LauncherForm())
            {
                form.Show();
                // BeginInvoke queues this delegate; the click below opens the Opções dialog with
                // its own message loop, which runs it while the dialog is up.
                form.BeginInvoke((Action)delegate
                {
                    Form dlg = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Opções");
                    verifyWhileUpdating = Find<Button>(dlg, b => b.Text == "Verificar arquivos do jogo").Enabled;
                    dlg.Close();
                });
                Find<Button>(form, b => b.Text == "Opções").PerformClick();
            }
            // The form was shown without waiting for the update, so the file check was still
            // running and the verify button had to be disabled.
            Assert.False(verifyWhileUpdating);
            using (var form = ShowUpdated())
            {
                form.BeginInvoke((Action)delegate
                {
                    Form dlg = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Opções");
                    Find<CheckBox>(dlg).Checked = false;
                    // Index 2 is the smooth upscaler mode, Modes[2].
                    Find<ComboBox>(dlg).SelectedIndex = 2;
                    Find<Button>(dlg, b => b.Text == "OK").PerformClick();
                });
                Find<Button>(form, b => b.Text == "Opções").PerformClick();
            }
            Assert.False(Settings.RememberId);
            Assert.Equal(Upscaler.Modes[2][0], Settings.DisplayMode);
            // Turning RememberId off leaves LastID stored as an empty string rather than removing
            // the key, so the default null is not returned.
            Assert.Equal("", Settings.Get("LastID", null));
        }

        [Fact]
        public void OnlyUpscalerModesHaveAScalingIndex()
        {
            Assert.Equal("", Upscaler.ScalingIndex("window"));
            Assert.Equal("", Upscaler.ScalingIndex("stretch"));
            // An unknown key gives "" like the modes without an upscaler.
            Assert.Equal("", Upscaler.ScalingIndex("desconhecido"));
            Assert.Equal(new[] { "0", "1" }, Upscaler.Modes.Skip(2).Select(m => Upscaler.ScalingIndex(m[0])));
        }

        [Fact]
        public void UpscalerStartsWithScalingIndexAndStops()
        {
            string exe = Path.Combine(Settings.Dir, "Magpie", "Magpie.exe");
            string seen = Path.Combine(Settings.Dir, "upscaler.txt");
            File.Delete(seen);
            // exec replaces the shell with sleep, so the started process is sleep itself and
            // killing it ends everything the script ran.
            WriteScript(exe, "echo \"$1\" > \"" + seen + "\"\nexec sleep 60");
            try
            {
                Assert.True(Upscaler.Available);
                Process upscaler = Upscaler.Start("1");
                WaitFor(() => File.Exists(seen) && File.ReadAllText(seen).Length > 0);
                Assert.Equal("1", File.ReadAllText(seen).Trim());
                // Stop runs on its own thread so that, if it hangs, the 10-second Join fails the
                // test instead of blocking it.
                var stop = new Thread(() => Upscaler.Stop(upscaler));
                stop.Start();
                Assert.True(stop.Join(10000));
                Assert.True(upscaler.HasExited);
            }
            finally
            {
                // Removing the script makes Available false again for the other tests.
                File.Delete(exe);
            }
        }
    }
}
