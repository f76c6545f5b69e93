/*
 * Holds the members that the CustomViews views share: the current user, the Billing family name
 * passed with every property path, and RunQuery. RunQuery runs a built union against the current
 * user's data provider and returns its first table with automatic paging on.
 */
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;
using Welririx.Core.Security;

namespace Welririx.Billing.BillingCommon {
	/// <summary>
	/// These are classes to generate views used by Action Item
	/// </summary>
	public static partial class CustomViews {
        /// <summary>
        /// The current user is read on each access rather than cached, so each filter sees
        /// whichever user is current when it is built.
        /// </summary>
        private static IAccessUser UserInfo
        {
            get { return UserSecurityService.CurrentUser; }
        }

        private const string BILLING_FAMILY = "Billing";

        private static Result RunQuery(DBUnionCollection adjustmentUnion,
                                       DBOperativeCollection orderBy, out DataTablePager dataTablePager)
        {
            Result result = Result.Success;
            dataTablePager = null;
            DataSource dbo = new DataSource();
            DataSetPager pager = null;


            if (result.IsSuccess)
            {
                result += dbo.Init(null, UserSecurityService.CurrentUser.GetProvider());
            }
            if (result.IsSuccess)
            {
                if (orderBy != null)
                {
                    result += dbo.Select_AsSingleTable(adjustmentUnion, orderBy, out pager);
                }
                else
                {
                    result += dbo.Select_AsSingleTable(adjustmentUnion, out pager);
                }
            }
            // Only the first table is returned. With no pager or no tables, dataTablePager stays
            // null, even when result reports success.
            if (pager != null && pager.Tables.Count > 0)
            {
                dataTablePager = pager.Tables[0];
                dataTablePager.AutoPage = true;
            }
            return result;
        }

	}
}
