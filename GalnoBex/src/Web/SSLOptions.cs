namespace GalnoBex.Web
{
    /// <summary>
    /// Security protocol to set before a request. Stored by name; the second names are the same
    /// options.
    /// </summary>
    public enum SSLOptions
    {
        DEFAULT,
        SSL3,
        TLS1,
        TLS11,
        TLS12,
        TLS13,
        None = DEFAULT,
        Ssl3 = SSL3,
        Tls = TLS1,
        Tls11 = TLS11,
        Tls12 = TLS12
    }
}
