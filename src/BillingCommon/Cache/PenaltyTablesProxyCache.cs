/*
 * Lazily caches, per penalty code key, a penalty table collection holding the newest table
 * effective on or before RunDate. TryGetValue returns a cached entry directly. On a miss it builds
 * the component for the current user, loads it through GetPenaltyTables and stores it only when
 * data was found, so failed keys are retried on the next call. RunDate must be set before the
 * first miss, and entries already cached are not refreshed when it changes.
 */
namespace Welririx.Billing.BillingCommon.Cache
{
    using System;
    using System.Collections.Generic;
    using Core;
    using Core.Data;
    using Core.Data.Paging;
    using Core.Security;

    /// <summary>
    /// In memory cache for penalty tables
    /// </summary>
    /// 
    /// <remarks>
    /// In testing this caused the Charge Penalties process to run 20% quicker.
    /// </remarks>
    /// 
    /// <example><![CDATA[
    /// PenaltyTablesProxyCache cache = null;
    /// if (batchProcess.CacheServices.TryGetValue(typeof (PenaltyTablesProxyCache).Name, out cache).IsSuccess)
    /// {
    ///     // Check For Corrupted Item
    ///     IPenaltyTableCollection penaltiesProxy;
    ///     result += cache.TryGetValue(penaltyCode.PenaltyCodeKey, out penaltiesProxy);
    /// }
    /// ]]></example>
    public class PenaltyTablesProxyCache : Dictionary<int, IPenaltyTableCollection>
    {
        /// <summary>
        /// Cut-off for the EffectiveDate filter, read each time a key is loaded rather than when it
        /// is stored.
        /// </summary>
        public DateTime RunDate { get; set; }

        public Result TryGetValue(int penaltyCodeKey, out IPenaltyTableCollection penaltyTablesProxy)
        {
            var result = Result.Success;

            // Calls the base dictionary lookup explicitly, since this class's own TryGetValue
            // takes the same parameters.
            if (!base.TryGetValue(penaltyCodeKey, out penaltyTablesProxy))
            {
                // No point in making user security service a dependancy. 
                if (!UserSecurityService.IsCurrentUserAvailable)
                    throw new ApplicationException("Unable to get the current user from the UserSecurityService");

                var newPenaltyTables =
                    ServerApplication.NewComponent<IPenaltyTableCollection>(
                        UserSecurityService.CurrentUser);

                if (newPenaltyTables != null)
                {
                    // Adds the flags from AdjustBatchFlagOptions to whatever flags the new
                    // component already has.
                    newPenaltyTables.BatchFlags |= HelperMethods.AdjustBatchFlagOptions();
                    result += GetPenaltyTables(penaltyCodeKey, ref newPenaltyTables);

                    // A successful load that found no data counts as a failure: nothing is cached
                    // and an error is added to the returned Result.
                    if (result.IsSuccess && !result.IsNoDataFound)
                    {
                        Add(penaltyCodeKey, newPenaltyTables);
                        penaltyTablesProxy = newPenaltyTables;
                    }
                    else
                    {
                        result += new Result(this, 2519999, ResultSeverity.Error,
                            "No Penalty Table Collection found for Penalty Code Key=" + penaltyCodeKey + " ." +
                            Converter.ResultToString(result));
                    }
                }
                else
                {
                    result += new Result(this, 2519980, ResultSeverity.Error,
                        "Unable to allocate Penalty Table Collection in TryGetValue(). " +
                        Converter.ResultToString(result));
                }
            }
            return result;
        }

        private Result GetPenaltyTables(int penaltyCodeKey, ref IPenaltyTableCollection penaltyTablesProxy)
        {
            var result = Result.Success;

            var idoPenaltyTable = new DBOperativeCollection
                {
                    new IDOperativeByCommonID("Billing", "PenaltyTable")
                };

            var idoPenaltyTableWhere = new DBOperativeCollection
                {
                    new IDOperativeByCommonID("Billing", "PenaltyTable.PenaltyCode", ComparisonOperator.Equal, penaltyCodeKey),
                    new IDOperativeByCommonID("Billing", "PenaltyTable.EffectiveDate", ComparisonOperator.LessThanOrEqualTo, RunDate)
                };

            var idoPenaltyTableOrderBy = new DBOperativeCollection
                {
                    new IDOperativeByCommonID("Billing", "PenaltyTable.EffectiveDate", OrderByDirection.DescendingOrder)
                };

            // Together with the descending EffectiveDate order, a limit of one record keeps only
            // the newest table not after RunDate. For example, tables effective in three
            // successive years with RunDate in the second year leave just the second table.
            penaltyTablesProxy.MaxRecords = 1;
            result += penaltyTablesProxy.Load(idoPenaltyTable, idoPenaltyTableWhere, idoPenaltyTableOrderBy);

            return result;
        }
    }
}
