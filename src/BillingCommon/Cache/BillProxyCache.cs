using System;
using System.Collections.Generic;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.Security;


namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>
    /// Caching class for Bill proxies 
    /// </summary>
    /// <remarks>
    /// Derived from Dictionary<int, IBill> 
    /// where int is the BillKey and the object contains the bill proxy
    /// </remarks>
    public class BillProxyCache : Dictionary<int, IBill>
    {
        /// <summary>
        /// Tries to get an bill proxy out of the cache or adds it if it's not in the cache
        /// </summary>
        /// <param name="billKey">BillKey</param>
        /// <param name="billProxy">Gets or sets the Bill Proxy</param>
        /// <returns>Result indicating success or failure of the operation</returns>
        public Result TryGetValue(int billKey, out IBill billProxy)
        {
            // Returns the cached bill when present. Otherwise it loads the bill by key and caches
            // it only on a successful load that found data.
            Result result = Result.Success;

            if (!base.TryGetValue(billKey, out billProxy))
            {
                // Loading needs the current user; without one, this method throws rather than
                // returning a failed Result.
                if (!UserSecurityService.IsCurrentUserAvailable)
                {
                    throw new ApplicationException("Unable to get the current user from the UserSecurityService");
                }


                IBill iBillProxy = ServerApplication.NewComponent<IBill>(UserSecurityService.CurrentUser);
                if (iBillProxy != null)
                {
                    iBillProxy.BillKey = billKey;
                    result += iBillProxy.LoadByKey();
                    //if load is successful, add the proxy to the cache
                    if (result.IsSuccess && !result.IsNoDataFound)
                    {
                        Add(billKey, iBillProxy);
                        billProxy = iBillProxy;
                    }
                    else
                    {
                        // A failed load caches nothing and leaves the out value null, so a later
                        // call retries.
                        result += new Result(this,
                                             (long) BillingBusinessLayerMessages.NO_ACCOUNT_FOUND_FOR_ACCOUNTKEY,
                                             ResultSeverity.Error,
                                             "No Bill found for BillKey=" + billKey + " ." +
                                             Converter.ResultToString(result));
                    }
                }
                else
                {
                    result += new Result(this,
                                         (long) BillingBusinessLayerMessages.UNABLE_TO_ALLOCATE_ACCOUNT,
                                         ResultSeverity.Error,
                                         "Unable to allocate Bill object in TryGetValue(). " +
                                         Converter.ResultToString(result));
                }
            }

            return result;
        }
    }
}
