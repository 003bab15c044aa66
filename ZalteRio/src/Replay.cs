/*
 * Declares the replay ports: a protector that wraps and unwraps queue bytes, a random byte source,
 * and the reasons a replay stops.
 */
namespace ZalteRio {
    public interface IQueueProtector {
        byte[] Protect(byte[] plain);
        byte[] Unprotect(byte[] data);
    }

    public interface IRandomSource {
        void GetBytes(byte[] buffer);
    }

    public enum ReplayStop {
        None,
        Network,
        ReadOnly,
        Unauthorized,
        Refused,
        Wait
    }
}
