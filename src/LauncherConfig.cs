/*
 * Reads the launcher settings from launcher.ini, or from a given ini path, falling back to the
 * field defaults for missing keys, and resolves the client folder. GarantirConnect keeps the
 * client's Config.ini [Connect] section pointing at the configured server. MinimizarAoJogar reads
 * the AfterPlay choice from that same Config.ini.
 */
using System;
using System.Globalization;
using System.IO;

namespace JaldeZa
{
    // ================================================================
    //  Configuração do launcher
    //
    //  A pasta do cliente é a pasta do launcher, ou <ClientDir> relativo a ela.
    //
    //  launcher.ini    [Launcher] UpdateUrl, ServerIP, ServerPort, ForceConnect, ClientDir
    //  Config.ini      [Connect] é gravado pelo launcher; [Launcher] AfterPlay
    // ================================================================
    internal sealed class LauncherConfig
    {
        public const string Secao = "Launcher";

        public string LauncherDir;   // pasta do executável (absoluta)
        public string IniPath;       // launcher.ini em uso
        public string ClientDir;     // pasta do cliente (absoluta)
        public string ConfigIni { get { return Path.Combine(ClientDir, "Config.ini"); } }
        public string MainExe { get { return Path.Combine(ClientDir, "main.exe"); } }

        public string UpdateUrl   = "http://192.168.0.122:8091";
        public string ServerIP      = "192.168.0.122";
        public int    ServerPort   = 44405;
        public bool   ForcarConnect = true;   // <ForceConnect> em launcher.ini

        public static LauncherConfig Carregar(string launcherDir, string iniForcado)
        {
            var c = new LauncherConfig();
            c.LauncherDir = launcherDir;
            // A given ini path replaces the default one; a relative path is resolved against the
            // current directory.
            c.IniPath = string.IsNullOrEmpty(iniForcado)
                ? Path.Combine(launcherDir, "launcher.ini")
                : Path.GetFullPath(iniForcado);

            IniDocument ini = IniDocument.Carregar(c.IniPath);
            // Trailing slashes are removed; an empty value makes Atualizador report the update as
            // Desligado.
            c.UpdateUrl   = (ini.Ler(Secao, "UpdateUrl", c.UpdateUrl) ?? "").Trim().TrimEnd('/');
            c.ServerIP      = (ini.Ler(Secao, "ServerIP", c.ServerIP) ?? "").Trim();
            c.ServerPort   = ini.LerInt(Secao, "ServerPort", c.ServerPort);
            // Any nonzero integer enables it, and a missing key counts as 1.
            c.ForcarConnect = ini.LerInt(Secao, "ForceConnect", 1) != 0;

            string cd = (ini.Ler(Secao, "ClientDir", "") ?? "").Trim();
            // A relative ClientDir is resolved against the launcher folder; a rooted one is used
            // as is, because Path.Combine returns the second path when it is rooted.
            c.ClientDir = Path.GetFullPath(
                cd.Length == 0 ? launcherDir : Path.Combine(launcherDir, cd));
            return c;
        }

        // ----------------------------------------------------------------
        // Escreve [Connect] no Config.ini SÓ se mudou    o main.exe lê esse
        // arquivo ao abrir
        // ----------------------------------------------------------------
        public bool GarantirConnect()
        {
            // Returns true only when the file was actually rewritten; a disabled setting, an empty
            // IP, a port of zero or less, or a missing client folder skips it.
            if (!ForcarConnect || ServerIP.Length == 0 || ServerPort <= 0 || !Directory.Exists(ClientDir)) return false;
            try
            {
                IniDocument ini = IniDocument.Carregar(ConfigIni);
                ini.Gravar("Connect", "ServerIP", ServerIP);
                ini.Gravar("Connect", "ServerPort", ServerPort.ToString(CultureInfo.InvariantCulture));
                // The file is only saved when the ini reports a change, so an already correct
                // Config.ini is not rewritten.
                if (!ini.Alterado) return false;
                ini.Salvar(ConfigIni);
                Log.Info("Config.ini: [Connect] = " + ServerIP + ":" + ServerPort);
                return true;
            }
            catch (Exception e) { Log.Info("Config.ini: não deu para gravar [Connect]: " + e.Message); return false; }
        }

        public bool MinimizarAoJogar()
        {
            // Read from the [Launcher] section of Config.ini, not launcher.ini; only the value 1
            // enables it, and any read failure means false.
            try { return IniDocument.Carregar(ConfigIni).LerInt(Secao, "AfterPlay", 0) == 1; }
            catch { return false; }
        }
    }
}
