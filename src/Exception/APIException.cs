/*
 * Exception carrying an API error code; the message property repeats the text also passed to the
 * base Message.
 */
using System;

namespace JalvaRo.Exceptions
{
    public class APIException : System.Exception
    {
        public string Code { get; set; }

        public string message { get; set; }
        public APIException(string code, string message) : base(message)
        {
            this.Code = code;
            this.message = message;
        }
    }
}
