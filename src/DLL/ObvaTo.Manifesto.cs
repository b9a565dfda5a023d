/*
 * Parses and writes a line-based, tab-separated manifest holding a version, a minimum version,
 * revoked versions, a date, two executable paths, an optional launcher entry and file entries of
 * hash, size and path. Ler checks the header line, then dispatches on the first field of each
 * non-empty line, sending paths through Regras.ValidarCaminho and entries through LerEntrada.
 * Escrever emits the same keys in a fixed order that Ler recognizes. Procurar finds a file entry
 * by path.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ObvaTo
{
    //
    // MANIFESTO  (texto, uma entrada por linha, campos separados por TAB)
    // OBVATO-MANIFESTO <TAB> 1
    // versao <TAB> 12
    // versao_minima <TAB> 0
    // revogadas <TAB> 3,7
    // data <TAB> 2026-05-09 ...
    // executavel <TAB> bin/client_launcher_dx9.exe
    // executavel_dx <TAB> bin/client_launcher_opengl.exe
    // arquivo <TAB> hash <TAB> tamanho <TAB> caminho
    // launcher <TAB> hash <TAB> tamanho <TAB> caminho             (o .exe em si)
    public class Entrada
    {
        /// <summary>
        /// LerEntrada lowercases it, matching the case Cripto.Hex produces.
        /// </summary>
        public string Hash;
        public long Tamanho;
        public string Caminho;
    }

    public class Manifesto
    {
        public const string CABECALHO = "OBVATO-MANIFESTO";
        public int Versao;
        public int VersaoMinima;
        public List<int> Revogadas = new List<int>();
        public string Data = "";
        public string Executavel = "";
        /// <summary>
        /// Kept when the manifest has no executavel_dx line, while Executavel defaults to empty.
        /// </summary>
        public string ExecutavelDx = "otclient.exe";
        public Entrada Launcher;                       // o .exe (null = sem entrada no manifesto)
        public List<Entrada> Arquivos = new List<Entrada>();

        public static Manifesto Ler(string texto)
        {
            Manifesto m = new Manifesto();
            // Stripping CR makes CRLF and LF text parse identically.
            string[] linhas = texto.Replace("\r", "").Split('\n');
            // The header must open the first line followed by a tab; the loop below then also
            // requires its format field to be "1".
            if (linhas.Length < 2 || !linhas[0].StartsWith(CABECALHO + "\t"))
                throw new FormatException("cabecalho invalido");
            foreach (string l in linhas)
            {
                // Skips blank lines, including the empty piece after the final newline that
                // Escrever always writes.
                if (l.Length == 0) continue;
                string[] p = l.Split('\t');
                // A known key with no tab throws IndexOutOfRangeException at p[1], and bad numbers
                // throw from int.Parse.
                switch (p[0])
                {
                    case CABECALHO: if (p.Length < 2 || p[1] != "1") throw new FormatException("formato desconhecido"); break;
                    // Repeated keys overwrite earlier values, so the last line wins; the same
                    // holds for launcher.
                    case "versao": m.Versao = int.Parse(p[1]); break;
                    case "versao_minima": m.VersaoMinima = int.Parse(p[1]); break;
                    case "revogadas":
                        // "3,7" gives [3, 7]; " 3, ,7" also gives [3, 7] because empty pieces are
                        // skipped after Trim; duplicates are kept.
                        foreach (string r in p[1].Split(','))
                            if (r.Trim().Length > 0) m.Revogadas.Add(int.Parse(r.Trim()));
                        break;
                    case "data": m.Data = p[1]; break;
                    case "executavel": m.Executavel = Regras.ValidarCaminho(p[1]); break;
                    case "executavel_dx": m.ExecutavelDx = Regras.ValidarCaminho(p[1]); break;
                    case "launcher": m.Launcher = LerEntrada(p); break;
                    case "arquivo": m.Arquivos.Add(LerEntrada(p)); break;
                    // Any unrecognized key rejects the whole manifest.
                    default: throw new FormatException("campo desconhecido: " + p[0]);
                }
            }
            // The versao key must be present and positive; VersaoMinima has no check.
            if (m.Versao <= 0) throw new FormatException("sem versao");
            return m;
        }

        static Entrada LerEntrada(string[] p)
        {
            // Exactly four fields: key, hash, size, path, so a stray trailing tab fails.
            if (p.Length != 4) throw new FormatException("entrada invalida");
            // Only the length is checked, not the characters; uppercase hex is accepted and
            // lowercased.
            if (p[1].Length != 64) throw new FormatException("hash invalido");
            return new Entrada
            {
                Hash = p[1].ToLowerInvariant(),
                Tamanho = long.Parse(p[2]),
                Caminho = Regras.ValidarCaminho(p[3]),
            };
        }

        public string Escrever()
        {
            StringBuilder b = new StringBuilder();
            b.Append(CABECALHO).Append("\t1\n");
            b.Append("versao\t").Append(Versao).Append('\n');
            b.Append("versao_minima\t").Append(VersaoMinima).Append('\n');
            // An empty list writes "revogadas" with nothing after the tab, which Ler reads back as
            // no entries.
            b.Append("revogadas\t").Append(string.Join(",",
                Revogadas.ConvertAll(x => x.ToString()).ToArray())).Append('\n');
            b.Append("data\t").Append(Data).Append('\n');
            // Omitted when empty; Ler then keeps its empty default.
            if (Executavel.Length > 0) b.Append("executavel\t").Append(Executavel).Append('\n');
            b.Append("executavel_dx\t").Append(ExecutavelDx).Append('\n');
            if (Launcher != null)
                b.Append("launcher\t").Append(Launcher.Hash).Append('\t')
                 .Append(Launcher.Tamanho).Append('\t').Append(Launcher.Caminho).Append('\n');
            foreach (Entrada e in Arquivos)
                b.Append("arquivo\t").Append(e.Hash).Append('\t')
                 .Append(e.Tamanho).Append('\t').Append(e.Caminho).Append('\n');
            return b.ToString();
        }

        /// <summary>
        /// Linear scan over Arquivos only, ignoring case; the first match wins and the launcher
        /// entry is never searched.
        /// </summary>
        public Entrada Procurar(string caminho)
        {
            foreach (Entrada e in Arquivos)
                if (string.Equals(e.Caminho, caminho, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }
    }
}
