using Welririx.Core.Business;

namespace Welririx.Resources.RateTable
{
    /// <summary>
    /// A rate table detail.
    /// </summary>
    public interface IRateTableDetail : IComponent
    {
        int RateTableDetailKey { get; set; }
    }
}
