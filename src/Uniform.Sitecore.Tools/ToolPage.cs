using Sitecore.Configuration;
using Sitecore.Diagnostics;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Security;
using System.Web.UI;

namespace Uniform.Sitecore.Tools
{
  /// <summary>
  /// Tool Page
  /// </summary>
  public abstract class ToolPage : Page
  {
    /// <summary>Gets the token.</summary>
    /// <value>The token.</value>
    private static string SecurityToken { get; } = GetToken();

    /// <summary>
    /// Gets the name of the logger.
    /// </summary>
    /// <value>The name of the logger.</value>
    protected abstract string LoggerName { get; }

    /// <summary>Gets the name of the operation.</summary>
    /// <value>The name of the operation.</value>
    protected abstract string OperationName { get; }

    private const string ApiTokenKey = "Uniform.API.Token";

    /// <summary>Executes the specified logger.</summary>
    /// <param name="logger">The logger.</param>
    /// <param name="timer">The stopwatch.</param>
    internal abstract void Execute(HttpResponseLogger logger, Stopwatch timer);

    /// <summary>Handles the Load event of the Page control.</summary>
    /// <param name="sender">An <see cref="T:System.Object"></see> that contains the event data.</param>
    /// <param name="e">An <see cref="T:System.EventArgs"></see> object that contains the event data.</param>
    public void Page_Load(object sender, EventArgs e)
    {
      var timer = Stopwatch.StartNew();
      // The logger is created outside the try so even token failures are written to it.
      using (var logger = HttpResponseLogger.Create(LoggerName, Context, timer))
      {
        try
        {
          // The token is checked before anything runs; a rejection is caught below and logged as a
          // failure.
          VerifySecurityToken(Request.QueryString);

          logger.Info(OperationName + "...", this);
          Execute(logger, timer);
          logger.Info(OperationName + " has been completed.\r\n", this);
        }
        catch (UnsuccessfulRequestException)
        {
          // don't log this
        }
        catch (Exception ex)
        {
          logger.Error(ex, OperationName + " has failed.");
        }
      }
    }
    
    /// <summary>Gets the param.</summary>
    /// <param name="key">The key.</param>
    /// <returns></returns>
    protected string GetParam(string key)
    {
      var s = Request.QueryString[key];
      if (string.IsNullOrWhiteSpace(s))
      {
        // A blank value counts as missing. The key is passed as the parameter name.
        throw new ArgumentNullException(key);
      }

      return s;
    }

    /// <summary>Gets the token.</summary>
    /// <returns></returns>
    private static string GetToken()
    {
      // Sources are checked in order: the Sitecore setting, then the connection string, then the
      // environment variable. The first non-blank value wins. The result is cached once per app
      // domain, so later changes need a restart.
      var value = "";
      // check sitecore settings
      value = Settings.GetSetting(ApiTokenKey, "");
      if (!string.IsNullOrWhiteSpace(value))
      {
        return value;
      }

      // check configuration settings
      value = ConfigurationManager.ConnectionStrings[ApiTokenKey]?.ConnectionString;
      if (!string.IsNullOrWhiteSpace(value))
      {
        return value;
      }

      // check environment
      value = System.Environment.GetEnvironmentVariable("UNIFORM_API_TOKEN");
      if (!string.IsNullOrWhiteSpace(value))
      {
        return value;
      }

      // With no token in any source, every request fails verification.
      return null;
    }

    /// <summary>
    /// Verify that the security token is configured and correct
    /// </summary>
    /// <param name="queryString">The query string.</param>
    /// <returns>True when the token is configured and matches.</returns>
    /// <exception cref="SecurityException">The security &quot;token&quot; query string parameter is missing or invalid</exception>
    private static bool VerifySecurityToken(NameValueCollection queryString)
    {
      // An unset or blank token rejects every request; without this check a missing "token"
      // parameter (null) would match a null token and pass.
      if (string.IsNullOrWhiteSpace(SecurityToken) || queryString["token"] != SecurityToken)
      {
        throw new SecurityException("The security \"token\" query string parameter is missing or invalid");
      }

      return true;
    }
  }
}
