/*
 * Declares a disposable terminal byte transport that can be opened, written to, read into a buffer
 * with a timeout, and closed.
 */
namespace ZalteRio {
using System;
using System.Net.Sockets;

public interface ITerminalTransport : IDisposable {
    bool IsOpen { get; }
    void Open();
    void Write(byte[] data);
    int Read(byte[] buffer, int timeoutMs);
    void Close();
}
}
