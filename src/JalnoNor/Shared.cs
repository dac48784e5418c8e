namespace JalnoNor
{
    /// <summary>
    /// Program-wide helpers, imported with <c>using static</c>.
    /// </summary>
    public static class Shared
    {
    }
}
