namespace JalnoNor.Controls
{
    /// <summary>
    /// Drag operation in progress on a DXNumericUpdown.
    /// </summary>
    public enum MoveOp
    {
        None,
        ValueUpDown
    }
}
