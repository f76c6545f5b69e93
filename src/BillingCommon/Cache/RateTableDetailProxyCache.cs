using System;
using System.Collections.Generic;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.Security;
using Welririx.Resources.RateTable;

namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>
    /// Caching class for RateTableDetail proxies 
    /// </summary>
    /// <remarks>
    /// Derived from Dictionary<int, IRateTableDetail> 
    /// where int is the RateTableDetailKey and the object contains the rateTableDetail.
    /// </remarks>
    public class RateTableDetailProxyCache : Dictionary<int, IRateTableDetail>
    {
        /// <summary>
        /// Tries to get the component from cache else execute the load methods and store the record in cache.
        /// </summary>
        /// <param name="rateTableDetailKey">RateTableDetailKey</param>
        /// <param name="rateTableDetailProxy">IRateTableDetail</param>
        /// <returns>Result indicating success or failure of the operation</returns>
        public Result TryGetValue(int rateTableDetailKey, out IRateTableDetail rateTableDetailProxy)
        {
            // Returns the cached detail when present. Otherwise it loads the detail by key and
            // caches it only on a successful load that found data.
            Result result = Result.Success;

            if (!base.TryGetValue(rateTableDetailKey, out rateTableDetailProxy))
            {
                // Loading needs the current user; without one, this method throws rather than
                // returning a failed Result.
                if (!UserSecurityService.IsCurrentUserAvailable)
                {
                    throw new ApplicationException("Unable to get the current user from the UserSecurityService");
                }


                IRateTableDetail iRateTableDetailProxy = ServerApplication.NewComponent<IRateTableDetail>(UserSecurityService.CurrentUser);
                if (iRateTableDetailProxy != null)
                {
                    iRateTableDetailProxy.RateTableDetailKey = rateTableDetailKey;
                    result += iRateTableDetailProxy.LoadByKey();
                    //if load is successful, add the proxy to the cache
                    if (result.IsSuccess && !result.IsNoDataFound)
                    {
                        Add(rateTableDetailKey, iRateTableDetailProxy);
                        rateTableDetailProxy = iRateTableDetailProxy;
                    }
                    else
                    {
                        // A failed load caches nothing and leaves the out value null, so a later
                        // call retries. The message code is the account one, even though the key
                        // here is a rate table detail key.
                        result += new Result(this,
                                             (long)BillingBusinessLayerMessages.NO_ACCOUNT_FOUND_FOR_ACCOUNTKEY,
                                             ResultSeverity.Error,
                                             "No RateTableDetail found for RateTableDetailKey=" + rateTableDetailKey + " ." +
                                             Converter.ResultToString(result));
                    }

                }
                else
                {
                    result += new Result(this,
                                         (long)BillingBusinessLayerMessages.UNABLE_TO_ALLOCATE_ACCOUNT,
                                         ResultSeverity.Error,
                                         "Unable to allocate RateTableDetail object in TryGetValue(). " +
                                         Converter.ResultToString(result));
                }
            }

            return result;
        }
    }
}
