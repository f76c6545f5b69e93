using System;
using System.Collections.Generic;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.Security;


namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>
    /// Caching class for AccountService proxies 
    /// </summary>
    /// <remarks>
    /// Derived from Dictionary<int, IAccountService> 
    /// where int is the AccountServiceKey and the object contains the account service proxy
    /// </remarks>
    public class AccountServiceProxyCache : Dictionary<int, IAccountService>
    {
        /// <summary>
        /// Tries to get an account service proxy out of the cache or adds it if it's not in the cache
        /// </summary>
        /// <param name="accountServiceKey">AccountServiceKey</param>
        /// <param name="accountServiceProxy">Gets or sets the Account Service Proxy</param>
        /// <returns>Result indicating success or failure of the operation</returns>
        public Result TryGetValue(int accountServiceKey, out IAccountService accountServiceProxy)
        {
            // Returns the cached proxy when present. Otherwise it loads the account service by key
            // and caches it only on a successful load that found data.
            Result result = Result.Success;

            if (!base.TryGetValue(accountServiceKey, out accountServiceProxy))
            {
                // Loading needs the current user; without one, this method throws rather than
                // returning a failed Result.
                if (!UserSecurityService.IsCurrentUserAvailable)
                {
                    throw new ApplicationException("Unable to get the current user from the UserSecurityService");
                }


                IAccountService iAccountServiceProxy = ServerApplication.NewComponent<IAccountService>(UserSecurityService.CurrentUser);
                if (iAccountServiceProxy != null)
                {
                    iAccountServiceProxy.AccountServiceKey = accountServiceKey;
                    result += iAccountServiceProxy.LoadByKey();
                    //if load is successful, add the proxy to the cache
                    if (result.IsSuccess && !result.IsNoDataFound)
                    {
                        Add(accountServiceKey, iAccountServiceProxy);
                        accountServiceProxy = iAccountServiceProxy;
                    }
                    else
                    {
                        // A failed load caches nothing and leaves the out value null, so a later
                        // call retries. The message code is the account one, even though the key
                        // here is an account service key.
                        result += new Result(this,
                                             (long)BillingBusinessLayerMessages.NO_ACCOUNT_FOUND_FOR_ACCOUNTKEY,
                                             ResultSeverity.Error,
                                             "No Account found for AccountServiceKey=" + accountServiceKey + " ." +
                                             Converter.ResultToString(result));
                    }

                }
                else
                {
                    result += new Result(this,
                                         (long)BillingBusinessLayerMessages.UNABLE_TO_ALLOCATE_ACCOUNT,
                                         ResultSeverity.Error,
                                         "Unable to allocate AccountService object in TryGetValue(). " +
                                         Converter.ResultToString(result));
                }
            }

            return result;
        }
    }
}
