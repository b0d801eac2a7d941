/*
 * Carries one remote method call: a message ID, the target object (or the Type for a static
 * method), the method name and the arguments. Serialization encodes the target and each argument
 * as a separate BinaryFormatter blob, along with the file paths of non-GAC assemblies defining
 * their types. Deserialization loads those assemblies first and decodes each blob against them
 * through a custom binder and an AssemblyResolve handler. Decoding failures are stored and
 * returned from Invoke as an error response rather than thrown. The class also implements
 * IAsyncResult, which completes when AssignResponse supplies the response.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;

namespace Torritix.NamedPipeRPC
{
    [Serializable]
    class MessageRequest : ISerializable, IAsyncResult
    {
        /// <summary>
        /// Resolves serialized type names only against the supplied assemblies, matching on the
        /// full assembly name, and returns null when no assembly matches.
        /// </summary>
        internal class MessageRequestBinder : SerializationBinder
        {
            List<Assembly> assemblies;
 
            public MessageRequestBinder(List<Assembly> assemblies)
            {
                this.assemblies = assemblies;
            }

            public override Type BindToType(
                    string assemblyName, string typeName)
            {
                foreach (Assembly assembly in this.assemblies)
                {
                    if (assemblyName == assembly.FullName)
                    {
                        return assembly.GetType(typeName);
                    }
                }
                return null;
            }
        }
  
        int messageID;
        object instance;
        object[] parameters;
        string methodName;
        /// <summary>
        /// Set by the deserialization constructor when decoding fails; Invoke then returns this
        /// exception instead of calling the method.
        /// </summary>
        Exception deserializationException;

        MessageResponse response;

        /// <summary>
        /// Message IDs come from a process-wide counter updated under this lock, so each request
        /// built in one process gets a distinct ID, starting at 1.
        /// </summary>
        static object messageIDSeedLock = new object();
        static int messageIDSeed = 0;

        /// <summary>
        /// Created lazily by AsyncWaitHandle and signalled by AssignResponse.
        /// </summary>
        ManualResetEvent waitHandle;

        internal int MessageId
        {
            get { return messageID; }
        }
        internal object Instance
        {
            get { return instance; }
        }
        internal object[] Parameters
        {
            get { return parameters; }
        }
        internal string MethodName
        {
            get { return methodName; }
        }

        /// <summary>
        /// For an instance target, looks up an instance method by name, walking up the base types
        /// until one declares it. For a Type target, looks up a static method and invokes it with a
        /// null target. Lookup is by name only, so overloads sharing a name raise an ambiguity
        /// exception, which ExecuteMessage turns into an error response.
        /// </summary>
        internal MessageResponse Invoke()
        {
            if (deserializationException != null)
                return new MessageResponse(this, deserializationException);
            
            Type type = instance as Type;
            object invokeInstance = instance;
            MethodInfo info;

            if (type == null)
            {
                type= instance.GetType();
                info = type.GetMethod(methodName, 
                    BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                // The loop finds methods the first lookup misses, such as private methods declared
                // on a base type, because the non-public flag only finds private methods declared
                // on the searched type itself.
                while (info == null)
                {
                    type = type.BaseType;
                    info = type.GetMethod(methodName,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                }
            }
            else
            {
                invokeInstance = null;
                info = type.GetMethod(methodName,
                    BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            }

            object returnValue = info.Invoke(invokeInstance, parameters);

            return new MessageResponse(this, returnValue);
        }

        /// <summary>
        /// A delegate with no target is a static method, so its ReflectedType is stored as the
        /// instance, and Invoke treats that Type as the sign of a static call.
        /// </summary>
        public MessageRequest(Delegate method, object[] parameters)
        {
            lock (messageIDSeedLock)
                this.messageID = ++messageIDSeed;

            this.methodName = method.Method.Name;
            this.instance = method.Target;
            if (this.instance == null)
                this.instance = method.Method.ReflectedType;
            this.parameters = parameters;
        }

        /// <summary>
        /// Reads the keys written by GetObjectData: "i" is the ID, "n" the method name, "h" the
        /// assembly paths, "c" the target and "p" the arguments.
        /// </summary>
        public MessageRequest(SerializationInfo info, StreamingContext context)
        {
            messageID = info.GetInt32("i");
            methodName = info.GetString("n");
            try
            {
                List<Assembly> availableAssemblies = new List<Assembly>();
                foreach (string assemblyLocation in (string[])info.GetValue("h", typeof(string[])))
                {
                    AssemblyName name = AssemblyName.GetAssemblyName(assemblyLocation);
                    // An assembly whose name carries no key pair is loaded from its path; any
                    // other assembly is loaded by name.
                    if (name.KeyPair == null)
                        availableAssemblies.Add(Assembly.LoadFrom(assemblyLocation));
                    else
                        availableAssemblies.Add(Assembly.Load(name));
                }

                MessagePumpServer.Log.WriteLog("Constructing instance");
                // A null target blob decodes to null.
                instance = DecodeObject((byte[]) info.GetValue("c", typeof(byte[])), availableAssemblies);

                List<object> parameters = new List<object>();

                MessagePumpServer.Log.WriteLog("Constructing parameters");
                foreach (byte[] parameterBytes in (byte[][]) info.GetValue("p", typeof(byte[][])))
                {
                    parameters.Add(DecodeObject(parameterBytes, availableAssemblies));
                }

                this.parameters = parameters.ToArray();
            }
            catch (Exception exc)
            {
                MessagePumpServer.Log.WriteLog("Deserialization Exception");
                Exception e = exc;
                do
                {
                    MessagePumpServer.Log.WriteLog("{0}: {1}", e.GetType().Name, e.Message);
                    MessagePumpServer.Log.WriteLog(e.StackTrace);
                    e = e.InnerException;
                }
                while (e != null);
                // Because messageID and methodName were read before the try, the stored exception
                // still reaches Invoke and is answered under the right ID.
                deserializationException = exc;
            }
        }

        /// <summary>
        /// Null bytes, which are written for a null value, return null. Besides the binder, an
        /// AssemblyResolve handler maps requested assembly names to the loaded list for loads
        /// triggered during deserialization. The handler is attached only for this call and removed
        /// in finally, so handlers do not pile up across calls.
        /// </summary>
        internal static object DecodeObject(byte[] bytes, List<Assembly> assemblies)
        {
            if (bytes == null)
                return null;
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            binaryFormatter.Binder = new MessageRequestBinder(assemblies);
            ResolveEventHandler resolveHandler = delegate(object sender, ResolveEventArgs args)
                {
                    foreach (Assembly assembly in assemblies)
                    {
                        if (args.Name == assembly.FullName)
                            return assembly;
                    }
                    return null; 
                }; 
            AppDomain.CurrentDomain.AssemblyResolve += resolveHandler; 
            try 
            { 
                return binaryFormatter.Deserialize(new MemoryStream(bytes));
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= resolveHandler; 
            }
        }

        /// <summary>
        /// Writes each value as its own byte array, so the outer formatter carries only bytes,
        /// strings and an int, and collects assembly hints from every encoded object. A null
        /// parameters array is sent as an empty array and arrives as zero arguments.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            List<string> hints = new List<string>();
            info.AddValue("i", messageID);
            info.AddValue("c", EncodeObject(instance, hints));
            List<byte[]> parameters = new List<byte[]>();
            if (this.parameters != null)
            {
                foreach (object obj in this.parameters)
                {
                    parameters.Add(EncodeObject(obj, hints));
                }
            }
            info.AddValue("p", parameters.ToArray());
            info.AddValue("h", hints.ToArray());
            info.AddValue("n", methodName);
        }

        /// <summary>
        /// Serializes with full assembly names so the reader's binder can match them against
        /// FullName. The hint is the location of the assembly that defines obj's type, or the Type
        /// itself when obj is a Type. Only that top-level assembly is recorded, not the assemblies
        /// of types it references; GAC assemblies get no hint, and each path is added once.
        /// </summary>
        internal static byte[] EncodeObject(object obj, List<string> hints)
        {
            if (obj == null)
                return null;
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            binaryFormatter.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Full;
            binaryFormatter.Serialize(stream, obj);
            Type type = obj as System.Type;
            if (type == null)
                type = obj.GetType();
            if (!type.Assembly.GlobalAssemblyCache)
            {
                string hint = type.Assembly.Location;
                if (!hints.Contains(hint))
                    hints.Add(hint);
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Stores the response and signals the wait handle if one was already handed out. The lock
        /// pairs with AsyncWaitHandle, so a handle created at the same time starts in the right
        /// state.
        /// </summary>
        internal void AssignResponse(MessageResponse messageResponse)
        {
            lock (this)
            {
                this.response = messageResponse;
                if (this.waitHandle != null)
                    this.waitHandle.Set();
            }
        }

        bool IAsyncResult.IsCompleted
        {
            get { lock (this) return response != null; }
        }

        System.Threading.WaitHandle IAsyncResult.AsyncWaitHandle
        {
            get
            {
                lock (this)
                {
                    // A handle created after the response has arrived starts signalled, so a late
                    // waiter does not block.
                    if (waitHandle == null)
                        waitHandle = new ManualResetEvent(response != null);
                    return waitHandle;
                }
            }
        }

        /// <summary>
        /// Returns the call's result once a response exists, rethrowing the remote exception if
        /// there is one, and returns null before completion.
        /// </summary>
        object IAsyncResult.AsyncState
        {
            get {
                if (response != null) 
                {
                    if (response.Exception != null) 
                    {
                        throw response.Exception; 
                    }
                    return response.Response;
                }
                return null;
            }
        }

        bool IAsyncResult.CompletedSynchronously
        {
            get { return false; }
        }
    }
}
