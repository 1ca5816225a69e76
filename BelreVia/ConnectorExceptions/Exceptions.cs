/*
 * Defines the two exception types the connector code throws, each with a default message, a custom
 * message, or a message plus an inner exception.
 */
using System;

namespace ConnectorExceptions
{
    /// <summary>
    /// MessageServer raises this for rejected or unreadable replies.
    /// </summary>
    class InvalidServerResponse : Exception
        {
            public InvalidServerResponse()
                : base("Invalid server response")
            { }
            
            public InvalidServerResponse(string strText)
                : base(strText)
            { }
            
            public InvalidServerResponse(string strText, Exception inner)
                : base(strText, inner) { }
        }

    class SystemParameterNotFound : Exception
    {
        public SystemParameterNotFound()
            : base("System Parameter not found")
        { }

        public SystemParameterNotFound(string strText)
            : base(strText)
        { }

        public SystemParameterNotFound(string strText, Exception inner)
            : base(strText, inner) { }
    }            

}
