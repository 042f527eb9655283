/*
 * Applies a launcher update that was staged as exe + ".new". Trocar renames the running exe to
 * ".old" and moves ".new" into its place, and moves the old file back if the second move fails.
 * Reabrir then starts the new executable with --updated, passing along the ini path in use. On a
 * later start LimparAntigo deletes the ".old" file. Pendente tells whether a staged update is
 * waiting.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace JaldeZa
{
    // ---- troca do próprio launcher: o novo chega como exe + ".new" e é aplicado
    //      na próxima abertura, porque um exe em uso não pode ser sobrescrito.
    //      O atual é renomeado para exe + ".old" e apagado no uso seguinte. ----
    internal static class AutoAtualizacao
    {
        /// <summary>
        /// Any error is ignored; the .old file stays until a later run can delete it.
        /// </summary>
        public static void LimparAntigo(string exe)
        {
            try { if (File.Exists(exe + ".old")) File.Delete(exe + ".old"); }
            catch { }
        }

        public static bool Pendente(string exe)
        {
            return File.Exists(exe + ".new");
        }

        public static bool Trocar(string exe)
        {
            string novo = exe + ".new";
            string backup = exe + ".old";
            try { if (File.Exists(backup)) File.Delete(backup); }
            catch { backup = exe + "." + DateTime.Now.Ticks + ".old"; }   // .old antigo preso: usa outro nome

            // If this rename fails nothing has changed yet, and the .new file stays in place for a
            // later attempt.
            try { File.Move(exe, backup); }
            catch (Exception e) { Log.Info("Troca do launcher: n\u00E3o deu para renomear o atual: " + e.Message); return false; }

            try
            {
                File.Move(novo, exe);
                Log.Info("Launcher atualizado (o antigo ficou em " + Path.GetFileName(backup) + ")");
                return true;
            }
            catch (Exception e)
            {
                Log.Info("Troca do launcher falhou, voltando o antigo: " + e.Message);
                try { File.Move(backup, exe); } catch { }     // volta o atual
                return false;
            }
        }

        public static void Reabrir(string exe, string ini)
        {
            try
            {
                // O novo lê o mesmo launcher.ini; caminho completo, porque a pasta de trabalho muda.
                string args = "--updated" + (string.IsNullOrEmpty(ini) ? "" : " --ini \"" + Path.GetFullPath(ini) + "\"");
                // UseShellExecute false starts the executable directly, with its own folder as the
                // working directory.
                Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
            }
            catch (Exception e) { Log.Info("Não deu para reabrir o launcher: " + e.Message); }
        }
    }
}
