/*
 * Holds one base64 text constant in a static class with no other state or behavior.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObvaTo
{
    internal static class ChavePublica
    {
        /// <summary>
        /// As a const, this value is compiled directly into each place that reads it.
        /// </summary>
        public const string BASE64 = "RUNTMSAAAABUgZbs7qo22IhaEHsd6/TsDg1fH9CkjR61o/t/vTd9f7PKLJA5WvCtILHY4AhcV3U6wQBlwGSTkj2Vi3uEmlbE";
    }
}
