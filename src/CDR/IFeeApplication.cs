using Welririx.Core;

namespace Welririx.CDR
{
    /// <summary>
    /// The application a fee belongs to, moved on by its workflow.
    /// </summary>
    public interface IFeeApplication
    {
        Result ProcessNextState();
    }
}
