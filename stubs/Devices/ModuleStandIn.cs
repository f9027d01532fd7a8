// Stand-in for a hybrid key/lock module (with Crash Remote, ACC and V6 boards): the device side of the
// line protocol (command list at the top of stubs/CrashRemote.cs). It answers from a ModuleState loaded from a JSON file and
// writes the state back after every connection.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NetManager.Devices
{
    /// <summary>
    /// The module stand-in: dials a driver's listen endpoint (<see cref="ConnectTo"/>) or accepts connections
    /// from drivers that dial out (<see cref="Listen"/>). Each connection runs the command loop of a
    /// <see cref="ModuleSession"/>; after each one the state is written back to the state file.
    /// </summary>
    public class ModuleStandIn
    {
        private readonly object _sync = new object();
        private readonly List<Socket> _openSockets = new List<Socket>();
        private readonly List<Thread> _threads = new List<Thread>();
        private TcpListener _listener;
        private volatile bool _stopping;

        /// <summary>Loads the state from <paramref name="stateFilePath"/>.</summary>
        public ModuleStandIn(string stateFilePath)
        {
            StateFilePath = stateFilePath;
            State = ModuleState.Load(stateFilePath);
            Output = Console.Out;
            ReconnectPause = TimeSpan.FromSeconds(2);
        }

        /// <summary>The module state. Commands lock it (<see cref="StateLock"/>) while they run.</summary>
        public ModuleState State { get; }

        /// <summary>Lock held while a command reads or changes <see cref="State"/>.</summary>
        public object StateLock => _sync;

        public string StateFilePath { get; }

        /// <summary>Where the one-line-per-command log goes (stdout by default; null: nowhere).</summary>
        public TextWriter Output { get; set; }

        /// <summary>With <see cref="ConnectTo"/>: dial only once.</summary>
        public bool Once { get; set; }

        /// <summary>With <see cref="ConnectTo"/>: pause before dialling again after a connection ended.</summary>
        public TimeSpan ReconnectPause { get; set; }

        /// <summary>Raised after a connection ended and the state was written back.</summary>
        public event EventHandler ConnectionEnded;

        /// <summary>The local endpoint <see cref="Listen"/> listens on (useful with port 0).</summary>
        public IPEndPoint ListenEndPoint { get; private set; }

        /// <summary>Dials host:port (a driver's listen endpoint); dials again after each connection unless <see cref="Once"/>.</summary>
        public void ConnectTo(string host, int port)
        {
            _stopping = false;
            var thread = new Thread(() => ConnectLoop(host, port)) { IsBackground = true, Name = "module connect " + host + ":" + port };
            lock (_threads)
            {
                _threads.Add(thread);
            }
            thread.Start();
        }

        /// <summary>Accepts connections on <paramref name="endPoint"/> (drivers that dial out), one session each.</summary>
        public void Listen(IPEndPoint endPoint)
        {
            _stopping = false;
            _listener = new TcpListener(endPoint);
            _listener.Start();
            ListenEndPoint = (IPEndPoint)_listener.LocalEndpoint;
            var thread = new Thread(AcceptLoop) { IsBackground = true, Name = "module listen " + ListenEndPoint };
            lock (_threads)
            {
                _threads.Add(thread);
            }
            thread.Start();
        }

        /// <summary>Stops listening and dialling, closes open connections and waits for the threads.</summary>
        public void Stop()
        {
            _stopping = true;
            try
            {
                _listener?.Stop();
            }
            catch (SocketException)
            {
            }
            lock (_openSockets)
            {
                foreach (var socket in _openSockets)
                {
                    CloseQuietly(socket);
                }
            }
            Thread[] threads;
            lock (_threads)
            {
                threads = _threads.ToArray();
                _threads.Clear();
            }
            foreach (var thread in threads)
            {
                if (thread != Thread.CurrentThread)
                {
                    thread.Join(5000);
                }
            }
        }

        /// <summary>Blocks until all connect/listen threads ended (e.g. after a --once connection).</summary>
        public void WaitUntilDone()
        {
            while (true)
            {
                Thread[] threads;
                lock (_threads)
                {
                    threads = _threads.ToArray();
                }
                if (threads.Length == 0)
                {
                    return;
                }
                foreach (var thread in threads)
                {
                    thread.Join();
                    lock (_threads)
                    {
                        _threads.Remove(thread);
                    }
                }
            }
        }

        /// <summary>Writes the state to the state file (indented JSON).</summary>
        public void SaveState()
        {
            lock (_sync)
            {
                State.Save(StateFilePath);
            }
        }

        /// <summary>Runs one session over an already connected stream (e.g. a serial port's stream) until it closes.</summary>
        public void Serve(Stream stream, string peer)
        {
            try
            {
                ModulePreamble.Run(stream, State);
                var session = new ModuleSession(this, stream, peer);
                session.Run();
            }
            catch (IOException)
            {
                // connection dropped
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                AfterConnection(peer);
            }
        }

        internal void Print(string line)
        {
            var output = Output;
            if (output == null)
            {
                return;
            }
            lock (output)
            {
                output.WriteLine(line);
                output.Flush();
            }
        }

        private void ConnectLoop(string host, int port)
        {
            bool failing = false;
            while (!_stopping)
            {
                Socket socket = null;
                try
                {
                    socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    socket.Connect(host, port);
                    failing = false;
                }
                catch (SocketException e)
                {
                    CloseQuietly(socket);
                    if (!failing)
                    {
                        Print("module: cannot connect to " + host + ":" + port + ": " + e.SocketErrorCode + (Once ? "" : " (retrying)"));
                        failing = true;
                    }
                    if (Once || !PauseBeforeRedial())
                    {
                        return;
                    }
                    continue;
                }
                RunSocket(socket);
                if (Once || !PauseBeforeRedial())
                {
                    return;
                }
            }
        }

        private bool PauseBeforeRedial()
        {
            var until = DateTime.UtcNow + ReconnectPause;
            while (DateTime.UtcNow < until)
            {
                if (_stopping)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return !_stopping;
        }

        private void AcceptLoop()
        {
            while (!_stopping)
            {
                Socket socket;
                try
                {
                    socket = _listener.AcceptSocket();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
                {
                    return;
                }
                var thread = new Thread(() => RunSocket(socket)) { IsBackground = true, Name = "module session" };
                lock (_threads)
                {
                    _threads.Add(thread);
                }
                thread.Start();
            }
        }

        private void RunSocket(Socket socket)
        {
            string peer;
            try
            {
                peer = socket.RemoteEndPoint?.ToString() ?? "?";
            }
            catch (SocketException)
            {
                peer = "?";
            }
            lock (_openSockets)
            {
                if (_stopping)
                {
                    CloseQuietly(socket);
                    return;
                }
                _openSockets.Add(socket);
            }
            Print("module: connected with " + peer);
            try
            {
                using (var stream = new NetworkStream(socket, false))
                {
                    Serve(stream, peer);
                }
            }
            finally
            {
                lock (_openSockets)
                {
                    _openSockets.Remove(socket);
                }
                CloseQuietly(socket);
            }
        }

        private void AfterConnection(string peer)
        {
            lock (_sync)
            {
                new ModuleCommands(State, null).WhenIdle();
            }
            try
            {
                SaveState();
            }
            catch (IOException e)
            {
                Print("module: cannot write state file: " + e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Print("module: cannot write state file: " + e.Message);
            }
            Print("module: connection with " + peer + " ended, state written");
            ConnectionEnded?.Invoke(this, EventArgs.Empty);
        }

        private static void CloseQuietly(Socket socket)
        {
            if (socket == null)
            {
                return;
            }
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            try
            {
                socket.Close();
            }
            catch (SocketException)
            {
            }
        }
    }

    /// <summary>One connection: reads request lines, answers each with one line (the line protocol).</summary>
    public class ModuleSession
    {
        private readonly ModuleStandIn _owner;
        private readonly Stream _stream;
        private readonly string _peer;
        private readonly byte[] _buffer = new byte[4096];
        private int _bufferCount;
        private int _bufferPos;

        public ModuleSession(ModuleStandIn owner, Stream stream, string peer)
        {
            _owner = owner;
            _stream = stream;
            _peer = peer;
            Commands = new ModuleCommands(owner.State, this);
        }

        /// <summary>The command handler of this connection (holds per-connection cursors).</summary>
        public ModuleCommands Commands { get; }

        /// <summary>Set by a command that ends the connection after its answer (e.g. a restart).</summary>
        internal bool CloseAfterAnswer { get; set; }

        public void Run()
        {
            while (true)
            {
                var line = ReadLine();
                if (line == null)
                {
                    return;
                }
                if (line.Length == 0)
                {
                    continue;
                }
                string reply;
                lock (_owner.StateLock)
                {
                    reply = Commands.Handle(line);
                }
                if (reply != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                }
                string shown = reply == null ? "(no answer)" : reply.TrimEnd('\n', '\r').Replace("\r", "\\r").Replace("\n", "\\n");
                _owner.Print(Shorten(line, 90) + " -> " + Shorten(shown, 110));
                if (CloseAfterAnswer)
                {
                    return;
                }
            }
        }

        private string ReadLine()
        {
            var bytes = new List<byte>();
            while (true)
            {
                if (_bufferPos >= _bufferCount)
                {
                    _bufferCount = _stream.Read(_buffer, 0, _buffer.Length);
                    _bufferPos = 0;
                    if (_bufferCount <= 0)
                    {
                        return null;
                    }
                }
                var b = _buffer[_bufferPos++];
                if (b == (byte)'\n')
                {
                    break;
                }
                if (b != (byte)'\r')
                {
                    bytes.Add(b);
                }
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static string Shorten(string text, int max)
        {
            return text.Length <= max ? text : text.Substring(0, max - 3) + "...";
        }

        public override string ToString()
        {
            return "session with " + _peer;
        }
    }
}
