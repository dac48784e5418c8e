namespace JalnoNor.Hardware
{
    /// <summary>
    /// Constants of the PhysUI (UI extension) protocol.
    /// </summary>
    public static class QUICom
    {
        public static class SentBytePE
        {
            /// <summary>
            /// Widget slots of the extension's display: as many as its pages, of four widgets each.
            /// </summary>
            public const int ExtWidgetsMax = 4;
        }
    }
}
