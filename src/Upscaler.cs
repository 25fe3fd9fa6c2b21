using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TalneDex
{
    // modos de tela e o upscaler (Magpie), que vem dentro da pasta do jogo
    internal static class Upscaler
    {
        // chave gravada, nome nas Opções e, nos modos com upscaler, o índice de escala dele
        public static readonly string[][] Modes =
        {
            new[] { "window", "Janela" },
            new[] { "stretch", "Tela cheia (esticada)" },
            new[] { "smooth", "Tela cheia (suave)", "0" },
            new[] { "sharp", "Tela cheia (nítida)", "1" },
        };

        static string Exe
        {
            get { return Path.Combine(Settings.Dir, "Magpie", "Magpie.exe"); }
        }

        public static bool Available
        {
            get { return File.Exists(Exe); }
        }

        // "" quando o modo não usa o upscaler
        public static string ScalingIndex(string mode)
        {
            var m = Modes.FirstOrDefault(x => x[0] == mode);
            return m != null && m.Length > 2 ? m[2] : "";
        }

        public static Process Start(string scaling)
        {
            return Process.Start(new ProcessStartInfo(Exe, scaling) { UseShellExecute = false });
        }

        public static void Stop(Process upscaler)
        {
            if (!upscaler.HasExited) upscaler.Kill();
            upscaler.WaitForExit();
        }
    }
}
