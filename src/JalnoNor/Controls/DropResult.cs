namespace JalnoNor.Controls
{
    /// <summary>
    /// Answer of a drop zone listener; only Accept shows the zone.
    /// </summary>
    public enum DropResult
    {
        None,
        Accept
    }
}
