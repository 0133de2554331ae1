/*
 * Keeps one TCP client link. Start parses the address and starts a background run loop, which
 * connects, publishes the client for TxSend, and hands each read chunk to the data callback. On
 * any end or error it clears the client, calls the error callback and waits reconnectSeconds
 * before it tries again. Dispose cancels the loop and closes the current client, which ends a
 * blocked read.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
  /// <summary>
  /// One TCP link to a device: connects on a background thread, hands received bytes on as they
  /// come, and reconnects after an error until disposed.
  /// </summary>

  public class SOLNOTECTcp : IDisposable
  {
    public Action<string> onConsole = null; //* internal event
    public Action<string, Exception> onException = null; //* internal issue

    private readonly string cAddress;
    private readonly int cPort, cReconnectSeconds;
    private readonly Action cConnected, cError;
    private readonly Action<byte[]> cData;
    private readonly Action<Exception> cInvalidIP;
    private readonly CancellationTokenSource cStop = new CancellationTokenSource();
    /// <summary>
    /// volatile so that TxSend and isConnected, called from other threads, see what run sets.
    /// </summary>
    private volatile TcpClient cClient = null; //* set while connected

    public SOLNOTECTcp(string address, int port, int reconnectSeconds, Action connected, Action error, Action<byte[]> data, Action<Exception> invalidIP)
    {
      cAddress = address;
      cPort = port;
      cReconnectSeconds = reconnectSeconds;
      cConnected = connected;
      cError = error;
      cData = data;
      cInvalidIP = invalidIP;
    }

    public bool isConnected
    {
      get { return cClient != null; }
    }

    public void Start() //* an address that is no IP address calls invalidIP and connects nothing
    {
      IPAddress ip;
      try
      {
        // Only IP literals pass, not host names. A null address becomes empty and fails the parse.
        ip = IPAddress.Parse(cAddress ?? string.Empty);
      }
      catch (FormatException e)
      {
        onConsole?.Invoke("SOLNOTECTcp invalid address: " + cAddress);
        cInvalidIP?.Invoke(e);
        return;
      }
      new Thread(() => run(ip)) { IsBackground = true, Name = "SOLNOTECTcp" }.Start();
    }

    public void TxSend(string text)
    {
      byte[] b = Encoding.UTF8.GetBytes(text);
      // Taken into a local so that run clearing the field cannot null it between the check and the
      // write.
      TcpClient c = cClient;
      if (c == null) throw new InvalidOperationException("SOLNOTECTcp not connected: " + cAddress);
      // Writes from different threads are serialised so the bytes of two messages don't
      // interleave.
      lock (cStop) { c.GetStream().Write(b, 0, b.Length); }
    }

    public void Dispose()
    {
      cStop.Cancel();
      cClient?.Close();
      cClient = null;
    }

    private void run(IPAddress ip)
    {
      byte[] buffer = new byte[4096];
      while (!cStop.IsCancellationRequested)
      {
        try
        {
          using (TcpClient c = new TcpClient(ip.AddressFamily))
          {
            c.Connect(ip, cPort);
            // If Dispose came during Connect, the loop leaves without publishing the client.
            if (cStop.IsCancellationRequested) return;
            onConsole?.Invoke("SOLNOTECTcp connected: " + cAddress + ":" + cPort);
            cClient = c;
            cConnected?.Invoke();
            NetworkStream s = c.GetStream();
            int n;
            // Read returns 0 when the peer closes, which drops to the reconnect path. Chunk
            // boundaries are arbitrary, so a message may span several data calls.
            while ((n = s.Read(buffer, 0, buffer.Length)) > 0 && !cStop.IsCancellationRequested)
            {
              // The copy is needed because buffer is reused by the next Read.
              byte[] b = new byte[n];
              Array.Copy(buffer, b, n);
              cData?.Invoke(b);
            }
          }
        }
        catch (Exception e)
        {
          // Once disposed, the exception from the closed socket is not reported.
          if (!cStop.IsCancellationRequested) onException?.Invoke("SOLNOTECTcp " + cAddress + ":" + cPort, e);
        }
        cClient = null;
        if (cStop.IsCancellationRequested) return;
        // Called after every ended or failed attempt, but not after Dispose.
        cError?.Invoke();
        // Waiting on the token's handle lets Dispose wake it at once. With reconnectSeconds 5, the
        // next connect starts 5 s after a drop.
        cStop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(cReconnectSeconds));
      }
    }
  }
}
