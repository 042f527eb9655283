/*
 * Writes the launcher's text log. Iniciar empties the file once and writes a header line. Info
 * stamps each line with the time and, under a single lock, echoes it to the console when Console
 * is set and appends it to the file. Until a file has been set, only the console output happens.
 */
using System;
using System.IO;
using System.Text;

namespace JaldeZa
{
    internal static class Log
    {
        private static string _arquivo;
        private static readonly object Trava = new object();

        public static void Iniciar(string arquivo)
        {
            // o log recomeça a cada uso
            try { Directory.CreateDirectory(Path.GetDirectoryName(arquivo)); File.WriteAllText(arquivo, "", Encoding.UTF8); _arquivo = arquivo; }
            catch { _arquivo = Path.Combine(Path.GetTempPath(), "NorlaZa-launcher.log"); }
            Info(JanelaPrincipal.Titulo + " " + Program.Versao + " em " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public static void Info(string msg)
        {
            // The timestamp is taken before the lock, so lines from different threads can appear
            // slightly out of time order.
            string linha = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg;
            lock (Trava)
            {
                if (Console) System.Console.WriteLine(linha);
                if (_arquivo == null) return;
                // Each call opens, appends to and closes the file, so nothing is lost in a buffer
                // if the process exits.
                try { File.AppendAllText(_arquivo, linha + Environment.NewLine, Encoding.UTF8); }
                catch { }   // log nunca derruba o launcher
            }
        }

        public static bool Console;   // --console: também espelha no terminal
    }
}
