using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using ZalteRio;

namespace SolsaTec.Shell;

/// <summary>Where the till keeps its idempotency sequence.</summary>
public interface IIdentityStore
{
    /// <summary>The next sequence number, written down before it is handed out; never lower than one before.</summary>
    long NextSeq();

    /// <summary>Never hand out anything at or below floor.</summary>
    void RaiseSeq(long floor);
}

/// <summary>The till's own files in its home folder: the sequence, the till id and the identity.</summary>
public sealed class ProfileIdentityStore : IIdentityStore
{
    public const string SeqFile = "seq.txt", TillIdFile = "till-id.txt";
    public readonly string Dir;
    readonly object _lock = new();

    public ProfileIdentityStore(string dir) => Dir = dir;

    /// <summary>A random id for this till, made once and kept.</summary>
    public string TillId
    {
        get
        {
            lock (_lock)
            {
                var p = Path.Combine(Dir, TillIdFile);
                if (File.Exists(p))
                {
                    var id = File.ReadAllText(p).Trim();
                    if (id.Length > 0) return id;
                }
                Directory.CreateDirectory(Dir);
                var made = Guid.NewGuid().ToString("N");
                OfflineQueue.WriteDurable(p, made);
                return made;
            }
        }
    }

    public long NextSeq()
    {
        lock (_lock)
        {
            var n = ReadSeq() + 1;
            WriteSeq(n);
            return n;
        }
    }

    public void RaiseSeq(long floor)
    {
        lock (_lock)
            if (floor > ReadSeq()) WriteSeq(floor);
    }

    long ReadSeq()
    {
        var p = Path.Combine(Dir, SeqFile);
        return File.Exists(p) && long.TryParse(File.ReadAllText(p).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }

    void WriteSeq(long n)
    {
        Directory.CreateDirectory(Dir);
        OfflineQueue.WriteDurable(Path.Combine(Dir, SeqFile), n.ToString(CultureInfo.InvariantCulture));
    }
}

/// <summary>The till's pairing with the cloud, kept protected in identity.bin.</summary>
public sealed class TillIdentity
{
    public const string FileName = "identity.bin";
    public readonly ProfileIdentityStore Store;
    public ICloudTransport Transport = new HttpCloudTransport();
    CloudIdentity? _current;

    public TillIdentity(ProfileIdentityStore store)
    {
        Store = store;
        var p = FilePath;
        if (!File.Exists(p)) return;
        var o = JsonText.Parse(Encoding.UTF8.GetString(Protector.Unprotect(File.ReadAllBytes(p))));
        _current = new CloudIdentity
        {
            ApiBase = JsonText.Str(o, "api"), Device = JsonText.Str(o, "device"), Tenant = JsonText.Str(o, "tenant"),
            Branch = JsonText.Str(o, "branch", "main"), Role = JsonText.Str(o, "role", "till"), Name = JsonText.Str(o, "name"),
            Secret = TillSigning.FromHex(JsonText.Str(o, "secret")),
        };
    }

    string FilePath => Path.Combine(Store.Dir, FileName);
    IQueueProtector Protector => OfflineProtection.For(Store, "identity");

    public CloudIdentity? Current => _current;

    public bool Paired => _current != null && _current.Paired;

    /// <summary>Registers with the cloud under the pairing code and keeps the answer on disk.</summary>
    public CloudIdentity Pair(string apiBase, string code, string name)
    {
        var id = CloudClient.Register(Transport, apiBase, code, "", name, RuntimeInformation.OSDescription, Store.TillId);
        var text = JsonText.Write(JsonText.Obj().Set("api", id.ApiBase).Set("device", id.Device).Set("tenant", id.Tenant)
            .Set("branch", id.Branch).Set("role", id.Role).Set("name", id.Name).Set("secret", TillSigning.Hex(id.Secret)));
        Directory.CreateDirectory(Store.Dir);
        OfflineQueue.WriteDurable(FilePath, Protector.Protect(Encoding.UTF8.GetBytes(text)));
        OfflineProtection.MakePrivate(FilePath);
        _current = id;
        return id;
    }

    public void Unpair()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
        _current = null;
    }
}
