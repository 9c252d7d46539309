namespace SpareDesktopAgent
{
    /// <summary>
    /// One published picture of the account. The service builds a new one for every change and
    /// fills the market, earnings and identities itself, so a reader never sees a half update.
    /// </summary>
    internal sealed class NativeAccountState
    {
        internal bool IsBusy { get; set; }
        // A state with nothing known is a guest's: no account yet, so the e-mail form is offered.
        internal bool IsGuest { get; set; } = true;
        internal bool EarningsEligible { get; set; }
        internal bool VerificationRequired { get; set; }
        internal string AccountLabel { get; set; }
        internal string Message { get; set; }
        internal string Error { get; set; }
        internal MarketHistorySnapshot Market { get; set; }
        internal NativeEarnings Earnings { get; set; }
        internal bool EarningsConnectionFailed { get; set; }
        internal NativeAccountIdentities Identities { get; set; }
    }
}
