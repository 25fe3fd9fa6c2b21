/*
 * Checks an ID and password by posting them as the form fields id and senha to the site's /login
 * and reading the JSON reply into a LoginResult. Start runs GunBound.exe from the game folder with
 * the ID and password as its arguments. MakeFullscreen takes that Process, blocks the calling
 * thread until the game shows a window, then removes the window's caption and resizable frame and
 * stretches it over its monitor. Settings supplies both the site address and the folder.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows.Forms;

namespace TalneDex
{
    internal static class Game
    {
        const int GWL_STYLE = -16;
        const int WS_CAPTION = 0x00C00000;
        const int WS_THICKFRAME = 0x00040000;
        const uint SWP_FRAMECHANGED = 0x0020;

        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int index, int value);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int w, int h, uint flags);

        // site fora do ar ou erro HTTP chegam como WebException
        public static LoginResult Validate(string login, string pass)
        {
            using (var web = new WebClient())
            {
                byte[] answer = web.UploadValues(Settings.SiteUrl + "/login", new NameValueCollection { { "id", login }, { "senha", pass } });
                // The reply must be JSON with fields matching ok and error; a body that is not
                // valid JSON makes ReadObject throw instead of returning a result.
                return (LoginResult)new DataContractJsonSerializer(typeof(LoginResult)).ReadObject(new MemoryStream(answer));
            }
        }

        public static Process Start(string login, string pass)
        {
            var info = new ProcessStartInfo(Path.Combine(Settings.Dir, "GunBound.exe"), login + " " + pass);
            // The game runs with the launcher's folder as its current directory, so paths relative
            // to it resolve there.
            info.WorkingDirectory = Settings.Dir;
            info.UseShellExecute = false;
            return Process.Start(info);
        }

        // espera a janela do jogo e a deixa sem borda, do tamanho da tela
        public static void MakeFullscreen(Process game)
        {
            // Process caches MainWindowHandle, so Refresh is needed on every pass or the loop
            // would keep seeing zero after the window appears.
            while (game.MainWindowHandle == IntPtr.Zero)
            {
                if (game.HasExited) return;
                Thread.Sleep(200);
                game.Refresh();
            }
            IntPtr window = game.MainWindowHandle;
            // Clears only the caption and thick-frame bits and keeps every other style bit.
            SetWindowLong(window, GWL_STYLE, GetWindowLong(window, GWL_STYLE) & ~(WS_CAPTION | WS_THICKFRAME));
            Rectangle screen = Screen.FromHandle(window).Bounds;
            // SWP_FRAMECHANGED makes Windows apply the style change made just above; a null
            // insert-after handle is HWND_TOP.
            SetWindowPos(window, IntPtr.Zero, screen.X, screen.Y, screen.Width, screen.Height, SWP_FRAMECHANGED);
        }
    }
}
