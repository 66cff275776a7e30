/*
 * Renders log entries as HTML and writes them to the HTTP response through the base class's
 * DoWrite. The first write clears the response and emits a banner. Each entry then becomes a
 * monospace div with the time, the level and the HTML-encoded message. WARN and ERROR entries get
 * a tint, and each entry carries a script that scrolls the page to the bottom.
 */
#nullable enable
using System;
using System.Diagnostics;
using System.Web;

namespace Uniform.Sitecore.Tools
{
    internal class HtmlResponseLogger : HttpResponseLogger
    {
        /// <summary>
        /// Set by the first Write, so the response is cleared and the banner emitted once per
        /// logger instance.
        /// </summary>
        private bool IsInit { get; set; }

        public HtmlResponseLogger(string jobName, HttpResponse response, Stopwatch timer) : base(jobName, response, timer)
        {
        }

        internal override void Write(string level, string? message)
        {
            if (!IsInit)
            {
                IsInit = true;
                Response.Clear();
                // Double spaces become pairs of &nbsp; so the banner's box keeps its alignment
                // once HTML collapses whitespace.
                DoWrite("<div style=\"font-family: Courier New;\">&nbsp;============================================================================== <br />| HTTP Response Logger                                                         |<br />| It writes both to Sitecore log4net and to HttpResponse with immediate flush  |<br />&nbsp;==============================================================================</div>".Replace("  ", "&nbsp;&nbsp;"));
            }

            var color = "";
            // The level is trimmed first, so a padded "WARN " still matches; levels other than
            // WARN and ERROR keep an empty style.
            switch (level.Trim())
            {
                case "WARN":
                    color = "background: #FFFBE5; color: #70531C;";
                    break;
                case "ERROR":
                    color = "background: #FFF0F0; color: #FF0000;";
                    break;
            }

            const string scrollScript = "<script>window.scrollTo(0,document.body.scrollHeight);</script>";
            // CRLF is normalized before splitting so each line break becomes one <br />;
            // continuation lines are indented with &nbsp; and a pipe to line up under the message
            // column.
            var encodedMessage = HttpUtility.HtmlEncode(message)
                .Replace("\r\n", "\n")
                .Replace("\n", "<br />&nbsp;&nbsp;&nbsp;&nbsp;" + "&nbsp;&nbsp;&nbsp;&nbsp;" + "&nbsp;&nbsp;&nbsp;&nbsp;" + "&nbsp;&nbsp;&nbsp;&nbsp;" + "&nbsp;|&nbsp;");
            DoWrite($"<div style=\"font-family: Courier New;white-space: nowrap;{color}\">{DateTime.Now:hh:mm:ss} | {ReplaceSpaces(level)} | {encodedMessage} {scrollScript}</div>");
        }

        private string ReplaceSpaces(string level)
        {
            return level.Replace(" ", "&nbsp;");
        }
    }
}
