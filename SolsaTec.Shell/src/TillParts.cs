namespace SolsaTec.Shell;

/// <summary>An order held on the cloud, as the bundle carries it.</summary>
public sealed class TillHeld
{
    public long No;
    public object? Doc;
}

/// <summary>A manager's approval kept for one sale.</summary>
public sealed class TillApproval
{
}

/// <summary>The self-service kiosk's state.</summary>
public sealed class TillKiosk
{
}

/// <summary>The till's card and QR payments.</summary>
public sealed class TillPayments
{
}
