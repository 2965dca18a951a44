namespace Torritix.Services.PHome.SharedLibrary
{
    /// <summary>
    /// A table inventory, requested by its number; no value is named in the code.
    /// </summary>
    public enum InventoryType
    {
    }
}
