namespace Welririx.Billing
{
    /// <summary>
    /// The comments of an adjustment.
    /// </summary>
    public interface IComments
    {
        string Text { get; set; }
    }
}
