/*
 * Writes log lines as plain text to the HTTP response. The first Write clears the response and
 * writes a banner. Every message is HTML-encoded, stamped with the time and level, and its extra
 * lines are indented with a bar. Output goes out through the base logger's DoWrite.
 */
#nullable enable
using System;
using System.Diagnostics;
using System.Web;

namespace Uniform.Sitecore.Tools
{
    internal class PlainTextResponseLogger : HttpResponseLogger
    {
        /// <summary>
        /// Set by the first Write so the response is cleared and the banner written only once per
        /// instance.
        /// </summary>
        private bool IsInit { get; set; }

        public PlainTextResponseLogger(string jobName, HttpResponse response, Stopwatch timer) : base(jobName, response, timer)
        {
        }

        internal override void Write(string level, string? message)
        {
            if (!IsInit)
            {
                IsInit = true;
                Response.Clear();
                DoWrite(" ============================================================================== \r\n" +
                        "| HTTP Response Logger                                                         |\r\n" +
                        "| It writes both to Sitecore log4net and to HttpResponse with immediate flush  |\r\n" +
                        " ==============================================================================\r\n");
            }

            // Turns CRLF into LF first, so either line-break style ends up as one CRLF plus
            // padding. For example, "a\r\nb" becomes "a", a CRLF, the padding and bar, then "b".
            var encodedMessage = HttpUtility.HtmlEncode(message)
                .Replace("\r\n", "\n")
                .Replace("\n", "\r\n                 | ");
            DoWrite($"{DateTime.Now:hh:mm:ss} | {level} | {encodedMessage}\r\n");
        }
    }
}
