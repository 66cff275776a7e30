using System;

namespace Uniform.Sitecore.Tools
{
  /// <summary>Unsuccessful request exception.
  /// Don't log this.</summary>
  /// <seealso cref="System.Exception" />
  internal class UnsuccessfulRequestException : Exception
  {
    /// <summary>Initializes a new instance of the <see cref="UnsuccessfulRequestException"/> class.</summary>
    public UnsuccessfulRequestException()
    {
    }
  }
}
