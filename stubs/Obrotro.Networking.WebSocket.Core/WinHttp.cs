// Stand-in for the vendor's networking library (Obrotro.Networking.WebSocket.Core): the WinHttp
// proxy lookup and the JSON text formatter, the members CdfCaptureService calls. The proxy is
// the framework's system proxy; the formatter re-indents JSON text.
using System;
using System.Net;
using System.Text;

namespace Obrotro.Networking.WebSocket.Core
{
    public static class WinHttp
    {
        /// <summary>
        /// The proxy configured for the system (on Mono: the http_proxy/no_proxy environment).
        /// </summary>
        public static IWebProxy GetWebProxy() => WebRequest.GetSystemWebProxy();
    }

    public static class JsonTextFormatter
    {
        /// <summary>
        /// Re-indents JSON text: a new line and indent spaces per level after '{', '[' and ',',
        /// a space after ':', empty {} and [] kept compact. Strings are copied as they are and
        /// whitespace between tokens is dropped.
        /// </summary>
        public static string Format(string json, int indent)
        {
            var builder = new StringBuilder(json.Length * 2);
            var level = 0;
            var inString = false;
            for (var index = 0; index < json.Length; index++)
            {
                var c = json[index];
                if (inString)
                {
                    builder.Append(c);
                    if (c == '\\' && index + 1 < json.Length)
                    {
                        builder.Append(json[++index]);
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    continue;
                }
                switch (c)
                {
                    case '"':
                        inString = true;
                        builder.Append(c);
                        break;
                    case '{':
                    case '[':
                        var next = NextToken(json, index + 1);
                        if (next < json.Length && json[next] == (c == '{' ? '}' : ']'))
                        {
                            builder.Append(c).Append(json[next]);
                            index = next;
                        }
                        else
                        {
                            builder.Append(c);
                            NewLine(builder, ++level, indent);
                        }
                        break;
                    case '}':
                    case ']':
                        NewLine(builder, --level, indent);
                        builder.Append(c);
                        break;
                    case ',':
                        builder.Append(c);
                        NewLine(builder, level, indent);
                        break;
                    case ':':
                        builder.Append(": ");
                        break;
                    default:
                        if (!char.IsWhiteSpace(c))
                        {
                            builder.Append(c);
                        }
                        break;
                }
            }
            return builder.ToString();
        }

        private static int NextToken(string json, int index)
        {
            while (index < json.Length && char.IsWhiteSpace(json[index]))
            {
                index++;
            }
            return index;
        }

        private static void NewLine(StringBuilder builder, int level, int indent)
        {
            builder.Append(Environment.NewLine).Append(' ', Math.Max(level, 0) * indent);
        }
    }
}
