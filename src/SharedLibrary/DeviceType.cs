namespace Torritix.Services.PHome.SharedLibrary
{
    /// <summary>
    /// Device types arrive as numbers from the console and are parsed or cast; no value is named in
    /// the code.
    /// </summary>
    public enum DeviceType
    {
    }
}
