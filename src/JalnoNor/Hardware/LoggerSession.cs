namespace JalnoNor.Hardware
{
    /// <summary>
    /// Session type the logger reports in the "type" argument of its session reply
    /// (LoggerCommands.GetSessionId). Any type other than the two below is a fresh logger.
    /// </summary>
    public enum LoggerSession : byte
    {
        /// <summary>No session stored: the logger is fresh.</summary>
        Fresh = 0,
        /// <summary>The logger holds a session made by the host application.</summary>
        NewLogger_HostIsInstrument = 1,
        /// <summary>The logger holds no host state and works as an instrument by itself.</summary>
        NoState_SelfIsInstrument = 2,
    }
}
