using System;
using System.Collections.Generic;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.Security;


namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>
    /// Caching class for BillType proxies 
    /// </summary>
    /// <remarks>
    /// Derived from Dictionary<int, IBillType> 
    /// where int is the BillTypeKey and the object contains the bill type proxy
    /// </remarks>
    public class BillTypeProxyCache : Dictionary<int, IBillType>
    {
        /// <summary>
        /// Tries to get an bill type proxy out of the cache or adds it if it's not in the cache
        /// </summary>
        /// <param name="billTypeKey">Bill Type Key</param>
        /// <param name="billTypeProxy">Gets or sets the Bill Type Proxy</param>
        /// <returns>Result indicating success or failure of the operation</returns>
        public Result TryGetValue(int billTypeKey, out IBillType billTypeProxy)
        {
            // Returns the cached bill type when present. Otherwise it loads the bill type by key
            // and caches it only on a successful load that found data.
            Result result = Result.Success;

            if (!base.TryGetValue(billTypeKey, out billTypeProxy))
            {
                // Loading needs the current user; without one, this method throws rather than
                // returning a failed Result.
                if (!UserSecurityService.IsCurrentUserAvailable)
                {
                    throw new ApplicationException("Unable to get the current user from the UserSecurityService");
                }


                IBillType iBillTypeProxy = ServerApplication.NewComponent<IBillType>(UserSecurityService.CurrentUser);
                if (iBillTypeProxy != null)
                {
                    iBillTypeProxy.BillTypeKey = billTypeKey;
                    result += iBillTypeProxy.LoadByKey();
                    //if load is successful, add the proxy to the cache
                    if (result.IsSuccess && !result.IsNoDataFound)
                    {
                        Add(billTypeKey, iBillTypeProxy);
                        billTypeProxy = iBillTypeProxy;
                    }
                    else
                    {
                        // A failed load caches nothing and leaves the out value null, so a later
                        // call retries.
                        result += new Result(this,
                                             (long) BillingBusinessLayerMessages.NO_ACCOUNT_FOUND_FOR_ACCOUNTKEY,
                                             ResultSeverity.Error,
                                             "No Bill Type found for BillTypeKey=" + billTypeKey + " ." +
                                             Converter.ResultToString(result));
                    }
                }
                else
                {
                    result += new Result(this,
                                         (long) BillingBusinessLayerMessages.UNABLE_TO_ALLOCATE_ACCOUNT,
                                         ResultSeverity.Error,
                                         "Unable to allocate Bill Type object in TryGetValue(). " +
                                         Converter.ResultToString(result));
                }
            }

            return result;
        }
    }
}
