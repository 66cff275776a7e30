using Kamsar.WebConsole;
using System;
using System.Diagnostics;
using System.Linq;
using System.Web;

namespace Uniform.Sitecore.Tools
{
  /// <summary>
  /// Subclasses supply Write. Dispose writes the summary and then closes the response, so nothing
  /// logged after Dispose can reach the client.
  /// </summary>
  internal abstract class HttpResponseLogger : IDisposable
  {
    /// <summary>Gets the stopwatch.</summary>
    /// <value>The stopwatch.</value>
    public Stopwatch Timer { get; }

    /// <summary>
    /// Both counters are only changed through Interlocked, so log calls from several threads are
    /// all counted. Dispose reads them for the summary.
    /// </summary>
    private int Warnings;
    private int Errors;

    /// <summary>Gets the name of the job.</summary>
    /// <value>The name of the job.</value>
    private string JobName { get; }

    /// <summary>Gets the response.</summary>
    /// <value>The response.</value>
    protected HttpResponse Response { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="HttpResponseLogger" /> class.
    /// </summary>
    /// <param name="jobName">Name of the job used by logger.</param>
    /// <param name="response">The response.</param>
    /// <param name="timer">The stopwatch.</param>
    /// <exception cref="ArgumentNullException">jobName
    /// or
    /// response</exception>
    protected HttpResponseLogger(string jobName, HttpResponse response, Stopwatch timer)
    {
      JobName = jobName ?? throw new ArgumentNullException(nameof(jobName));
      Response = response ?? throw new ArgumentNullException(nameof(response));
      // The timer is not null-checked. Dispose reads Timer.Elapsed, so a null timer only fails at
      // the end of the job.
      Timer = timer;
    }

    /// <summary>Writes the specified html.</summary>
    /// <param name="html">The html.</param>
    protected virtual void DoWrite(string html)
    {
      // Flushing after every write sends each line to the client as it is produced, not when the
      // job ends.
      Response.Write(html);
      Flush();
    }

    /// <summary>Flushes this instance.</summary>
    public void Flush()
    {
      Response.Flush();
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    public void Dispose()
    {
      // The order matters: the summary lines are written first, then flushed, then the response is
      // closed.
      Info("Job is finished. Elapsed: " + Timer.Elapsed + "\r\n");
      
      if (Errors > 0)
      {
        // The message is built before Warn runs. The warning it raises is therefore not counted in
        // the totals it shows.
        var message =
          "REQUEST MAY HAVE BEEN UNSUCCESSFUL\r\n" +
          $"- REPORTED ERRORS: {Errors}\r\n";

        if (Warnings > 0)
        {
          message += $"- REPORTED WARNINGS: {Warnings}\r\n";
        }

        Warn(message);
      }
      else if(Warnings > 0)
      {
        var message =
          "ATTENTION MAY BE REQUIRED\r\n" +
          $"- REPORTED WARNINGS: {Warnings}\r\n";

        Warn(message);
      }
      Info("END OF RESPONSE.");
      Response.Flush();
      Response.Close();
    }

    /// <summary>Errors the specified message.</summary>
    /// <param name="message">The message.</param>
    /// <param name="owner">The owner.</param>
    internal void Error(string message, object owner = null)
    {
      System.Threading.Interlocked.Increment(ref Errors);
      global::Sitecore.Diagnostics.Log.Error("[" + JobName + "] " + message, owner ?? this);
      Write("ERROR", message);
    }

    /// <summary>Errors the specified ex.</summary>
    /// <param name="ex">The ex.</param>
    /// <param name="message">The message.</param>
    /// <param name="owner">The owner.</param>
    internal void Error(Exception ex, string message, object owner = null)
    {
      System.Threading.Interlocked.Increment(ref Errors);
      global::Sitecore.Diagnostics.Log.Error("[" + JobName + "] " + message, ex, owner ?? this);
      Write("ERROR", message + "\r\n\r\n" + PrintException(ex, "Exception") + "\r\n");
    }

    /// <summary>
    /// Prints the exception recursive using the exception and inner exceptions to 
    /// provide a clear error back to the calling process for handling.
    /// </summary>
    /// <param name="ex">The exception to print</param>
    /// <param name="errorPrefix">The error prefix that should be used when printing the error</param>
    /// <returns>The full exception message stack with headers</returns>
    /// <example>
    /// Exception: Sitecore.Data.SqlServer.SqlServerDataProvider+SqlException
    /// Message: Failed to save field ({0B565617-528D-4DA4-9D05-65BBA8CDAA00}
    /// | {2E7BAAF8-F2B2-4E9F-BC69-1FB68FFCF8AF})
    /// for item "Layoutvar".
    /// </example>
    private string PrintException(Exception ex, string errorPrefix = "Exception")
    {
      // This ends the recursion at the innermost exception. With a null ex, Error(ex, message)
      // writes only the message and the blank lines.
      if (ex == null)
      {
        return "";
      }

      // Each inner exception follows its outer one, behind a line of '=' and the "Inner Exception"
      // prefix.
      return errorPrefix + ": " + ex.GetType() + "\r\n" +
             "Message: " + ex.Message + "\r\n" +
             ex.StackTrace + PrintException(ex.InnerException, "\r\n\r\n============================================================\r\n\r\nInner Exception");
    }

    /// <summary>Warns the specified message.</summary>
    /// <param name="message">The message.</param>
    /// <param name="owner">The owner.</param>
    internal void Warn(string message, object owner = null)
    {
      System.Threading.Interlocked.Increment(ref Warnings);
      global::Sitecore.Diagnostics.Log.Warn("[" + JobName + "] " + message, owner ?? this);
      Write("WARN ", message);
    }

    /// <summary>Infoes the specified message.</summary>
    /// <param name="message">The message.</param>
    /// <param name="owner">The owner.</param>
    internal void Info(string message, object owner = null)
    {
      global::Sitecore.Diagnostics.Log.Info("[" + JobName + "] " + message, owner ?? this);
      Write("INFO ", message);
    }

    /// <summary>Writes a debug message
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="owner">The owner.</param>
    internal void Debug(string message, object owner = null)
    {
      global::Sitecore.Diagnostics.Log.Debug("[" + JobName + "] " + message, owner ?? this);
      Write("DEBUG", message);
    }

    /// <summary>Writes the specified level.</summary>
    /// <param name="level">The level.</param>
    /// <param name="message">The message.</param>
    internal abstract void Write(string level, string message);

    /// <summary>Creates the specified job name.</summary>
    /// <param name="jobName">Name of the job.</param>
    /// <param name="context">The context.</param>
    /// <param name="timer">The stopwatch.</param>
    /// <returns>HttpResponseLogger</returns>
    internal static HttpResponseLogger Create(string jobName, HttpContext context, Stopwatch timer)
    {
      // "!= false" makes plain text the default when Request or AcceptTypes is null. HTML is
      // chosen only when Accept types are present and none equals "text/plain", ignoring case. An
      // entry that carries parameters does not match.
      if (context.Request?.AcceptTypes?.Any(x => string.Equals("text/plain", x, StringComparison.OrdinalIgnoreCase)) != false)
      {
        return new PlainTextResponseLogger(jobName, context.Response, timer);
      }

      return new HtmlResponseLogger(jobName, context.Response, timer);
    }
  }
}
