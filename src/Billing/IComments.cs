namespace Welririx.Billing
{
    public interface IComments
    {
        string Text { get; set; }
    }
}
