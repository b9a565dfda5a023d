using System;
using System.IO;
using System.Security.Cryptography;

namespace ObvaTo
{
    //
    // REGRAS
    //
    public static class Regras
    {
        public const string PASTA_TEMP = ".melvavia-temp";

        // caminho do manifesto: relativo, com separador /
        // sem . , .. , barra invertida, caminho absoluto ou com espacos nas pontas
        public static string ValidarCaminho(string c)
        {
            if (string.IsNullOrEmpty(c) || c.Length > 260)
                throw new FormatException("caminho invalido: " + c);
            // Backslash and colon are refused before the split on /, so drive letters and windows
            // separators cannot hide inside a segment.
            if (c.IndexOf('\\') >= 0 || c.IndexOf(':') >= 0
                || c.StartsWith("/") || c.EndsWith("/"))
                throw new FormatException("caminho invalido: " + c);
            foreach (string seg in c.Split('/'))
            {
                // Empty segments catch "a//b", "." and ".." block climbing out, and padded names
                // like "a /b" are refused.
                if (seg.Length == 0 || seg == "." || seg == ".." || seg.Trim() != seg)
                    throw new FormatException("caminho invalido: " + c);
            }
            foreach (char inv in Path.GetInvalidPathChars())
            {
                if (c.IndexOf(inv) >= 0)
                    throw new FormatException("caminho invalido: " + c);
            }
            return c;
        }

        // arquivos que o launcher nunca toca
        public static bool Ignorado(string rel)
        {
            string a = rel.ToLowerInvariant();
            if (a == "manifest.txt" || a == "manifest.sig") return true;   // gere o updater
            if (a.StartsWith(PASTA_TEMP + "/")) return true;     // staging do updater
            // Only logs at the root are skipped; "logs/a.log" is still handled.
            if (a.IndexOf('/') < 0 && a.EndsWith(".log")) return true; // logs na raiz
            return false;
        }

        // area do codigo: modules, mods, layouts, data e executaveis/scripts na raiz
        public static bool AreaDeCodigo(string rel)
        {
            string a = rel.ToLowerInvariant();
            if (a.StartsWith("modules/") || a.StartsWith("mods/") || a.StartsWith("layouts/")
                || a.StartsWith("data/"))
                return true;
            if (a.IndexOf('/') < 0)
            {
                // The name is already lowercase here, so "Client.DLL" yields ".dll".
                string ext = Path.GetExtension(a);
                return ext == ".exe" || ext == ".dll" || ext == ".lua" || ext == ".otmod"
                    || ext == ".otui" || ext == ".otml" || ext == ".zip" || ext == ".asi"
                    || ext == ".ini";
            }
            return false;
        }

        // rel a partir de uma pasta, sempre com / (valida que esta dentro)
        public static string Relativo(string raiz, string arquivo)
        {
            // The trailing separator keeps a sibling such as "C:\jogo2" from passing the prefix
            // test for "C:\jogo".
            string r = Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string f = Path.GetFullPath(arquivo);
            if (!f.StartsWith(r, StringComparison.OrdinalIgnoreCase))
                throw new IOException("fora da pasta: " + arquivo);
            return f.Substring(r.Length).Replace(Path.DirectorySeparatorChar, '/');
        }

        // caminho no disco garantido dentro da raiz
        public static string NoDisco(string raiz, string rel)
        {
            ValidarCaminho(rel);
            string r = Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves the combined path, and the prefix test then repeats the
            // containment check on the result.
            string f = Path.GetFullPath(Path.Combine(r, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!f.StartsWith(r, StringComparison.OrdinalIgnoreCase))
                throw new IOException("fora da pasta: " + rel);
            return f;
        }
    }
}
