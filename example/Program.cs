/*
 * Runs a few calls inside a separate helper process and prints their results next to this
 * process's own id, so the two can be compared. The first argument picks the transport by its enum
 * name and defaults to Socket. A second argument of "log" turns logging on. The same client then
 * runs a static method, an instance method whose target carries Amount, and an asynchronous call
 * whose result is read only after its wait handle signals.
 */
using System;
using System.Diagnostics;
using System.IO;
using Torritix.NamedPipeRPC;

namespace Example
{
    [Serializable]
    class Adder
    {
        public int Amount;

        public int Add(int value)
        {
            return value + Amount;
        }

        public static int ProcessId()
        {
            return Process.GetCurrentProcess().Id;
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            // Enum.Parse matches the name case-sensitively and throws ArgumentException for any
            // name that is not a member of MessagePumpTransport.
            MessagePumpTransport transport = args.Length > 0
                ? (MessagePumpTransport)Enum.Parse(typeof(MessagePumpTransport), args[0])
                : MessagePumpTransport.Socket;
            string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NamedPipeHost.exe");
            MessagePumpClient client = new MessagePumpClient(host, transport, args.Length > 1 && args[1] == "log");
            int self = Process.GetCurrentProcess().Id;

            object helper = client.Invoke(new Func<int>(Adder.ProcessId), new object[0]);
            Console.WriteLine("Static method: helper process id {0}, this process id {1}", helper, self);

            Adder adder = new Adder { Amount = 40 };
            // The target instance supplies Amount = 40 and the argument array supplies 2, so the
            // expected printed sum is 42.
            object sum = client.Invoke(new Func<int, int>(adder.Add), new object[] { 2 });
            Console.WriteLine("Instance method: 2 + 40 = {0} in the helper, this process id {1}", sum, self);

            IAsyncResult result = client.BeginInvoke(new Func<int>(Adder.ProcessId), new object[0]);
            // AsyncState is read only after WaitOne returns, so the result is there before it is
            // printed.
            result.AsyncWaitHandle.WaitOne();
            Console.WriteLine("BeginInvoke: helper process id {0}, this process id {1}", result.AsyncState, self);
        }
    }
}
