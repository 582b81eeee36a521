// Stand-in replacement of the reader vendor's SDK (ADReader), written from the program's calls.
// SioNet: a TCP client with a background reader thread that reports received bytes and status.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace ADReader.Sio;

public enum StatusType { Connect, ConnectFailed, Fault, DisConnect }

public sealed class StatusEventArgs(StatusType status, string msg) : EventArgs
{
    public int Status { get; } = (int)status;
    public string Msg { get; } = msg;
}

public sealed class ReceivedEventArgs(byte[] data) : EventArgs
{
    public byte[] Data { get; } = data;
}

public sealed class SioNet : IDisposable
{
    private const int ConnectTimeoutMs = 3000;

    /// <summary>One open connection; Closing is set when it is being closed on purpose.</summary>
    private sealed class Session(TcpClient client)
    {
        public readonly TcpClient Client = client;
        public readonly NetworkStream Stream = client.GetStream();
        public readonly object WriteLock = new();
        public Thread? Reader;
        public volatile bool Closing;
    }

    private Session? _session;

    public event EventHandler<StatusEventArgs>? OnStatus;
    public event EventHandler<ReceivedEventArgs>? OnReceived;

    public bool bConnected => _session is { Closing: false };

    public bool Connect(string ip, int port)
    {
        DisConnect();
        var client = new TcpClient();
        try
        {
            var pending = client.BeginConnect(ip, port, null, null);
            if (!pending.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
                throw new TimeoutException($"Connection to {ip}:{port} timed out.");
            client.EndConnect(pending);
            client.NoDelay = true;
            client.SendTimeout = ConnectTimeoutMs;
        }
        catch (Exception ex)
        {
            client.Close();
            RaiseStatus(StatusType.ConnectFailed, ex.Message);
            return false;
        }

        var session = new Session(client);
        session.Reader = new Thread(() => ReadLoop(session)) { IsBackground = true, Name = "SioNet reader" };
        _session = session;
        session.Reader.Start();
        RaiseStatus(StatusType.Connect, $"Connected to {ip}:{port}");
        return true;
    }

    public bool Send(byte[] data)
    {
        var session = _session;
        if (session is null || session.Closing) return false;
        try
        {
            lock (session.WriteLock) session.Stream.Write(data, 0, data.Length);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
            return false;
        }
    }

    /// <summary>Closes the connection; reported as DisConnect (never Fault) to the handlers still attached.</summary>
    public void DisConnect()
    {
        var session = Interlocked.Exchange(ref _session, null);
        if (session is null) return;
        session.Closing = true;
        session.Client.Close();
        if (session.Reader is { } reader && reader != Thread.CurrentThread) reader.Join(1000);
        RaiseStatus(StatusType.DisConnect, "Disconnected");
    }

    public void Dispose() => DisConnect();

    private void ReadLoop(Session session)
    {
        var buffer = new byte[4096];
        while (true)
        {
            int count;
            try
            {
                count = session.Stream.Read(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                if (EndSession(session)) RaiseStatus(StatusType.Fault, ex.Message);
                return;
            }

            if (count == 0)
            {
                if (EndSession(session)) RaiseStatus(StatusType.DisConnect, "Connection closed by the peer");
                return;
            }

            if (session.Closing) return;
            var data = new byte[count];
            Buffer.BlockCopy(buffer, 0, data, 0, count);
            OnReceived?.Invoke(this, new ReceivedEventArgs(data));
        }
    }

    /// <summary>Closes a session that ended by itself; false when DisConnect already closed it.</summary>
    private bool EndSession(Session session)
    {
        if (session.Closing) return false;
        session.Closing = true;
        Interlocked.CompareExchange(ref _session, null, session);
        session.Client.Close();
        return true;
    }

    private void RaiseStatus(StatusType type, string message) =>
        OnStatus?.Invoke(this, new StatusEventArgs(type, message));
}
