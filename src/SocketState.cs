namespace CyriBex.Equipment
{
    /// <summary>An item's sockets as stored; Fills may be shorter than Count.</summary>
    public struct SocketState
    {
        public int Count;
        public SocketFill[] Fills;
    }

    /// <summary>One stored socket: its raw text and the gem parsed from it.</summary>
    public struct SocketFill
    {
        public string Raw;
        public bool Empty;
        public bool Known;
        public string GemId;
        public Tier GemTier;
    }
}
