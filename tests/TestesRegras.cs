/*
 * Unit tests for the rules the tasks depend on. They cover Manifesto.Ler parsing and its exact
 * FormatException messages, Regras.ValidarCaminho path checks, the Ignorado and AreaDeCodigo
 * classifications, and the containment checks in Relativo and NoDisco.
 */
using System;
using System.IO;
using Xunit;

namespace ObvaTo.Testes
{
    // As regras em que as tarefas se apoiam: formato do manifesto, caminhos e areas.
    public class TestesRegras
    {
        /// <summary>
        /// 64 lowercase hex digits, the textual form of a SHA-256 hash.
        /// </summary>
        const string HASH = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        [Fact]
        public void LerManifestoRecusaTextoForaDoFormato()
        {
            // Shows accepted variations: a CRLF line ending, revogadas separated by ", ", and an
            // uppercase hash stored in lowercase. Procurar also finds the entry regardless of
            // case.
            Manifesto m = Manifesto.Ler("OBVATO-MANIFESTO\t1\r\nversao\t7\nrevogadas\t3, 5\nexecutavel_dx\tbin/x.exe\narquivo\t" + HASH.ToUpper() + "\t10\tmods/a.lua\n");
            Assert.Equal(7, m.Versao);
            Assert.Equal(new[] { 3, 5 }, m.Revogadas.ToArray());
            Assert.Equal(HASH, m.Procurar("MODS/A.LUA").Hash);

            string v = "OBVATO-MANIFESTO\t1\nversao\t7\n";
            // Each case pairs an input text with the exact message of the FormatException it must
            // raise.
            foreach (var caso in new[]
            {
                new[] { "versao\t7\nOBVATO-MANIFESTO\t1\n", "cabecalho invalido" },
                new[] { "OBVATO-MANIFESTO\t2\nversao\t7\n", "formato desconhecido" },
                new[] { v + "versao_maxima\t9\n", "campo desconhecido: versao_maxima" },
                new[] { v + "arquivo\t" + HASH + "\t10\n", "entrada invalida" },
                new[] { v + "launcher\tabc\t10\tl.exe\n", "hash invalido" },
                new[] { v + "arquivo\t" + HASH + "\t10\t../fora.dll\n", "caminho invalido: ../fora.dll" },
                new[] { "OBVATO-MANIFESTO\t1\ndata\thoje\n", "sem versao" },
            })
                Assert.Equal(caso[1], Assert.Throws<FormatException>(() => Manifesto.Ler(caso[0])).Message);
        }

        [Fact]
        public void CaminhoDoManifestoSoRelativoComBarraNormal()
        {
            Assert.Equal("modules/a b/c.lua", Regras.ValidarCaminho("modules/a b/c.lua"));
            // Rejected: empty, backslash, drive, leading slash, trailing slash, empty segment, dot
            // segments, leading space, NUL, and 261 characters.
            foreach (string c in new[] { "", "a\\b", "c:/a", "/a", "a/", "a//b", "./a", "a/..", " a", "a\0b", new string('a', 261) })
                Assert.Throws<FormatException>(() => Regras.ValidarCaminho(c));
        }

        [Fact]
        public void IgnoradosEAreasDeCodigo()
        {
            // Only top-level names are ignored, without regard to case, so erro.log under logs/
            // counts.
            foreach (string c in new[] { "Manifest.TXT", "manifest.sig", ".melvavia-temp/x.part", "erro.log" })
                Assert.True(Regras.Ignorado(c), c);
            Assert.False(Regras.Ignorado("logs/erro.log"));

            // Code areas match by folder or by extension, without regard to case.
            foreach (string c in new[] { "Modules/a.png", "mods/x", "layouts/y", "data/z", "x.DLL", "init.lua", "pacote.zip", "d3d9.asi", "config.ini" })
                Assert.True(Regras.AreaDeCodigo(c), c);
            foreach (string c in new[] { "sons/a.lua", "leia.txt", "minimap/x.otmm" })
                Assert.False(Regras.AreaDeCodigo(c), c);
        }

        [Fact]
        public void RelativoENoDiscoNaoSaemDaPasta()
        {
            string raiz = Path.Combine(Path.GetTempPath(), "melvavia-raiz");
            string dentro = Path.Combine(raiz, "modules", "a.lua");
            Assert.Equal("modules/a.lua", Regras.Relativo(raiz + Path.DirectorySeparatorChar, dentro));
            Assert.Equal(dentro, Regras.NoDisco(raiz, "modules/a.lua"));
            // pasta vizinha com o mesmo comeco de nome nao esta dentro
            Assert.Throws<IOException>(() => Regras.Relativo(raiz, raiz + "2" + Path.DirectorySeparatorChar + "a.lua"));
            // The root folder itself is not a path inside it.
            Assert.Throws<IOException>(() => Regras.Relativo(raiz, raiz));
        }
    }
}
