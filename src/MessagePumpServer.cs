/*
 * Runs the receiving end of an RPC channel over standard streams, a loopback TCP port or a named
 * pipe. One background thread reads length-prefixed serialized requests and runs each one on the
 * thread pool. A second background thread writes the responses back. The two threads share a
 * response queue, which is also the monitor used for signalling between the threads that queue
 * responses and the writer. A non-positive length, or an IOException while waiting for a later
 * message, exits the process with code 0; other errors are logged and exit with code 1.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.Remoting.Messaging;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Permissions;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.Security.Principal;

namespace Torritix.NamedPipeRPC
{
    public class MessagePumpServer
    {
        private BinaryReader inputStream;
        private BinaryWriter outputStream;

        /// <summary>
        /// This is static so that request and response deserialization can log through Log. Once it
        /// is set, it also marks that a server already exists in this process.
        /// </summary>
        private static MessagePumpLog log;
        public static MessagePumpLog Log
        {
            get { return log; }
        }

        private Queue<MessageResponse> queue = new Queue<MessageResponse>();
        public MessagePumpServer(string pipeName, bool enableLog)
        {
            // The check runs before anything else, so a second construction throws without
            // touching the existing log or streams.
            if (log != null)
                throw new Exception("Internal Error. You should only have one message pump server per process.");

            log = new MessagePumpLog(Assembly.GetEntryAssembly().GetName().Name, enableLog);

            // The pipe name selects the transport: "-" uses this process's standard streams, a
            // string that parses as an integer is a loopback TCP port, and anything else is a
            // named pipe path.
            if (pipeName == "-")
            {
                outputStream = new BinaryWriter(Console.OpenStandardOutput());
                inputStream = new BinaryReader(Console.OpenStandardInput());
                // Console output is redirected to standard error so that stray Console.Write calls
                // cannot corrupt the binary frames sent on standard output.
                Console.SetOut(Console.Error);
            }
            else
            {
                int port;
                if (int.TryParse(pipeName, out port))
                {
                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    IPEndPoint endPoint = new IPEndPoint(IPAddress.Loopback, port);
                    socket.Connect(endPoint);

                    // The reader and writer share one network stream; reads happen on the input
                    // thread and writes on the output thread.
                    NetworkStream ns = new NetworkStream(socket);
                    inputStream = new BinaryReader(ns);
                    outputStream = new BinaryWriter(ns);
                }
                else
                {
                    Stream pipe = NamePipeTools.ConnectPipe(pipeName);
                    log.WriteLog("Connected to pipe");
                    inputStream = new BinaryReader(pipe);
                    outputStream = new BinaryWriter(pipe);
                }
            }
            // Both threads start only after the streams are assigned, because each thread uses its
            // stream immediately.
            StartThread(new ThreadStart(InputStreamThread));
            StartThread(new ThreadStart(OutputStreamThread));
        }

        internal static void StartThread(ThreadStart start)
        {
            // Background threads do not keep the process alive, so shutdown runs through the
            // Environment.Exit calls in the thread loops.
            Thread newThread = new Thread(start);
            newThread.IsBackground = true;
            newThread.Start();
        }

        /// <summary>
        /// Holds the queue lock for the thread's whole life and releases it only inside
        /// Monitor.Wait. QueueResponse therefore blocks while a frame is being written, and each
        /// pulse wakes this thread to drain the queue.
        /// </summary>
        private void OutputStreamThread()
        {
            lock (queue)
            {
                try
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    while (true)
                    {
                        if (queue.Count == 0)
                        {
                            log.WriteLog("Waiting for output");
                            Monitor.Wait(queue);
                            // Waking with an empty queue is treated as a shutdown signal, which is
                            // what the PulseAll calls on the exit paths produce.
                            if (queue.Count == 0)
                            {
                                log.WriteLog("Done waiting for output");
                                break;
                            }
                        }
                        MessageResponse response = queue.Dequeue();
                        log.WriteLog("Sending message ID: {0}", response.MessageId);

                        // Each response is framed as a 4-byte length followed by the
                        // BinaryFormatter payload, matching what the input side reads. For
                        // example, a 300-byte payload is sent as the int 300 in 4 little-endian
                        // bytes, then the 300 bytes.
                        MemoryStream stream = new MemoryStream();
                        formatter.Serialize(stream, response);

                        MemoryStream prefixStream = new MemoryStream();
                        BinaryWriter prefixWriter = new BinaryWriter(prefixStream);
                        prefixWriter.Write((int)stream.Length);
                        outputStream.Write(prefixStream.ToArray(), 0, (int)prefixStream.Length);
                        outputStream.Write(stream.ToArray(), 0, (int)stream.Length);
                        // Flushing after every frame sends each response without waiting for later
                        // ones.
                        outputStream.Flush();
                    }
                }
                catch (Exception e)
                {
                    // Logs the exception and each inner exception in turn, then exits with code 1.
                    do
                    {
                        log.WriteLog("{0}: {1}", e.GetType().Name, e.Message);
                        log.WriteLog(e.StackTrace);
                        e = e.InnerException;
                    }
                    while (e != null);
                    // The queue lock is already held here, so this nested lock re-enters it.
                    lock (queue)
                        Monitor.PulseAll(queue);
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Hands each decoded request to the thread pool so that a slow call does not block
        /// reading. Responses can therefore be queued in a different order from the requests, and
        /// they are matched by message ID.
        /// </summary>
        private void InputStreamThread()
        {
            try
            {
                log.WriteLog("Waiting for input");
                int cbytes = inputStream.ReadInt32();
                while (cbytes > 0)
                {
                    log.WriteLog("Received message of length {0}", cbytes);
                    // ReadBytes returns fewer bytes than requested if the stream ends early; the
                    // short buffer then fails in Deserialize and is handled by the outer catch.
                    MemoryStream stream = new MemoryStream(inputStream.ReadBytes(cbytes));
                    stream.Seek(0, SeekOrigin.Begin);

                    BinaryFormatter formatter = new BinaryFormatter();
                    // Deserializing runs MessageRequest's serialization constructor, which loads
                    // the hinted assemblies and stores any decoding failure in the request instead
                    // of throwing.
                    MessageRequest request = (MessageRequest)formatter.Deserialize(stream);
                    log.WriteLog("Received message ID: {0}", request.MessageId);
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessRequest), request);
                    try
                    {
                        log.WriteLog("Waiting for more input");
                        // An IOException here, such as the peer closing the stream, is handled
                        // like a zero length and leads to the exit with code 0 below.
                        cbytes = inputStream.ReadInt32();
                    }
                    catch (System.IO.IOException)
                    {
                        break;
                    }
                }
                log.WriteLog("Received 0 length message, shutting down gracefully");
                // The pulse wakes the output thread so it can stop, although the process exits
                // right after.
                lock (queue)
                    Monitor.PulseAll(queue);
                Environment.Exit(0);
            }
            catch (Exception e)
            {
                do
                {
                    log.WriteLog("{0}: {1}", e.GetType().Name, e.Message);
                    log.WriteLog(e.StackTrace);
                    e = e.InnerException;
                }
                while (e != null);
                lock (queue)
                    Monitor.PulseAll(queue);
                Environment.Exit(1);
            }
        }

        private void ProcessRequest(object state)
        {
            ExecuteMessage((MessageRequest)state);
        }

        /// <summary>
        /// Runs on a pool thread. Every outcome, success or failure, is queued as a response that
        /// carries the request's message ID, so every request gets an answer.
        /// </summary>
        internal void ExecuteMessage(MessageRequest request)
        {
            try
            {
                log.WriteLog("Executing {0}: {1}", request.MessageId, request.MethodName);
                MessageResponse response = request.Invoke();
                QueueResponse(response);
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions thrown by the target method in
                // TargetInvocationException; unwrapping it sends the caller the method's own
                // exception.
                if (e is TargetInvocationException && e.InnerException != null)
                    QueueResponse(new MessageResponse(request, e.InnerException));
                else
                    QueueResponse(new MessageResponse(request, e));
            }
        }

        /// <summary>
        /// PulseAll wakes the output thread waiting on the queue. If the writer is busy sending a
        /// frame, the lock blocks this call until the writer waits again.
        /// </summary>
        private void QueueResponse(MessageResponse response)
        {
            lock (queue)
            {
                log.WriteLog("Queuing response: {0}", response.MessageId);
                queue.Enqueue(response);
                Monitor.PulseAll(queue);
            }
        }
    }
}
