using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Makaretu.Dns;

namespace SOLNOTEC.Support
{
  /// <summary>
  /// A service found by browsing mDNS: its instance label and IPv4 address.
  /// </summary>

  public class SOLNOTECMdnsService
  {
    public string Name = string.Empty; //* instance label, like “Pentair: 11-22-33”
    public string Address = string.Empty; //* IPv4 text, empty if no A record came

    public override string ToString()
    {
      return Name + " (" + Address + ")";
    }
  }

  /// <summary>
  /// Browses mDNS for the instances of one service type.
  /// </summary>

  public class SOLNOTECMdns : IDisposable
  {
    public Action<string> onConsole = null; //* internal event
    public Action<string, Exception> onException = null; //* internal issue

    private readonly MulticastService cMdns = new MulticastService();

    public void Dispose()
    {
      cMdns.Stop();
      cMdns.Dispose();
    }

    public List<SOLNOTECMdnsService> Browse(string serviceType, int seconds) //* services that answered within seconds
    {
      onConsole?.Invoke("SOLNOTECMdns browse " + serviceType + " " + seconds);
      List<ResourceRecord> records = new List<ResourceRecord>();
      cMdns.AnswerReceived += (s, e) =>
      {
        // Answers arrive on the receive thread while Browse runs; SRV and A records may come as
        // additional records, so both sections are kept.
        lock (records) { records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords)); }
      };
      cMdns.Start();
      //* responders ignore the same query within 1 s, so it is sent again every second
      DateTime end = DateTime.UtcNow.AddSeconds(seconds);
      do
      {
        try
        {
          cMdns.SendQuery(serviceType, type: DnsType.PTR);
        }
        catch (Exception e) { onException?.Invoke("SOLNOTECMdns query", e); }
        // Sleeps the rest of the second, never below zero: with 3 seconds queries go out at about
        // 0, 1 and 2 s; with 0, one query goes out.
        Thread.Sleep((int)Math.Max(0, Math.Min(1000, (end - DateTime.UtcNow).TotalMilliseconds)));
      } while (DateTime.UtcNow < end);

      List<ResourceRecord> r;
      lock (records) { r = records.ToList(); }
      List<SOLNOTECMdnsService> found = new List<SOLNOTECMdnsService>();
      // Each PTR names an instance, its SRV the host, and the host's A record the IPv4 address. An
      // instance that answered several queries is listed once per PTR record received.
      foreach (PTRRecord p in r.OfType<PTRRecord>().Where(p => p.Name == new DomainName(serviceType)))
      {
        SRVRecord srv = r.OfType<SRVRecord>().FirstOrDefault(v => v.Name == p.DomainName);
        ARecord a = srv == null ? null : r.OfType<ARecord>().FirstOrDefault(v => v.Name == srv.Target && v.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        // Labels[0] is the instance label in front of the service type.
        found.Add(new SOLNOTECMdnsService() { Name = p.DomainName.Labels[0], Address = a?.Address.ToString() ?? string.Empty });
      }
      onConsole?.Invoke("SOLNOTECMdns found " + found.Count);
      return found;
    }
  }
}
