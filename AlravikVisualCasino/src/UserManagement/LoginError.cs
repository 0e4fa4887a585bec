namespace UserManagement;

/// <summary>
/// Why a login was refused; None means it succeeded.
/// </summary>
public enum LoginError
{
    None,
    AuthenticationType,
    BlankEnvironmentUserDomainName,
    BlankEnvironmentUserName,
    BlankPassword,
    Inactive,
    InvalidDomainName,
    InvalidPassword,
    InvalidUsername,
    InvalidUsernamePassword,
    NotDomainLogin,
    TooManyUsers,
    NoProperySelected
}

/// <summary>
/// How a user proves who they are: a local password, the directory (AD), or the Windows session.
/// </summary>
public enum AuthenticationType
{
    AD,
    Local,
    Windows
}

public delegate LoginError LoginEventHandler(string username, string password);
