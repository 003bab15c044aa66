namespace SolsaTec.Shell;

/// <summary>Whether the till reaches the cloud. Online until a call or the probe finds otherwise.</summary>
public enum TillState
{
    Online,
    Offline,
}
