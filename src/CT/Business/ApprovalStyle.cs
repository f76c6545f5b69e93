namespace Welririx.CT.Business
{
    /// <summary>
    /// How a scheme moves an item the submitter cannot approve; the values are the codes of
    /// CT.ApprovalScheme.ApprovalStyle.
    /// </summary>
    public enum ApprovalStyle
    {
        /// <summary>Only the submitter's first level is checked; otherwise the item goes to the level above it.</summary>
        Direct = 'D',

        /// <summary>The submitter's authority carries the item up the consecutive levels the submitter holds.</summary>
        Hierarchical = 'H'
    }
}
