namespace SpareDesktopAgent
{
    /// <summary>
    /// The "identities" object of the account overview, named as on the wire: the e-mail the
    /// account is bound to and the WeChat account withdrawals go to, each null until bound.
    /// </summary>
    internal sealed class NativeAccountIdentities
    {
        public string email { get; set; }
        public string wechat { get; set; }
    }
}
