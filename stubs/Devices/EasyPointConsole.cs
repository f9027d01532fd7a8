// Stand-in for the telnet console (TCP port 23) of an EasyPoint, the serial-to-TCP server in front of a module:
// the login and the reset dialogue EasyPointDriver runs when no module connection came for a while.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NetManager.Devices
{
    public class EasyPointConsole
    {
        private TcpListener _listener;
        private int _resetCount;

        /// <summary>The console password asked at the "#" prompt.</summary>
        public string Password { get; set; } = "access";

        public IPEndPoint ListenEndPoint { get; private set; }

        /// <summary>Where the one-line log goes (stdout by default; null: nowhere).</summary>
        public TextWriter Output { get; set; } = Console.Out;

        public void Listen(IPEndPoint endPoint)
        {
            _listener = new TcpListener(endPoint);
            _listener.Start();
            ListenEndPoint = (IPEndPoint)_listener.LocalEndpoint;
            new Thread(AcceptLoop) { IsBackground = true, Name = "easypoint console" }.Start();
        }

        public void Stop()
        {
            _listener?.Stop();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Session(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // stopped
            }
        }

        private void Session(TcpClient client)
        {
            var resetPending = false;
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    Write(stream, "EasyPoint telnet console\r\nType <return>, enter password at # prompt\r\n");
                    reader.ReadLine();
                    Write(stream, "#");
                    if (reader.ReadLine() != Password)
                    {
                        Write(stream, "\r\nPassword incorrect\r\n");
                        return;
                    }
                    Write(stream, "\r\nEnter username> ");
                    reader.ReadLine();
                    while (true)
                    {
                        Write(stream, "Local> ");
                        var command = reader.ReadLine()?.Trim().ToUpperInvariant();
                        if (command == null || command.StartsWith("EX") || command.StartsWith("LO"))
                        {
                            return;
                        }
                        if (command.StartsWith("IN"))
                        {
                            resetPending = true;
                            Print("easypoint: reset scheduled for the end of the session");
                        }
                        else if (command.Length > 0)
                        {
                            Write(stream, "%Error: unknown command\r\n");
                        }
                    }
                }
            }
            catch (IOException)
            {
                // connection dropped
            }
            finally
            {
                if (resetPending)
                {
                    Print("easypoint: reset (" + Interlocked.Increment(ref _resetCount) + ")");
                }
            }
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private void Print(string line)
        {
            var output = Output;
            if (output != null)
            {
                lock (output)
                {
                    output.WriteLine(line);
                    output.Flush();
                }
            }
        }
    }
}
