using System;
using System.Text;

namespace PrinoTix {
    public static class NativeComputer {
        /// <summary>
        /// Quotes one argument by the Windows command-line rules: backslashes are doubled only
        /// before a quote or the closing quote. For example, a\"b becomes "a\\\"b" and C:\dir\
        /// becomes "C:\dir\\". NUL cannot be passed and is refused.
        /// </summary>
        public static string Quote(string value) {
            if (value == null || value.IndexOf('\0') >= 0) throw new ArgumentException("Invalid command-line argument");
            var result = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var ch in value) {
                if (ch == '\\') { backslashes++; continue; }
                result.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes).Append(ch);
                backslashes = 0;
            }
            return result.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
