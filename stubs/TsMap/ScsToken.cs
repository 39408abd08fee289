/*
 * STAND-IN for the token helper of ts-map (not served by any package registry). The game's ids are
 * short names packed into a ulong, base 38 over "\0", 0-9, a-z and "_", first character lowest.
 */
#nullable disable
using System;
using System.Text;

namespace TsMap.Common
{
    public static class ScsToken
    {
        private const string Zeichen = "\00123456789abcdefghijklmnopqrstuvwxyz_";

        public static string TokenToString(ulong token)
        {
            var sb = new StringBuilder();
            for (; token != 0; token /= 38)
                if (token % 38 != 0) sb.Append(Zeichen[(int)(token % 38)]);
            return sb.ToString();
        }

        /// <summary>Packs an id of at most 12 characters; used by the stand-in TsMapper.</summary>
        public static ulong StringToToken(string text)
        {
            if (text.Length > 12) throw new ArgumentException("Id zu lang: " + text);
            ulong token = 0;
            for (int i = text.Length - 1; i >= 0; i--)
            {
                int ziffer = Zeichen.IndexOf(char.ToLowerInvariant(text[i]), 1);
                if (ziffer < 1) throw new ArgumentException("Ungültiges Zeichen in Id: " + text);
                token = token * 38 + (ulong)ziffer;
            }
            return token;
        }
    }
}
