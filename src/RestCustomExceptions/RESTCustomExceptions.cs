/*
 * Declares two exception types adding nothing beyond Exception's message and inner exception; each
 * exposes the standard three constructors.
 */
using System;

namespace Torritix.Services.PHome.Connectors.RestCustomExceptions
{
    public class CredentialsNotProvidedException : Exception
    {
        public CredentialsNotProvidedException() { }

        public CredentialsNotProvidedException(string message)
            : base(message) { }

        public CredentialsNotProvidedException(string message, Exception inner)
            : base(message, inner) { }

    }

    /// <summary>
    /// Default internal access, so code outside this assembly can only catch it as Exception.
    /// </summary>
    class RestResponseNotWellFormedException : Exception
    {
        public RestResponseNotWellFormedException() { }

        public RestResponseNotWellFormedException(string message)
            : base(message) { }

        public RestResponseNotWellFormedException(string message, Exception inner)
            : base(message, inner) { }
    }
}
