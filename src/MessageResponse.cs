/*
 * Carries the result or exception of one call back under the request's ID, using MessageRequest's
 * encoding: each value becomes its own BinaryFormatter blob plus assembly path hints. An exception
 * whose type, or any inner exception's type, is not serializable is rebuilt as a chain of plain
 * Exception objects with the same messages. When reading, any decoding failure becomes the
 * response's exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Torritix.NamedPipeRPC
{
    [Serializable]
    class MessageResponse : ISerializable
    {
        int messageID;
        object response;
        Exception exception;

        internal int MessageId { get { return messageID; } }
        public Object Response { get { return response; } }
        public Exception Exception { get { return exception; } }

        internal MessageResponse(MessageRequest request, Exception exception)
        {
            this.messageID = request.MessageId;
            this.exception = CreateSerializableException(exception);
        }

        /// <summary>
        /// For example, a serializable exception wrapping a non-serializable inner one fails the
        /// check, so both become plain Exception objects that keep their messages but lose their
        /// original types and stack traces.
        /// </summary>
        private static Exception CreateSerializableException(Exception exc)
        {
            if (!exc.GetType().IsSerializable ||
                !InnerSerializable(exc.InnerException))
            {
                return new Exception(exc.Message,
                    exc.InnerException == null ? null : CreateSerializableException(exc.InnerException));
            }
            return exc;
        }

        /// <summary>
        /// Returns true for null; otherwise returns true only if this exception and every exception
        /// below it are of serializable types.
        /// </summary>
        private static bool InnerSerializable(Exception exc)
        {
            if (exc == null)
                return true;
            if (!InnerSerializable(exc.InnerException))
                return false;
            return exc.GetType().IsSerializable;
        }

        internal MessageResponse(MessageRequest request, object response)
        {
            this.messageID = request.MessageId;
            this.response = response;
        }

        public MessageResponse(SerializationInfo info, StreamingContext context)
        {
            messageID = info.GetInt32("i");
            try
            {
                List<Assembly> availableAssemblies = new List<Assembly>();
                foreach (string assemblyLocation in (string[])info.GetValue("h", typeof(string[])))
                {
                    AssemblyName name = AssemblyName.GetAssemblyName(assemblyLocation);
                    if (name.KeyPair == null)
                        availableAssemblies.Add(Assembly.LoadFrom(assemblyLocation));
                    else
                        availableAssemblies.Add(Assembly.Load(name));
                }
                // Entries are scanned by name because "r" and "e" are written only when their
                // values are non-null; a missing entry leaves the field null.
                foreach (SerializationEntry entry in info)
                {
                    if (entry.Name == "r")
                    {
                        response = MessageRequest.DecodeObject((byte[])entry.Value, availableAssemblies);
                    }
                    else if (entry.Name == "e")
                    {
                        exception = (Exception)MessageRequest.DecodeObject((byte[])entry.Value, availableAssemblies);
                    }
                }
            }
            catch (Exception exc)
            {
                // The message ID was read before the try, so a decoding failure still reaches the
                // caller as an error for the right request.
                exception = exc;
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            List<string> hints = new List<string>();
            info.AddValue("i", messageID);
            if (response != null)
                info.AddValue("r", MessageRequest.EncodeObject(response, hints));
            if (exception != null)
                info.AddValue("e", MessageRequest.EncodeObject(exception, hints));
            info.AddValue("h", hints.ToArray());
        }
    }
}
