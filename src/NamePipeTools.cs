/*
 * Wraps Win32 named pipe calls through P/Invoke. The serving side creates a duplex byte-mode pipe
 * and waits for a client; the client side opens an existing pipe by name. Both sides return a
 * FileStream opened for asynchronous I/O, which matches the overlapped flag on the handle.
 */
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Permissions;
using System;
using System.Runtime.InteropServices;

namespace Torritix.NamedPipeRPC
{
    static class NamePipeTools
    {
        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;
        const uint OPEN_EXISTING = 3;
        const uint PIPE_ACCESS_DUPLEX = 0x00000003;
        const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        /// <summary>
        /// Used both as the pipe's input and output buffer size and as the FileStream buffer size.
        /// </summary>
        const int BUFFER_SIZE = 4096;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern SafeFileHandle CreateNamedPipe(string pipeName, uint dwOpenMode,
           uint dwPipeMode, uint nMaxInstances, uint nOutBufferSize, uint nInBufferSize,
           uint nDefaultTimeOut, IntPtr lpSecurityAttributes);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ConnectNamedPipe(SafeFileHandle hNamedPipe, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern SafeFileHandle CreateFile(string pipeName, uint dwDesiredAccess,
            uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition,
            uint dwFlagsAndAttributes, IntPtr hTemplate);

        /// <summary>
        /// maxClients caps how many instances of this pipe name may exist. A default timeout of 0
        /// and null security attributes leave both settings to the system defaults.
        /// </summary>
        public static SafeFileHandle CreatePipe(string name, uint maxClients)
        {
            SafeFileHandle pipe = CreateNamedPipe(name, PIPE_ACCESS_DUPLEX | FILE_FLAG_OVERLAPPED,
                 0 /*PIPE_TYPE_BYTE*/ | 0 /*PIPE_WAIT*/,
                 maxClients, BUFFER_SIZE, BUFFER_SIZE, 0, IntPtr.Zero);
            if (pipe.IsInvalid)
                throw new IOException(string.Format("Couldn't open pipe: {0}", Marshal.GetLastWin32Error()));
            return pipe;
        }

        public static Stream AcceptPipe(SafeFileHandle handle)
        {
            int result = ConnectNamedPipe(handle, IntPtr.Zero);
            // A client that connected before this call makes ConnectNamedPipe report failure with
            // that error code, which still counts as a connection.
            if (result != 1 && Marshal.GetLastWin32Error() != 535 /*ERROR_PIPE_CONNECTED*/)
                throw new IOException(string.Format("Couldn't accept named pipe connection: {0}", Marshal.GetLastWin32Error()));
            return new FileStream(handle, FileAccess.ReadWrite, BUFFER_SIZE, true);
        }

        public static Stream ConnectPipe(string name)
        {
            // OPEN_EXISTING makes the call fail rather than create anything when no pipe of that
            // name exists; the resulting invalid handle raises an IOException carrying the Win32
            // error.
            SafeFileHandle pipe = CreateFile(name, GENERIC_WRITE | GENERIC_READ,
                0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (pipe.IsInvalid)
                throw new IOException(string.Format("Couldn't connect to pipe: {0}", Marshal.GetLastWin32Error()));
            return new FileStream(pipe, FileAccess.ReadWrite, BUFFER_SIZE, true);
        }
    }
}
