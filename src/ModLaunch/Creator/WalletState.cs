namespace ModLaunch.Creator;

/// <summary>
/// A wallet's totals and sequence number, with the time of its last update;
/// Zero is the empty wallet.
/// </summary>
public sealed record WalletState(long Balance, long Earned, long Spent, long PaidOut, long ToppedUp, long Seq, string UpdateTime = null)
{
    /// <summary>
    /// All totals and Seq are 0 and UpdateTime is null.
    /// </summary>
    public static readonly WalletState Zero = new(0, 0, 0, 0, 0, 0);
}
