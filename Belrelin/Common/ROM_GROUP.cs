namespace Belrelin.Common
{
    /// <summary>
    /// Chip family of a GUI layout; the names are written to the layout XML.
    /// </summary>
    public enum ROM_GROUP
    {
        NOT_SET,
        ATM2_ATM3,
        ATM33,
        ATM34,
    }
}
