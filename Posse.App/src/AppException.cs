using System;

namespace Posse.App
{
    /// <summary>
    /// An error meant for the user: Code goes to the page as error.code, the message is shown as is.
    /// </summary>
    public sealed class AppException : Exception
    {
        public string Code { get; }

        public AppException(string code, string message) : base(message)
        {
            Code = code;
        }
    }
}
