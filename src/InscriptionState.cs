namespace CyriBex.Equipment
{
    /// <summary>An item's inscription slots as stored; Fills may be null or shorter than Count.</summary>
    public struct InscriptionState
    {
        public int Count;
        public InscriptionFill[] Fills;
    }

    /// <summary>One stored inscription slot: its raw text and what was parsed from it.</summary>
    public struct InscriptionFill
    {
        public string Raw;
        public bool Empty;
        public bool Known;
        public string Id;
        public Tier Tier;
        public float Roll;
    }
}
