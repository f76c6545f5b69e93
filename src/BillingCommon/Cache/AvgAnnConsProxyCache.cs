/*
 * Keeps AvgAnnualConsumptionSetup components in a dictionary keyed by their integer key and loads
 * one on a miss. On a miss, TryGetValue needs a current user and creates an empty component. It
 * then calls GetAverageAnnualConsumptionSetup, which loads the whole setup collection and copies
 * its first record into that component. The filled component is stored under the key it carries
 * after the copy, not under the key that was asked for. Failures are added to an accumulated
 * Result; only a missing user throws.
 */
using System;
using System.Collections.Generic;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.Security;
using Welririx.Core.AccessControl;


namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>
    /// Caching class for AvgAnnualConsumptionSetup components
    /// </summary>
    /// <remarks>
    /// Derived from Dictionary<int, IAvgAnnualConsumptionSetup> 
    /// where int is the AvgAnnualConsumptionSetupKey and the object contains the AvgAnnualConsumptionSetup Component.
    /// </remarks>
    public class AvgAnnConsProxyCache : Dictionary<int, IAvgAnnualConsumptionSetup>
    {
        /// <summary>
        /// Tries to get an AvgAnnualConsumptionSetup out of the cache or adds it if it's not in the cache
        /// </summary>
        /// <param name="avgAnnualConsumptionSetupKey">AvgAnnualConsumptionSetupKey</param>
        /// <param name="avgAnnualConsumptionSetupProxy">Gets or sets the AvgAnnualConsumptionSetup</param>
        /// <returns>Result indicating success or failure of the operation</returns>
        public Result TryGetValue(int avgAnnualConsumptionSetupKey, out IAvgAnnualConsumptionSetup avgAnnualConsumptionSetupProxy)
        {
            Result result = Result.Success;

            // A hit returns Result.Success with the cached component and loads nothing. On a miss
            // the out value stays null unless a load succeeds, so callers must check the Result
            // before using it.
            if (!base.TryGetValue(avgAnnualConsumptionSetupKey, out avgAnnualConsumptionSetupProxy))
            {
                // The user check runs only on a miss. It throws instead of adding to the Result,
                // so cache hits still work when no current user is available.
                if (!UserSecurityService.IsCurrentUserAvailable)
                {
                    throw new ApplicationException("Unable to get the current user from the UserSecurityService");
                }

                IAccessUser user = UserSecurityService.CurrentUser;

                IAvgAnnualConsumptionSetup iAvgAnnualConsumptionSetupProxy = ServerApplication.NewComponent<IAvgAnnualConsumptionSetup>(user);
                if (iAvgAnnualConsumptionSetupProxy != null)
                {
                    // Load the setup record into the object
                    result += GetAverageAnnualConsumptionSetup(ref iAvgAnnualConsumptionSetupProxy,user);

                    //if load is successful, add the proxy to the cache
                    if (result.IsSuccess && !result.IsNoDataFound)
                    {
                        // The requested key plays no part in loading, so the loaded key can differ
                        // from it. Example: asking for 5 when the first setup row has key 1 stores
                        // the entry under 1. A later call for 5 misses again and reloads, and this
                        // check keeps Add from throwing on the existing key 1 while the fresh
                        // component is still returned.
                        if (!ContainsKey(iAvgAnnualConsumptionSetupProxy.AvgAnnualConsumptionSetupKey))
                        {
                            Add(iAvgAnnualConsumptionSetupProxy.AvgAnnualConsumptionSetupKey, iAvgAnnualConsumptionSetupProxy);
                        }
                        avgAnnualConsumptionSetupProxy = iAvgAnnualConsumptionSetupProxy;
                    }
                    else
                    {
                        // Reached when the load reported failure or no data. The out value stays
                        // null, and the text of the earlier result is appended to the new error.
                        result += new Result(this,
                                             (long) BillingBusinessLayerMessages.NO_ACCOUNT_FOUND_FOR_ACCOUNTKEY,
                                             ResultSeverity.Error,
                                             "No Account found for AvgAnnualConsumptionSetupKey=" + avgAnnualConsumptionSetupKey + " ." +
                                             Converter.ResultToString(result));
                    }

                }
                else
                {
                    result += new Result(this,
                                         (long) BillingBusinessLayerMessages.UNABLE_TO_ALLOCATE_ACCOUNT,
                                         ResultSeverity.Error,
                                         "Unable to allocate AvgAnnualConsumptionSetup object in TryGetValue(). " +
                                         Converter.ResultToString(result));
                }
            }

            return result;
        }

        /// <summary>
        /// Loads the Average Annual Consumption Setup record into the component
        /// </summary>
        /// <param name="avgAnnualConsumptionSetup">the AvgAnnualConsumptionSetup component to load</param>
        /// <param name="user">the user responsible for these methods.</param>
        /// <returns></returns>
        private Result GetAverageAnnualConsumptionSetup(ref IAvgAnnualConsumptionSetup avgAnnualConsumptionSetup,IAccessUser user)
        {
            // Starting from success means the IsSuccess check below reflects only the collection
            // load.
            Result result = Result.Success;

            // The collection is created by type name and cast with as, so a factory result of
            // another type also lands in the null branch below.
            IAvgAnnualConsumptionSetupCollection iAvgAnnualConsumptionSetupCollection =
                ServerApplication.NewComponent("Welririx.Billing.AvgAnnualConsumptionSetupCollection", user) as IAvgAnnualConsumptionSetupCollection;
            
            if (iAvgAnnualConsumptionSetupCollection != null)
            {
                // Load all the AvgAnnualConsumptionSetup
                result += iAvgAnnualConsumptionSetupCollection.Load();
                if (result.IsSuccess)
                {
                    // Only the first record of the loaded collection is used, and the target
                    // component's own key has no say in which record that is.
                    if (iAvgAnnualConsumptionSetupCollection.Count > 0)
                    {
                        result += avgAnnualConsumptionSetup.CopyFrom(iAvgAnnualConsumptionSetupCollection[0]);
                    }
                    else
                    {
                        // An empty collection adds a Fatal result and copies nothing, so the
                        // component keeps whatever state the factory gave it.
                        result += new Result(this, (long) BillingBusinessLayerMessages.FAILED_TO_LOAD_AVG_ANNUAL_CONSUMPTION_SETUP_RECORDS,
                                             ResultSeverity.Fatal,
                                             "Could not retrive the setup for Average Annual Consumption in GetAverageAnnualConsumptionSetup().");
                    }
                }
                else
                {
                    result += new Result(this, (long) BillingBusinessLayerMessages.FAILED_TO_LOAD_AVG_ANNUAL_CONSUMPTION_SETUP_RECORDS,
                                         ResultSeverity.Fatal,
                                         "FALIED to load AvgAnnualConsumptionSetup Collection component in GetAverageAnnualConsumptionSetup().");
                }
            }
            else
            {
                result += new Result(this, (long) BillingBusinessLayerMessages.COULD_NOT_LOAD_AVG_ANNUAL_CONSUMPTION_SETUP_RECORDS,
                                     ResultSeverity.Fatal,
                                     "NULL AvgAnnualConsumptionSetup Collection component in GetAverageAnnualConsumptionSetup().");
            }
            return result;
        }
    }
}
