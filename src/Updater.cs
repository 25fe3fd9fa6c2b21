using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace TalneDex
{
    // baixa do site os arquivos do jogo que faltam ou mudaram
    internal static class Updater
    {
        // true quando o próprio launcher foi trocado e precisa reiniciar
        public static bool Run(Action<string, int> progress)
        {
            progress("Verificando arquivos...", 0);
            bool restart = false;
            using (var web = new WebClient())
            {
                // lista no formato do md5sum: "<md5>  <caminho>", um arquivo por linha
                var stale = new List<string>();
                foreach (string line in web.DownloadString(Settings.SiteUrl + "/update.md5").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string name = line.Substring(34).TrimEnd('\r');
                    string file = Path.Combine(Settings.Dir, name);
                    if (!File.Exists(file) || Md5(file) != line.Substring(0, 32)) stale.Add(name);
                }
                for (int i = 0; i < stale.Count; i++)
                {
                    progress("Baixando " + stale[i] + " (" + (i + 1) + " de " + stale.Count + ")...", i * 100 / stale.Count);
                    byte[] data = web.DownloadData(Settings.SiteUrl + "/update/" + stale[i]);
                    string file = Path.GetFullPath(Path.Combine(Settings.Dir, stale[i]));
                    // o launcher em uso não pode ser sobrescrito, só movido para .old
                    if (string.Equals(file, typeof(Updater).Assembly.Location, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(file + ".old");
                        File.Move(file, file + ".old");
                        restart = true;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, data);
                }
            }
            progress("Arquivos atualizados.", 100);
            return restart;
        }

        static string Md5(string file)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(file))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
