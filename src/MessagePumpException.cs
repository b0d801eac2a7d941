/*
 * Defines the exception type for message pump failures, with an Ignorable flag that only code in
 * this assembly can set.
 */
using System;

namespace Torritix.NamedPipeRPC
{
    public class MessagePumpException : ApplicationException
    {
        public bool Ignorable { get; internal set; }

        public MessagePumpException() : base() { }
        public MessagePumpException(string message) : base(message) { }
        public MessagePumpException(string message, Exception inner) : base(message, inner) { }
    }
}
