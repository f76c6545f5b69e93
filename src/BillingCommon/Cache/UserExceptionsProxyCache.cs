/*
 * Lazily caches, per bill type key, the collection of user exception codes for the Penalties
 * process as of RunDate. On a miss it needs a current user from UserSecurityService, then creates
 * the component, loads it and stores it only when data was found. Failed or empty loads are
 * reported in the Result and retried on the next call.
 */
using System;
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Security;

namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>
    /// In memory cache for user exceptions
    /// </summary>
    /// 
    /// <remarks>
    /// In testing this caused the Charge Penalties process to run 20% quicker.
    /// </remarks>
    /// 
    /// <example><![CDATA[
    /// UserExceptionsProxyCache cache = null;
    /// if (batchProcess.CacheServices.TryGetValue(typeof (UserExceptionsProxyCache).Name, out cache).IsSuccess)
    /// {
    ///     // Check For User Exceptions
    ///     IBatchProcessExceptionCollection usersProxy;
    ///     result += cache.TryGetValue(BillType.FeeDefinitionKey, out usersProxy);
    /// }
    /// ]]></example>
    public class UserExceptionsProxyCache : Dictionary<int, IBatchProcessExceptionCollection>
    {
        /// <summary>
        /// Passed to the exception-code load for each new key. Entries already cached keep the
        /// codes that were loaded with the RunDate of that time.
        /// </summary>
        public DateTime RunDate { get; set; }

        public Result TryGetValue(int billTypeKey, out IBatchProcessExceptionCollection userExceptionsProxy)
        {
            var result = Result.Success;

            // Uses the base dictionary lookup explicitly, because this overload takes the same
            // parameters.
            if (!base.TryGetValue(billTypeKey, out userExceptionsProxy))
            {
                // No point in making user security service a dependancy. 
                if (!UserSecurityService.IsCurrentUserAvailable)
                    throw new ApplicationException("Unable to get the current user from the UserSecurityService");

                var newBatchProcessException =
                    ServerApplication.NewComponent<IBatchProcessExceptionCollection>(
                        UserSecurityService.CurrentUser);

                if (newBatchProcessException != null)
                {
                    newBatchProcessException.BatchFlags |= HelperMethods.AdjustBatchFlagOptions();

                    // Always asks for the Penalties process type, so the bill type key alone
                    // selects the entry.
                    result += newBatchProcessException.LoadUserExceptionCodesForProcess(billTypeKey, UserExceptionProcessType.Penalties, RunDate);

                    // An empty result counts as a miss, so a bill type with no exception codes is
                    // queried again on every call.
                    if (result.IsSuccess && !result.IsNoDataFound)
                    {
                        Add(billTypeKey, newBatchProcessException);
                        userExceptionsProxy = newBatchProcessException;
                    }
                    else
                    {
                        result += new Result(this, 2519999, ResultSeverity.Error,
                            "No Batch Process Exception Collection found for Bill Type Key=" + billTypeKey + " ." +
                            Converter.ResultToString(result));
                    }
                }
                else
                {
                    result += new Result(this, 2519980, ResultSeverity.Error,
                        "Unable to allocate Batch Process Exception Collection in TryGetValue(). " +
                        Converter.ResultToString(result));
                }
            }
            return result;
        }
    }
}
