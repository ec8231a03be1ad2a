// Stand-in members gameA's Player needs on other owners' game types (plain, written from the plug-in's calls; not the game's code).

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public float m_useDurabilityDrain = 1f;
        }
    }
}

public partial class Piece
{
    public int m_comfort;
}
