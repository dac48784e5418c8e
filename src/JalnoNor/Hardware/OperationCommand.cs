namespace JalnoNor.Hardware
{
    /// <summary>
    /// First byte of what the logger sends: CommModule.IOTick takes 0xAA as the start of a reply
    /// and 0xAB as the start of a streamed (fired) measurement packet.
    /// </summary>
    public enum OperationCommand : byte
    {
        singleSyncCommand = 0xAA,
        packetSYNC = singleSyncCommand,
        firedPacket = 0xAB,
    }
}
