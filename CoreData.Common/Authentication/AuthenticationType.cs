namespace CoreData.Common.Authentication
{
    /// <summary>
    /// How the user signs in (Basic..NotUsed), how a network drive names the user (Server, Windows,
    /// Adfs) and the HTTP protocol of a web client (NTLM, Kerberos, Passport).
    /// </summary>
    public enum AuthenticationType
    {
        Basic,
        Sso,
        Browser,
        Native,
        NotUsed,
        Server,
        Windows,
        Adfs,
        NTLM,
        Kerberos,
        Passport
    }
}
