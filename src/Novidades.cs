/*
 * Downloads news.json from the update server and turns its "noticias" array into Noticia items,
 * skipping malformed entries; Offline supplies one fixed item for when the download can't be used.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace JaldeZa
{
    /// <summary>
    /// Fields start empty rather than null, so callers can test Length directly.
    /// </summary>
    sealed class Noticia
    {
        public string Data = "", Titulo = "", Texto = "";
    }

    static class Novidades
    {
        public static List<Noticia> Baixar(string updateUrl)
        {
            // TrimEnd keeps a trailing slash on updateUrl from producing a double slash.
            string txt = Atualizador.BaixarTexto(updateUrl.TrimEnd('/') + "/news.json", 5000);
            var ser = new JavaScriptSerializer();
            // Strips a leading byte order mark; a root that isn't a JSON object yields null and an
            // empty list.
            var raiz = ser.DeserializeObject(txt.TrimStart('\uFEFF')) as Dictionary<string, object>;
            var lista = new List<Noticia>();
            object bruto;
            if (raiz == null || !raiz.TryGetValue("noticias", out bruto) || !(bruto is System.Collections.IEnumerable))
                return lista;
            foreach (object item in (System.Collections.IEnumerable)bruto)
            {
                // Entries that aren't JSON objects are skipped.
                var d = item as Dictionary<string, object>;
                if (d == null) continue;
                var n = new Noticia();
                object v;
                if (d.TryGetValue("data", out v) && v != null) n.Data = v.ToString();
                if (d.TryGetValue("titulo", out v) && v != null) n.Titulo = v.ToString();
                if (d.TryGetValue("texto", out v) && v != null) n.Texto = v.ToString();
                // An item needs a title or text; a date alone is dropped.
                if (n.Titulo.Length > 0 || n.Texto.Length > 0) lista.Add(n);
            }
            return lista;
        }

        public static List<Noticia> Offline()
        {
            return new List<Noticia>
            {
                new Noticia
                {
                    Titulo = "Novidades indisponíveis",
                    Texto = "Não deu para falar com o servidor de atualização agora. Você ainda pode jogar "
                        + "normalmente com os arquivos que já tem.",
                },
            };
        }
    }
}
