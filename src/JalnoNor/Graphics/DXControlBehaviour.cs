namespace JalnoNor.Graphics
{
    /// <summary>
    /// Extra behaviour given to a control through DXControl.SetupBehaviour.
    /// </summary>
    public enum DXControlBehaviour
    {
        None = 0,
        RadioButton
    }
}
