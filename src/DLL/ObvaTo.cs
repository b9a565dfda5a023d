using System.IO.Compression;
using System.Security.Cryptography;

namespace ObvaTo
{
    //
    // PROBLEMAS (o que a varredura acha)
    // --------------------------------------------------------------
    public class Problema
    {
        public string Caminho;
        public string Tipo;
        public bool Externo;       // fora da raiz (appdata)
        public override string ToString()
        {
            // E.g. Tipo "x", Caminho "a/b" and Externo true give "x: [appdata] a/b".
            return Tipo + ": " + (Externo ? "[appdata] " : "") + Caminho;
        }
    }

    public class Opcoes
    {
        public string Raiz;        // pasta do launcher
        public string Cliente;     // caminho absoluto do executavel que sobe o cliente
        public string Estado;
        public string DadosCliente;
        public string Posicao;
        public string UrlAtualizacao = "";  // url dos manifestos
        public byte[] ChavePublica;
    }
}
