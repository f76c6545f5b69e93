using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Resources.RateTable
{
    public interface IRateTableDetail : IComponent
    {
        int RateTableDetailKey { get; set; }
    }
}
