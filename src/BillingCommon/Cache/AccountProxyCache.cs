using System;
using System.Collections.Generic;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.Security;


namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>
    /// Caching class for Account proxies 
    /// </summary>
    /// <remarks>
    /// Derived from Dictionary<int, IAccount> 
    /// where int is the AccountKey and the object contains the account proxy
    /// </remarks>
    public class AccountProxyCache : Dictionary<int, IAccount>
    {
        /// <summary>
        /// Tries to get an account proxy out of the cache or adds it if it's not in the cache
        /// </summary>
        /// <param name="accountKey">AccountKey</param>
        /// <param name="accountProxy">Gets or sets the Account Proxy</param>
        /// <returns>Result indicating success or failure of the operation</returns>
        public Result TryGetValue(int accountKey, out IAccount accountProxy)
        {
            // Returns the cached proxy when present. Otherwise it loads the account by key and
            // caches it only on a successful load that found data.
            Result result = Result.Success;

            if (!base.TryGetValue(accountKey, out accountProxy))
            {
                // Loading needs the current user; without one, this method throws rather than
                // returning a failed Result.
                if (!UserSecurityService.IsCurrentUserAvailable)
                {
                    throw new ApplicationException("Unable to get the current user from the UserSecurityService");
                }


                IAccount iAccountProxy = ServerApplication.NewComponent<IAccount>(UserSecurityService.CurrentUser);
                if (iAccountProxy != null)
                {
                    iAccountProxy.AccountKey = accountKey;
                    result += iAccountProxy.LoadByKey();
                    //if load is successful, add the proxy to the cache
                    if (result.IsSuccess && !result.IsNoDataFound)
                    {
                        Add(accountKey, iAccountProxy);
                        accountProxy = iAccountProxy;
                    }
                    else
                    {
                        // On a failed load nothing is cached, so the next call for the same key
                        // tries the load again. The out value stays null.
                        result += new Result(this,
                                             (long) BillingBusinessLayerMessages.NO_ACCOUNT_FOUND_FOR_ACCOUNTKEY,
                                             ResultSeverity.Error,
                                             "No Account found for AccountKey=" + accountKey + " ." +
                                             Converter.ResultToString(result));
                    }

                }
                else
                {
                    result += new Result(this,
                                         (long) BillingBusinessLayerMessages.UNABLE_TO_ALLOCATE_ACCOUNT,
                                         ResultSeverity.Error,
                                         "Unable to allocate Account object in TryGetValue(). " +
                                         Converter.ResultToString(result));
                }
            }

            return result;
        }
    }
}
