namespace Microsoft.Win32
{
    /// <summary>
    /// This stub holds only the type names. CurrentUser has no setter and is always null.
    /// </summary>
    public class Registry
    {
        public static RegistryKey CurrentUser { get; }
    }
    public class RegistryKey
    {
    }
}
