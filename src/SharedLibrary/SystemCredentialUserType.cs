namespace Torritix.Services.PHome.SharedLibrary
{
    /// <summary>
    /// The user type the console reports for a credential. None stands for bad credentials, unknown
    /// for a type that cannot be parsed; other types arrive as numbers.
    /// </summary>
    public enum SystemCredentialUserType
    {
        None,
        unknown
    }
}
