/*
 * Starts the server for the name passed as the required first argument, with logging when the
 * second is "log", then runs the main form's message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace Torritix.NamedPipeRPC
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            new MessagePumpServer(args[0], args.Length > 1 && args[1] == "log");
            Application.Run(new NamedPipeMainForm());
        }
    }
}
