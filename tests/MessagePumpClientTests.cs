/*
 * Checks the client against the helper executable in the test output folder. Each test starts its
 * own client, then checks the results that come back from the helper. The tests cover both
 * transports, the static, instance and null-argument calls, and the asynchronous completion. They
 * also cover exceptions from the helper, a killed or idle helper being replaced, a missing
 * executable, and the log file. Remote gives the calls their targets: a process id, an addition
 * using the instance's Amount, a sleep that keeps a call pending, and a method that always throws.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.NamedPipeRPC;
using Xunit;

namespace Torritix.NamedPipeRPC.Tests
{
    [Serializable]
    public class Remote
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

        /// <summary>
        /// Returns its argument after sleeping, so a caller can tell which call finished.
        /// </summary>
        public static int Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
            return milliseconds;
        }

        public static int Fail(string message)
        {
            throw new InvalidOperationException(message);
        }
    }

    public class MessagePumpClientTests
    {
        /// <summary>
        /// The tests expect the helper executable to be copied next to the test assembly.
        /// </summary>
        static readonly string HostPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NamedPipeHost.exe");

        /// <summary>
        /// The cast unboxes the result, so it relies on Invoke handing back the helper's process id
        /// as a boxed int.
        /// </summary>
        static int HelperId(MessagePumpClient client)
        {
            return (int)client.Invoke(new Func<int>(Remote.ProcessId), new object[0]);
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id, and that case
        /// counts as not running.
        /// </summary>
        static bool IsRunning(int processId)
        {
            try
            {
                return !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        [Fact]
        public void InvokeOverSocketRunsStaticAndInstanceMethodsInTheHelper()
        {
            MessagePumpClient client = new MessagePumpClient(HostPath, MessagePumpTransport.Socket, false);

            Assert.NotEqual(Process.GetCurrentProcess().Id, HelperId(client));
            Assert.Equal(42, client.Invoke(new Func<int, int>(new Remote { Amount = 40 }.Add), new object[] { 2 }));
            // A null element in the argument array must reach the helper as null, so IsNullOrEmpty
            // is expected to return true.
            Assert.Equal(true, client.Invoke(new Func<string, bool>(string.IsNullOrEmpty), new object[] { null }));
        }

        [Fact]
        public void InvokeOverStandardInputOutputRunsInTheHelper()
        {
            MessagePumpClient client = new MessagePumpClient(HostPath, MessagePumpTransport.StandardInputOutput, false);

            Assert.NotEqual(Process.GetCurrentProcess().Id, HelperId(client));
        }

        [Fact]
        public void BeginInvokeSignalsAndHoldsTheResult()
        {
            MessagePumpClient client = new MessagePumpClient(HostPath, MessagePumpTransport.Socket, false);

            IAsyncResult result = client.BeginInvoke(new Func<int, int>(new Remote { Amount = 1 }.Add), new object[] { 6 });

            // The first wait allows up to ten seconds, and the zero-timeout wait that follows
            // checks that the handle stays signalled once set.
            Assert.True(result.AsyncWaitHandle.WaitOne(10000));
            Assert.True(result.AsyncWaitHandle.WaitOne(0));
            Assert.True(result.IsCompleted);
            // AsyncState holds the helper's return value: 6 plus Amount 1 gives 7.
            Assert.Equal(7, result.AsyncState);
        }

        [Fact]
        public void ExceptionInTheHelperIsRethrownInside()
        {
            MessagePumpClient client = new MessagePumpClient(HostPath, MessagePumpTransport.Socket, false);

            // The helper's exception arrives wrapped in TargetInvocationException, and its inner
            // exception keeps the original type and message.
            TargetInvocationException e = Assert.Throws<TargetInvocationException>(
                () => client.Invoke(new Func<string, int>(Remote.Fail), new object[] { "failed in the helper" }));

            Assert.IsType<InvalidOperationException>(e.InnerException);
            Assert.Equal("failed in the helper", e.InnerException.Message);
        }

        [Fact]
        public void HelperThatGoesAwayCancelsThePendingCallAndIsRestarted()
        {
            MessagePumpClient client = new MessagePumpClient(HostPath, MessagePumpTransport.Socket, false);
            int first = HelperId(client);
            // A thirty-second sleep keeps the call pending, and the half-second pause gives the
            // helper time to start it before the kill.
            IAsyncResult pending = client.BeginInvoke(new Func<int, int>(Remote.Sleep), new object[] { 30000 });
            Thread.Sleep(500);

            Process.GetProcessById(first).Kill();

            Assert.True(pending.AsyncWaitHandle.WaitOne(10000));
            // Reading AsyncState on the cancelled call throws, instead of returning a value.
            Win32Exception e = Assert.Throws<Win32Exception>(() => pending.AsyncState);
            Assert.Equal("Proxy process has gone away", e.Message);
            // A later call still works and is served by a new helper process.
            Assert.NotEqual(first, HelperId(client));
        }

        [Fact]
        public void IdleHelperExitsAndTheNextCallStartsAnother()
        {
            MessagePumpClient client = new MessagePumpClient(HostPath, MessagePumpTransport.Socket, false);
            // The two-second sleep that follows is meant to outlast this short idle timeout, so
            // the first helper exits on its own.
            client.IdleTimeout = 500;
            int first = HelperId(client);

            Thread.Sleep(2000);
            // The next call runs on another task while the old process is checked, and it must
            // start a new helper within ten seconds.
            Task<int> next = Task.Run(() => HelperId(client));

            Assert.False(IsRunning(first));
            Assert.True(next.Wait(10000));
            Assert.NotEqual(first, next.Result);
        }

        [Fact]
        public void MissingHelperGivesMessagePumpException()
        {
            // The "missing" folder under the temp path is not created, so the executable cannot be
            // found.
            MessagePumpClient client = new MessagePumpClient(
                Path.Combine(Path.GetTempPath(), "missing", "NamedPipeHost.exe"), MessagePumpTransport.Socket, false);

            Assert.Throws<MessagePumpException>(() => HelperId(client));
        }

        [Fact]
        public void LoggingWritesTheLogFileOfBothSides()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Northwind Labs");
            // Deleting the log folder first means the file read below holds only this run's
            // entries.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            MessagePumpClient client = new MessagePumpClient(HostPath, MessagePumpTransport.Socket, true);

            HelperId(client);

            // One log file is expected to hold both the client's launch line and the execution
            // line.
            string log = File.ReadAllText(Path.Combine(folder, "NamedPipeHost.log"));
            Assert.Contains("Launching message pump client: ", log);
            Assert.Contains("Executing ", log);
        }
    }
}
