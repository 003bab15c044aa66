/*
 * Declares the QR payment ports. IQrPayment performs whole operations. IQrProviderMap splits each
 * operation into building a ProviderRequest from a PayConfig and reading a ProviderResponse back,
 * which matches the request and response types of IProviderHttp.Send.
 */
namespace ZalteRio {
  using System.Collections.Generic;

  public enum QrLevel {
    M,
    H
  }

  public enum QrStatus {
    Pending,
    Paid,
    Expired,
    Cancelled,
    Failed
  }

  public interface IQrPayment {
    string Id { get; }
    QrCaps Caps { get; }
    /// <summary>
    /// Create and Get return request and state objects, Cancel returns nothing, and Refund returns
    /// a PaymentResult.
    /// </summary>
    QrRequest Create(PaymentRequest r);
    QrState Get(string id);
    void Cancel(string id);
    PaymentResult Refund(PaymentRequest r);
    /// <summary>
    /// Returns a bool and hands out an id through the out parameter.
    /// </summary>
    bool VerifyWebhook(IDictionary<string, string> headers, string body, out string id);
  }

  public interface IQrProviderMap {
    string Id { get; }
    QrCaps Caps { get; }
    ProviderRequest Create(PaymentRequest r, PayConfig c);
    QrRequest Created(ProviderResponse answer, PaymentRequest r);
    ProviderRequest Get(string id, PayConfig c);
    QrState State(ProviderResponse answer);
    ProviderRequest Cancel(string id, PayConfig c);
    ProviderRequest Refund(PaymentRequest r, PayConfig c);
    PaymentResult Refunded(ProviderResponse answer, PaymentRequest r);
    bool VerifyWebhook(IDictionary<string, string> headers, string body, PayConfig c, out string id);
  }
}
