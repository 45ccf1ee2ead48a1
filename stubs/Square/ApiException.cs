// Stand-in for Square's .NET SDK (not the real SDK): the exception thrown when the in-memory Square service rejects a call.
using System;
using System.Collections.Generic;
using System.Linq;
using Square.Models;

namespace Square.Exceptions
{
    /// <summary>
    /// Thrown when the (in-memory) Square service rejects a request; carries the service's errors.
    /// </summary>
    public class ApiException : Exception
    {
        /// <summary>Creates the exception from the errors the service reported.</summary>
        public ApiException(params Error[] errors)
            : base(errors?.FirstOrDefault()?.Detail ?? errors?.FirstOrDefault()?.Code ?? "Square API error.")
        {
            Errors = new List<Error>(errors ?? Array.Empty<Error>());
        }

        /// <summary>The errors the service reported.</summary>
        public IList<Error> Errors { get; }
    }
}
