// StartProcessArguments: the arguments of a helper process, added one by one and joined into a Windows command line.
using System.Collections.Generic;
using System.Text;

namespace MeshCentralRouter
{
    internal sealed class StartProcessArguments
    {
        private readonly List<string> arguments = new List<string>();

        public void Add(string argument) { arguments.Add(argument ?? ""); }

        /// <summary>
        /// Quotes each argument so that CommandLineToArgvW (and the C runtime) reads back exactly
        /// the added values: an argument with no space, tab, newline or quote stays as it is;
        /// otherwise it is wrapped in quotes, each quote is escaped and the backslashes before a
        /// quote or the closing quote are doubled.
        /// </summary>
        public override string ToString()
        {
            StringBuilder line = new StringBuilder();
            foreach (string argument in arguments)
            {
                if (line.Length > 0) line.Append(' ');
                if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) { line.Append(argument); continue; }
                line.Append('"');
                int backslashes = 0;
                foreach (char c in argument)
                {
                    if (c == '\\') { backslashes++; continue; }
                    line.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                    backslashes = 0;
                    line.Append(c);
                }
                line.Append('\\', backslashes * 2);
                line.Append('"');
            }
            return line.ToString();
        }
    }
}
