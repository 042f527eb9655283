using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JaldeZa
{
    // Estado do servidor: mede o tempo de conectar em TCP na porta dada.
    static class StatusServidor
    {
        // Tempo de conexão em ms (mínimo 1), ou -1 se não conectou dentro do prazo.
        public static int Ping(string host, int porta, int timeoutMs)
        {
            // An empty host or a non-positive port returns -1 without trying to connect.
            if (string.IsNullOrEmpty(host) || porta <= 0) return -1;
            try
            {
                using (var c = new TcpClient())
                {
                    var cron = Stopwatch.StartNew();
                    var tarefa = c.BeginConnect(host, porta, null, null);
                    // On timeout, -1 is returned. Disposing the client ends the pending attempt.
                    if (!tarefa.AsyncWaitHandle.WaitOne(timeoutMs)) return -1;
                    c.EndConnect(tarefa);
                    // The minimum of 1 keeps a very fast connect from reading as 0.
                    return (int)Math.Max(1, cron.ElapsedMilliseconds);
                }
            }
            catch { return -1; }
        }
    }
}
