/*
 * Defines an internal exception type that carries only a text message.
 */
using System;

namespace CloudSignerNg.Exceptions
{
  class CloudSignerException : ApplicationException
  {
    /// <summary>
    /// Passes the message unchanged to the ApplicationException base constructor.
    /// </summary>
    public CloudSignerException(string msg) : base(msg)
    { }
  }
}
