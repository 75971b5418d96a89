/*
 * Exception type with the three standard constructors (none, a message, a message plus inner
 * exception), each passing its arguments to Exception.
 */
using System;

namespace ZenveRia.Core.Data.Exceptions
{
    public class CustomerExistsException : Exception
    {
        public CustomerExistsException()
        { }

        public CustomerExistsException(string message)
            : base(message)
        { }

        public CustomerExistsException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
