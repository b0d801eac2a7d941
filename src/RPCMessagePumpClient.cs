/*
 * Starts a helper process on demand and exchanges serialized request and response messages with it
 * over a loopback TCP socket, a named pipe, or the helper's redirected standard streams.
 * EnqueueRequest launches and connects the helper whenever none is running, then starts one writer
 * thread that drains outputQueue and one reader thread that stores replies in pendingResponses by
 * message id. Callers block in DequeueResponse, or a background thread does it for BeginInvoke,
 * until their id appears or a -1 sentinel signals that the helper is gone. Each frame is a 4-byte
 * length followed by a BinaryFormatter body, and a zero length asks the helper to disconnect. When
 * the last pending reply arrives, an optional one-shot timer shuts the helper down after
 * IdleTimeout milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
using System.Security.Permissions;

namespace Torritix.NamedPipeRPC
{
    /*
     * This is a simple RPC backend that uses TCP sockets, named pipes or standard input/output to communicate.
     * It listens on a local ephemeral port/unique named pipe and waits for the helper process to start up.
     * Once it has a stream connection, it sends serialized requests and reads back serialized responses.
     */

    public enum MessagePumpTransport
    {
        /// <summary>
        /// Socket and NamedPipe both hand the helper an endpoint name as its argument; any other
        /// value takes the default branch and talks over the helper's redirected stdin and stdout.
        /// </summary>
        Socket, NamedPipe, StandardInputOutput
    }

    public class MessagePumpClient
    {
        /// <summary>
        /// Executable started for each launch; it is used as ProcessStartInfo.FileName, relative to
        /// this assembly's directory.
        /// </summary>
        string processName;
        /// <summary>
        /// Helper currently in use, or null when none is running; stream threads capture it at
        /// start and compare against it to tell whether they have been superseded.
        /// </summary>
        Process otherProcess;
        /// <summary>
        /// waitingDequeue counts callers blocked in DequeueResponse; pendingMessages counts
        /// requests enqueued whose response has not been saved; both are only changed under the
        /// pendingResponses lock.
        /// </summary>
        int waitingDequeue, pendingMessages;
        /// <summary>
        /// idleTimeout is in milliseconds and values of zero or less disable idle shutdown;
        /// startCounter is incremented per named-pipe launch so each pipe name differs within this
        /// process.
        /// </summary>
        int idleTimeout, startCounter;
        bool enableLogging;
        MessagePumpTransport transport;

        /// <summary>
        /// Requests waiting for the writer thread; its monitor also carries the wakeups from
        /// EnqueueRequest and ShutdownProcess.
        /// </summary>
        Queue<MessageRequest> outputQueue = new Queue<MessageRequest>();

        public MessagePumpClient(string processName, MessagePumpTransport transport, bool enableLogging)
        {
            this.processName = processName;
            this.transport = transport;
            this.enableLogging = enableLogging;
            this.log = new MessagePumpLog(processName, enableLogging);
        }

        /// <summary>
        /// Only read when the pending count falls to zero in SaveResponse, so a change takes effect
        /// at the next idle period.
        /// </summary>
        public int IdleTimeout
        {
            get { return idleTimeout; }
            set { idleTimeout = value; }
        }

        /// <summary>
        /// Saved responses keyed by MessageId; a -1 key with a null value is the sentinel that
        /// releases every waiter.
        /// </summary>
        Dictionary<int, MessageResponse> pendingResponses = new Dictionary<int, MessageResponse>();
        /// <summary>
        /// Inserts the sentinel, wakes all waiters, then waits until each has seen it and left,
        /// because each waiter that finds null pulses back; e.g. with two callers blocked,
        /// waitingDequeue goes 2 to 0 before the sentinel is removed and the count reset.
        /// </summary>
        void CancelAllPendingRequests()
        {
            lock (pendingResponses)
            {
                pendingResponses.Add( -1, null );
                Monitor.PulseAll( pendingResponses );
                while (waitingDequeue > 0)
                {
					Monitor.Wait( pendingResponses );
                }
                pendingResponses.Remove( -1 );
                pendingMessages = 0;
            }

        }

        /// <summary>
        /// Lock object that guards otherProcess and timeoutTimer; it is taken around every launch,
        /// replacement and shutdown of the helper.
        /// </summary>
        object otherProcessRunning = new object();
        /// <summary>
        /// Ensures a connected helper exists, then counts the request as pending and queues it for
        /// the writer thread.
        /// </summary>
        internal void EnqueueRequest(MessageRequest request)
        {
            lock (otherProcessRunning)
            {
                // Before starting a new helper, callers still waiting on the old one are failed,
                // since their replies can no longer arrive.
                if (otherProcess == null || otherProcess.HasExited)
                {
                    CancelAllPendingRequests();

                    switch(transport)
                    {
                        case MessagePumpTransport.Socket:
                        case MessagePumpTransport.NamedPipe:
                            Stream stream = null;

                            if (transport == MessagePumpTransport.Socket)
                            {
                                //Start accepting connections on an ephemeral port
                                Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                                // Port 0 lets the system pick a free port, which is then passed to
                                // the helper on its command line.
                                IPEndPoint bindPoint = new IPEndPoint(IPAddress.Loopback, 0);
                                listener.Bind(bindPoint);
                                listener.Listen(5);


                                try
                                {
                                    //Spin up the helper process
                                    //Wait a few seconds to connect.
                                    otherProcess = Process.Start(CreateProcessStart(processName, ((IPEndPoint)listener.LocalEndPoint).Port.ToString()));
                                    // The helper's stdin is closed here because all traffic goes
                                    // over the socket.
                                    otherProcess.StandardInput.Close();
                                }
                                catch (Win32Exception ex)
                                {
                                    listener.Close();
                                    throw new MessagePumpException(ex.Message) { Ignorable = ex.NativeErrorCode == 1223 };//If it was cancelled by the user
                                }
                                // Set by the accept thread so its failure can be reported as the
                                // inner exception of the timeout.
                                Exception startException = null;
                                // Accept runs on its own thread so the wait for the helper to
                                // connect can be bounded with Join.
                                Thread socketAccept = new Thread(delegate(object o)
                                {
                                    try
                                    {
                                        stream = new NetworkStream(((Socket)o).Accept());
                                    }
                                    catch (Exception ex)
                                    {
                                        startException = ex;
                                    }
                                });
                                socketAccept.IsBackground = true;
                                socketAccept.Start(listener);
                                //Give it 5 seconds
                                if (!socketAccept.Join(5000) || startException != null || stream == null)
                                {
                                    listener.Close();
                                    try { otherProcess.Kill(); }
                                    catch { }
                                    // Closing the listener makes a pending Accept throw, so the
                                    // thread normally ends within the short grace period before
                                    // Abort is tried.
                                    if (!socketAccept.Join(100))
                                    {
                                        try { socketAccept.Abort(); }
                                        catch { }
                                    }
                                    // Clearing otherProcess lets the next EnqueueRequest attempt a
                                    // fresh launch.
                                    otherProcess = null;
                                    throw new TimeoutException("Message pump server application failed to launch in 5 seconds",startException);
                                }
                                // Only one connection is accepted per launch, so the listener is
                                // closed once the helper is connected.
                                listener.Close();


                                //Redirect stderr and stdout to console for debug
                                otherProcess.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs args)
                                {
                                    Console.Error.WriteLine(args.Data);
                                };
                                otherProcess.OutputDataReceived += delegate(object sender, DataReceivedEventArgs args)
                                {
                                    Console.WriteLine(args.Data);
                                };
                                otherProcess.BeginErrorReadLine();
                                otherProcess.BeginOutputReadLine();
                            }
                            else
                            {
                                //Create a uniquely named pipe
                                string pipeName = @"\\.\pipe\quest_" + Process.GetCurrentProcess().Id + "-" + (++startCounter) + "_" + Path.GetFileNameWithoutExtension(processName);
                                SafeFileHandle namedPipe = NamePipeTools.CreatePipe(pipeName, 1);

                                //Spin up the process, with the named pipe name as the argument
                                try
                                {
                                    otherProcess = Process.Start(CreateProcessStart(processName, pipeName));
                                    // CreateProcessStart is virtual, so an override may not
                                    // redirect the streams; each redirect is checked before it is
                                    // used.
                                    if (otherProcess.StartInfo.RedirectStandardInput) { otherProcess.StandardInput.Close(); }
                                }
                                catch (Win32Exception ex)
                                {
                                    namedPipe.Dispose();
                                    throw new MessagePumpException(ex.Message);
                                }

                                // Same bounded-wait pattern as the socket branch, with the pipe
                                // handle passed as the thread argument.
                                Exception startException = null;
                                Thread waitConnect = new Thread(delegate(object o)
                                {
                                    try
                                    {
                                        stream = NamePipeTools.AcceptPipe((SafeFileHandle)o);
                                    }
                                    catch (Exception ex)
                                    {
                                        startException = ex;
                                    }
                                });
                                waitConnect.IsBackground = true;
                                waitConnect.Start(namedPipe);

                                //Wait 5 seconds for it to start up
                                if (!waitConnect.Join(5000) || startException!=null || stream == null)
                                {
                                    try { otherProcess.Kill(); }
                                    catch { }
                                    try { waitConnect.Abort(); }
                                    catch { }
                                    namedPipe.Dispose();
                                    otherProcess = null;
                                    throw new TimeoutException("Message pump server application failed to launch in 5 seconds", startException);
                                }

                                // Output is only forwarded when the start info actually redirected
                                // it; reading an unredirected stream would throw.
                                if (otherProcess.StartInfo.RedirectStandardError)
                                {
                                    //Redirect stderr to console for debug
                                    otherProcess.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs args)
                                    {
                                        Console.Error.WriteLine(args.Data);
                                    };
                                    otherProcess.BeginErrorReadLine();
                                }
                                if (otherProcess.StartInfo.RedirectStandardOutput)
                                {
                                    //Redirect stdout to console for debug
                                    otherProcess.OutputDataReceived += delegate(object sender, DataReceivedEventArgs args)
                                    {
                                        Console.WriteLine(args.Data);
                                    };
                                    otherProcess.BeginOutputReadLine();
                                }

                            }

                            //Start the threads to talk over the stream
                            StartThread(InputStreamThread, stream);
                            StartThread(OutputStreamThread, stream);
                            break;
                        default:
                            //Spin up the helper process, with stdin/stdout redirected
                            try
                            {
                                // "-" is passed in place of an endpoint name in this mode.
                                otherProcess = Process.Start(CreateProcessStart(processName, "-"));
                            }
                            catch (Win32Exception ex)
                            {
                                throw new MessagePumpException(ex.Message);
                            }

                            //Redirect stderr to console for debug
                            otherProcess.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs args)
                            {
                                Console.Error.WriteLine(args.Data);
                            };
                            otherProcess.BeginErrorReadLine();

                            //Start the threads to talk over the stream
                            StartThread(InputStreamThread, otherProcess.StandardOutput.BaseStream);
                            StartThread(OutputStreamThread, otherProcess.StandardInput.BaseStream);
                            break;
                    }
                }
                // A new request means the helper is not idle, so any running idle countdown is
                // cancelled.
                if (timeoutTimer != null)
                {
                    timeoutTimer.Dispose();
                    timeoutTimer = null;
                }
            }
            //Count as pending
            lock (pendingResponses)
            {
                // Counted before queuing so that ShutdownProcess sees a nonzero count as soon as
                // the writer can pick the request up.
                pendingMessages++;
            }
            //Add to output queue
            lock (outputQueue)
            {
                outputQueue.Enqueue(request);
                // Wakes the writer thread if it is waiting on an empty queue.
                Monitor.PulseAll(outputQueue);
            }
        }

        protected bool EnableLogging { get { return enableLogging; } }
        /// <summary>
        /// The working directory is the directory holding this assembly, and the arguments are the
        /// endpoint name plus " log" when logging is on; all three standard streams are redirected
        /// and the shell is not used.
        /// </summary>
        protected virtual ProcessStartInfo CreateProcessStart(string executable, string namedPipeName)
        {
            ProcessStartInfo psi = new ProcessStartInfo();

            // CodeBase is a URI string; Uri.LocalPath turns it into a file system path.
            Uri directory = new Uri(Assembly.GetExecutingAssembly().CodeBase);

            psi.WorkingDirectory = Path.GetDirectoryName(directory.LocalPath);
            psi.FileName = executable;
            if (enableLogging)
            {
                psi.Arguments = string.Format("{0} log", namedPipeName);
            }
            else
            {
                psi.Arguments = namedPipeName;
            }
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            this.log.WriteLog("Launching message pump client: {0}\\{1} {2}", psi.WorkingDirectory, executable, namedPipeName);
            return psi;
        }


        /// <summary>
        /// Marked background so a stream thread stuck in a blocking read or write does not keep the
        /// application alive.
        /// </summary>
        private static void StartThread(ParameterizedThreadStart start, Stream stream)
        {
            Thread streamThread = new Thread(start);
            streamThread.IsBackground = true;
            streamThread.Start(stream);
        }


        /// <summary>
        /// Blocks until either this request's response or the sentinel is present; a null result
        /// can only come from the sentinel, so it is turned into an error response.
        /// </summary>
        internal MessageResponse DequeueResponse(MessageRequest request)
        {
            MessageResponse response;
            lock (pendingResponses)
            {
                waitingDequeue++;
                // The request's own id is checked first, so a response saved before a cancellation
                // is still returned.
                while (!pendingResponses.TryGetValue(request.MessageId, out response) && !pendingResponses.TryGetValue(-1, out response))
                {
                    Monitor.Wait(pendingResponses);
                }
                waitingDequeue--;
                if (response == null)
                {
                    // Lets CancelAllPendingRequests re-check waitingDequeue; the sentinel is left
                    // in place for the other waiters.
                    Monitor.PulseAll( pendingResponses );
                    return new MessageResponse(
                                    request,
                                    new Win32Exception( "Proxy process has gone away" ));
                }
                // Removing the entry means each response is returned once.
                pendingResponses.Remove(request.MessageId);
                return response;
            }
        }

        /// <summary>
        /// Writes queued requests as length-prefixed frames until its helper exits or is replaced.
        /// </summary>
        void OutputStreamThread(object obj)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            Process currentProcess;
            lock (otherProcessRunning)
            {
                currentProcess = this.otherProcess;
            }
            Stream stream = (Stream)obj;
            MessageRequest request;
            while (true)
            {
                lock (outputQueue)
                {
                    // A wakeup that still finds the queue empty comes from ShutdownProcess,
                    // because EnqueueRequest always enqueues before it pulses; the writer then
                    // sends a zero-length frame.
                    if (outputQueue.Count == 0)
                    {
                        Monitor.Wait(outputQueue);
                        if (outputQueue.Count == 0)
                        {
                            //Disconnect!
                            MemoryStream ms = new MemoryStream();
                            // BinaryWriter writes an Int32 as 4 little-endian bytes, so this frame
                            // is four zero bytes.
                            new BinaryWriter( ms ).Write( 0 );
                            stream.Write( ms.ToArray(), 0, (int)ms.Length );
                            stream.Flush();
                        }
                        lock (otherProcessRunning)
                        {
                            // After a shutdown otherProcess is null and no longer matches, so the
                            // thread exits; pending requests are only cancelled if this helper is
                            // still the current one, since a newer helper's waiters are not this
                            // thread's to fail.
                            if (currentProcess.HasExited || currentProcess != otherProcess)
                            {
                                try
                                {
                                    if (!currentProcess.HasExited) { currentProcess.Kill(); }
                                }
                                catch { }
                                if (currentProcess == otherProcess)
                                {
                                    CancelAllPendingRequests();
                                    otherProcess = null;
                                }
                                break;
                            }
                        }
                    }
                    request = outputQueue.Dequeue();
                }
                try
                {
                    // Example frame: a 300-byte body is preceded by header bytes 2C 01 00 00.
                    MemoryStream bodyStream = new MemoryStream();
                    formatter.Serialize(bodyStream, request);

                    MemoryStream headerStream = new MemoryStream();
                    new BinaryWriter(headerStream).Write((int)bodyStream.Length);


                    stream.Write(headerStream.ToArray(), 0, (int)headerStream.Length);
                    stream.Write(bodyStream.ToArray(), 0, (int)bodyStream.Length);
                    stream.Flush();
                }
                catch (Exception ex)
                {
                    // A failed write becomes an error response, so the waiting caller is released
                    // and the pending count stays balanced.
                    SaveResponse(new MessageResponse(request, ex));
                }
            }
        }

        private void SaveResponse(MessageResponse response)
        {
            // otherProcessRunning is taken because timeoutTimer is replaced here, and
            // pendingResponses because the dictionary and counter change.
            lock (otherProcessRunning)
            lock (pendingResponses)
            {
                pendingResponses.Add(response.MessageId, response);
                Monitor.PulseAll(pendingResponses);
                pendingMessages--;
                if (pendingMessages == 0)
                {
                    if (timeoutTimer != null)
                    {
                        timeoutTimer.Dispose();
                    }
                    if (idleTimeout > 0)
                    {
                        // Due time idleTimeout and period Infinite make the timer fire once; e.g.
                        // with IdleTimeout 30000 the helper is shut down 30 s after the last reply
                        // unless a new request disposes the timer first.
                        timeoutTimer = new Timer(new TimerCallback(ShutdownProcess), null, idleTimeout, Timeout.Infinite);
                    }
                    else
                    {
                        timeoutTimer = null;
                    }
                }
            }
        }


        /// <summary>
        /// Runs on a timer thread, so the pending count is re-checked because a request may have
        /// been enqueued since the timer fired.
        /// </summary>
        void ShutdownProcess(object state)
        {
            lock (pendingResponses)
            {
                if (pendingMessages != 0) { return; }//Someone sent something, don't shut down
            }
            lock (otherProcessRunning)
            {
                if (timeoutTimer != null)
                {
                    timeoutTimer.Dispose();
                    timeoutTimer = null;
                }
                // Clearing otherProcess makes the next EnqueueRequest start a new helper and makes
                // both stream threads see they are superseded.
                Process proc = otherProcess;
                otherProcess = null;
                lock (outputQueue)
                {

                    Monitor.PulseAll(outputQueue);
                }
                if (proc != null)
                {
                    // Waiting while holding otherProcessRunning keeps a new EnqueueRequest from
                    // launching a replacement until the old helper has exited.
                    proc.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Reads length-prefixed frames and saves each deserialized response until the stream fails
        /// or its helper is superseded.
        /// </summary>
        void InputStreamThread(object obj)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            Process currentProcess;
            lock (otherProcessRunning)
            {
                currentProcess = this.otherProcess;
            }
            // ReadInt32 reads the 4-byte little-endian length written by the peer.
            BinaryReader br = new BinaryReader((Stream)obj);
            while (true)
            {
                int size;
                MemoryStream ms;
                try
                {
                    //Read message body length
                    size = br.ReadInt32();

                    ms = new MemoryStream(br.ReadBytes(size));
                }
                catch (IOException)
                {
                    lock (otherProcessRunning)
                    {
                        try
                        {
                            if (!currentProcess.HasExited) { currentProcess.Kill(); }
                        }
                        catch { }
                        if (currentProcess == otherProcess)
                        {
                            CancelAllPendingRequests();
                            otherProcess = null;
                        }
                    }
                    break;
                }
                try
                {
                    // A frame that fails to deserialize or to be saved is skipped and the loop
                    // goes on to the next frame.
                    MessageResponse response = (MessageResponse)formatter.Deserialize(ms);
                    SaveResponse(response);
                }
                catch (Exception)
                {
                }
                lock (otherProcessRunning)
                {
                    // Checked after every frame, so the thread stops once its helper is replaced
                    // or has exited.
                    if (otherProcess != currentProcess || currentProcess.HasExited)
                    {
                        break;
                    }
                }



            }
        }

        /// <summary>
        /// Non-blocking check that leaves the entry in place; it returns null both when nothing has
        /// arrived and when only the sentinel is present.
        /// </summary>
        internal MessageResponse TryPeekAtResponse(MessageRequest request)
        {
            MessageResponse response;
            lock (pendingResponses)
            {
                if (pendingResponses.TryGetValue(request.MessageId, out response))
                {
                    return response;
                }
                return null;
            }
        }
        /// <summary>
        /// The thread is not marked background, unlike the stream threads, so it keeps running
        /// until a response or the sentinel arrives.
        /// </summary>
        private void BackgroundDequeueResponse(MessageRequest request)
        {
            Thread th = new Thread(DequeueAndAssignResponse);
            th.Start(request);
        }
        /// <summary>
        /// Completes the asynchronous call by handing the response to the request object that
        /// BeginInvoke returned.
        /// </summary>
        void DequeueAndAssignResponse(object state)
        {
            MessageRequest request = (MessageRequest)state;
            MessageResponse response = DequeueResponse(request);
            request.AssignResponse(response);
        }
        /// <summary>
        /// Synchronous call: a failure on the other side, a failed write or a lost helper comes
        /// back as an exception and is rethrown wrapped in TargetInvocationException.
        /// </summary>
        public object Invoke(Delegate target, object[] parameters)
        {
            MessageRequest msg = new MessageRequest(target, parameters);
            EnqueueRequest(msg);
            MessageResponse response = DequeueResponse(msg);
            if (response.Exception != null)
            {
                throw new TargetInvocationException("Exception occurred in other process", response.Exception);
            }
            return response.Response;
        }
        /// <summary>
        /// The MessageRequest is itself the returned IAsyncResult; a background thread waits for
        /// its response.
        /// </summary>
        public IAsyncResult BeginInvoke(Delegate target, object[] parameters)
        {
            MessageRequest msg = new MessageRequest(target, parameters);
            EnqueueRequest(msg);
            BackgroundDequeueResponse(msg);
            return msg;
        }




        /// <summary>
        /// Idle-shutdown timer, guarded by otherProcessRunning; null when no countdown is running.
        /// </summary>
        Timer timeoutTimer;
        MessagePumpLog log;

    }
}
