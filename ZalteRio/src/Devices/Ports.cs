/*
 * Declares how TCP device links and HTTP links are opened to a host and port with a timeout. Both
 * link types are IDisposable.
 */
namespace ZalteRio.Devices {
  using System;

  public interface IBridgeLinks {
    IDeviceLink Tcp(string host, int port, int timeoutMs);
    IHttpLink Http(string host, int port, int timeoutMs);
  }

  public interface IDeviceLink : IDisposable {
    void Send(byte[] payload);
    byte[] Receive(int timeoutMs);
  }

  public interface IHttpLink : IDisposable {
    void Send(HttpExchange x, int timeoutMs);
  }
}
