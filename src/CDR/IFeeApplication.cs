using Welririx.Core;

namespace Welririx.CDR
{
    public interface IFeeApplication
    {
        Result ProcessNextState();
    }
}
