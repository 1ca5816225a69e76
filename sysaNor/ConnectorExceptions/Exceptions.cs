/*
 * Declares two internal exception types. Each one offers a default message, a custom message, and
 * a message with an inner exception.
 */
using System;

namespace ConnectorExceptions
{
    /// <summary>
    /// MessageServer raises this when a reply is missing, malformed or does not match its request.
    /// </summary>
    class InvalidServerResponse : System.Exception
    {
        public InvalidServerResponse() : base("Invalid server response") { }
        public InvalidServerResponse(String strText) : base(strText) { }
        public InvalidServerResponse(String strText, System.Exception inner) : base(strText, inner) { }
    }

    class SystemParameterNotFound : System.Exception
    {
        public SystemParameterNotFound() : base("System Parameter not found") { }
        public SystemParameterNotFound(String strText) : base(strText) { }
        public SystemParameterNotFound(String strText, System.Exception inner) : base(strText, inner) { }
    }
}
