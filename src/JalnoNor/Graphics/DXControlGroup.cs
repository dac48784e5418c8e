namespace JalnoNor.Graphics
{
    /// <summary>
    /// Helpers for groups of DX controls, imported with <c>using static</c>.
    /// </summary>
    public static class DXControlGroup
    {
    }
}
