using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A comment, one row of Billing.Comments, that an adjustment points at through CommentsKey.
    /// </summary>
    public class Comments : Component, IComments
    {
        public Comments() : base("Billing.Comments", "CommentsKey") { }

        public string Text { get { return Get<string>("Text"); } set { this["Text"] = value; } }
    }
}
