namespace xLab.Enums
{
    /// <summary>
    /// Preset entries of a bound list; their ids are below 1.
    /// </summary>
    public enum eBsAdditions
    {
        eBS_INVALID = -1
    }
}
