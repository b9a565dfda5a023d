namespace ObvaTo
{
    /// <summary>Chave que confere se uma atualizacao veio de quem tem a chave guardada. Nao e senha — e segura mostrar.</summary>
    internal static class ChavePublica
    {
        /// <summary>
        /// Must stay valid Base64, because Programa.MontarOpcoes decodes it at every startup.
        /// </summary>
        public const string BASE64 =
            "RUNTMSAAAABUgZbs7qo22IhaEHsd6/TsDg1fH9CkjR61o/t/vTd9f7PKLJA5WvCtILHY4AhcV3U6wQBlwGSTkj2Vi3uEmlbE";
    }
}
