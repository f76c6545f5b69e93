/*
 * Builds the paged lists of adjustment approvals by joining account adjustments and deposit
 * adjustments into one union query. Each public Get method picks one filter builder per table for
 * its stage, passes the filters with fresh column lists to UnionAllAdjustments, and hands the
 * union to CustomViews.RunQuery only if result is still successful. The filter builders read the
 * current employee and the WelririxDecimals feature switch each time they run, so the generated
 * query varies with user and switch. Column and filter collections are created anew per call
 * because UnionAllAdjustments appends to the ones it receives.
 */
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;
using Welririx.Core.Security;
using Welririx.Resources;

namespace Welririx.Billing.BillingCommon {
    /// <summary>
    /// These are classes to generate views used by Action Item
    /// </summary>
	public static partial class CustomViews
	{
        public static partial class Adjustments
        {
	       	/// <summary>
	       	/// For Review adjustments for account type and deposit type.
	       	/// </summary>
	       	/// <param name="adjustmentsTable"></param>
            /// <param name="adjustmentWheres"></param>
            /// <param name="isAdvancedApproval">Is Bill approval or Account approval.</param>
            /// <returns>Welririx.Core.Result</returns>
            public static Result GetForReviewAdjustments(out DataTablePager adjustmentsTable, DBOperativeCollection adjustmentWheres, DBOperativeCollection depositAdjustmentWheres, Boolean isAdvancedApproval)
            {
                Result result = Welririx.Core.Result.Success;
                // The out table stays null unless RunQuery fills it, so callers get null when
                // building the union fails.
                adjustmentsTable = null;

                DBUnionCollection adjustmentUnion;

                // Standard review matches approval status S for both tables. Advanced review calls
                // FilterByForReviewAdvanced, which instead matches the adjustment's own status S
                // or E. The empty prefix selects the account paths and "Deposit" selects the
                // deposit paths.
                if (!isAdvancedApproval)
                {
                    adjustmentUnion = UnionAllAdjustments(SelectAccountAdjustments(),
                                                          FilterByForReviewAccountAdjustments(adjustmentWheres),
                                                          SelectDepositAdjustments(),
                                                          FilterByForReviewDepositAdjustments(depositAdjustmentWheres),
                                                          result);
                }
                else
                {
                    adjustmentUnion = UnionAllAdjustments(SelectAccountAdjustments(),
                                                          FilterByForReviewAdvanced(adjustmentWheres, ""),
                                                          SelectDepositAdjustments(),
                                                          FilterByForReviewAdvanced(depositAdjustmentWheres, "Deposit"),
                                                          result);
                }

                // The query runs only when building the union left result successful; otherwise
                // adjustmentsTable keeps the null set above.
                if (result.IsSuccess)
                {
                    result += CustomViews.RunQuery(adjustmentUnion, null, out adjustmentsTable);
                }

                return result;
            }

            /// <summary>
            /// For Review adjustments for account type and deposit type.
            /// </summary>
            /// <param name="adjustmentsTable"></param>
            /// <param name="adjustmentWheres"></param>
            /// <returns>Welririx.Core.Result</returns>
            public static Result GetForReviewAdjustments(out DataTablePager adjustmentsTable, DBOperativeCollection adjustmentWheres, DBOperativeCollection depositAdjustmentWheres)
            {
                // Defaults to standard review, so the filters come from
                // FilterByForReviewAccountAdjustments and FilterByForReviewDepositAdjustments.
                return GetForReviewAdjustments(out adjustmentsTable, adjustmentWheres, depositAdjustmentWheres, false);
            }

	       	/// <summary>
	       	/// Submitted and Pending adjustments for account type and deposit type.
	       	/// </summary>
	       	/// <param name="adjustmentsTable"></param>
	       	/// <param name="whereForReviewAdjustments">From DB Operatives</param>
	       	/// <returns>Welririx.Core.Result</returns>
            public static Result GetSubmittedPendingAdjustments(out DataTablePager adjustmentsTable, DBOperativeCollection whereForReviewAdjustments, DBOperativeCollection whereForReviewDepositAdjustments)
            {
                Result result = Welririx.Core.Result.Success;
                adjustmentsTable = null;

                // Lists adjustments the current employee submitted that still await a decision.
                // Each where collection is a set of extra caller conditions for its own table,
                // added only when it is not empty.
                DBUnionCollection adjustmentUnion = UnionAllAdjustments(SelectAccountAdjustments(),
                                                                        FilterBySubmittedPendingAccountAdjustments(
                                                                            whereForReviewAdjustments),
                                                                        SelectDepositAdjustments(),
                                                                        FilterBySubmittedPendingDepositAdjustments(
                                                                            whereForReviewDepositAdjustments), result);

                if (result.IsSuccess)
                {
                    result += CustomViews.RunQuery(adjustmentUnion, null, out adjustmentsTable);
                }                

                return result;
            }


	       	/// <summary>
	       	/// Reviewed adjustments for account type and deposit type.
	       	/// </summary>
	       	/// <param name="adjustmentsTable"></param>
	       	/// <param name="approvalAmountFrom"></param>
	       	/// <param name="approvalAmountTo"></param>
	       	/// <returns>Welririx.Core.Result</returns>
            public static Result GetReviewedAdjustments(out DataTablePager adjustmentsTable, decimal approvalAmountFrom, decimal approvalAmountTo)
            {
                Result result = Welririx.Core.Result.Success;
                adjustmentsTable = null;

                // Both branches keep approved (A) or rejected (R) rows that the current employee
                // submitted. The two amounts narrow the rows further, as traced in the reviewed
                // filter builders.
                DBUnionCollection adjustmentUnion = UnionAllAdjustments(SelectAccountAdjustments(),
                                                                       FilterByReviewedAccountAdjustments(approvalAmountFrom, approvalAmountTo),
                                                                       SelectDepositAdjustments(),
                                                                       FilterByReviewedDepositAdjustments(approvalAmountFrom, approvalAmountTo),
                                                                       result);

                if (result.IsSuccess)
                {
                    result += CustomViews.RunQuery(adjustmentUnion, null, out adjustmentsTable);
                }                

                return result;
            }

            /// <summary>
            /// Same reviewed list with no amount range: the parameterless filter overloads pass
            /// NullDefault.DecimalDefault for both bounds, which turns the amount conditions off.
            /// </summary>
            public static Result GetReviewedAdjustments(out DataTablePager adjustmentsTable)
            {
                Result result = Welririx.Core.Result.Success;
                adjustmentsTable = null;
                
                DBUnionCollection adjustmentUnion = UnionAllAdjustments(SelectAccountAdjustments(),
                                                                        FilterByReviewedAccountAdjustments(),
                                                                        SelectDepositAdjustments(),
                                                                        FilterByReviewedDepositAdjustments(),
                                                                        result);

                if (result.IsSuccess)
                {
                    result += CustomViews.RunQuery(adjustmentUnion, null, out adjustmentsTable);
                }                

                return result;
            }

            /// <summary>
            /// Changes all four collections it is given. Each select gets a TRANTABLE marker
            /// column, 'A' for account rows and 'D' for deposit rows, and each filter gets a
            /// not-null test on its approval key, so passing the same collections twice would add
            /// these entries twice. The account branch is added to the union before the deposit
            /// branch.
            /// </summary>
            public static DBUnionCollection UnionAllAdjustments(DBOperativeCollection adjustmentSelect, DBOperativeCollection adjustmentWhere,
                                                                DBOperativeCollection depositAdjustmentSelect, DBOperativeCollection depositAdjustmentWhere,
                                                                Result res)
            {
                DBUnionCollection adjustmentUnion = new DBUnionCollection();
                // The schema loader is chosen by the current user's provider, the same provider
                // RunQuery uses to initialise its data source.
                SchemaLoader sl = ServerApplication.GetSchemaLoader(CustomViews.UserInfo.GetProvider());
                // Free-form text goes into the select list as written, so it carries its own
                // leading comma. The marker tells a consumer of the combined table which table
                // each row came from.
                adjustmentSelect.Add(new IDOpFreeForm(",'A' AS TRANTABLE"));
                // Keeps only rows that have an approval record, by requiring a non-null approval
                // key.
                adjustmentWhere.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.AdjustmentApprovalKey", ComparisonOperator.IsNotNull, 1));
                CDBSchema schemaAdj = new CDBSchema();
                // Schema information is gathered from both the select and the filter, so every
                // path either one uses can be resolved. Each call's result is added into res.
                res += sl.AddBestEffortSchemaInformation(adjustmentSelect, ref schemaAdj);
                res += sl.AddBestEffortSchemaInformation(adjustmentWhere, ref schemaAdj);
                adjustmentUnion.AddUnion(adjustmentSelect, adjustmentWhere, schemaAdj);

                // The deposit branch is built the same way, but with its own CDBSchema because its
                // paths run through the deposit approval tables.
                depositAdjustmentSelect.Add(new IDOpFreeForm(",'D' AS TRANTABLE"));
                depositAdjustmentWhere.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustmentApprovalKey", ComparisonOperator.IsNotNull, 1));
                CDBSchema schemaDepAdj = new CDBSchema();
                res += sl.AddBestEffortSchemaInformation(depositAdjustmentSelect, ref schemaDepAdj);
                res += sl.AddBestEffortSchemaInformation(depositAdjustmentWhere, ref schemaDepAdj);
                adjustmentUnion.AddUnion(depositAdjustmentSelect, depositAdjustmentWhere, schemaDepAdj);
                return adjustmentUnion;
            }

            /// <summary>
            /// Full Select query for Deposit type adjustments
            /// </summary>
            /// <returns>Welririx.Core.Data.DBOperativeCollection</returns>
            public static DBOperativeCollection SelectDepositAdjustments()
            {
               
                // The blank literal fills the LineItem and Bill text columns, which deposit rows
                // have no source for. On Oracle it is cast to nvarchar2(255) so its type matches
                // the text columns it is unioned with; other vendors use the plain quoted space.
                string blankText = "' '";
                if (UserSecurityService.CurrentUser.GetProvider().PlatformVendor == PlatformVendor.Oracle)
                {
                    blankText = "cast(' ' as nvarchar2(255))";
                }
                
                // Entries must stay in the same order as SelectAccountAdjustments. Both lists have
                // 32 entries, and each position here feeds the same union column as the entry at
                // that position there, so adding, removing or moving one entry means changing both
                // lists.
                DBOperativeCollection ops = new DBOperativeCollection();
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustmentApprovalKey"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.Status"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.SubmittedBy.EmployeeID").AliasColumn("SubmittedBy"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.ApprovedBy.EmployeeID").AliasColumn("ApprovedBy"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.RejectedBy.EmployeeID").AliasColumn("RejectedBy"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.ApprovalDateTime").AliasColumn("ApprovalDateTime"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.RejectionDateTime").AliasColumn("RejectionDateTime"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.SubmissionDateTime").AliasColumn("SubmissionDateTime"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.ApprovalComments.Text").AliasColumn("ApprovalComments"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.RejectionComments.Text").AliasColumn("RejectionComments"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.SubmissionComments.Text").AliasColumn("SubmissionComments"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.DepositAdjustmentKey").AliasColumn("AdjustmentKey"));
                // Deposit rows take the constant 1 in the LineItemKey column and again in BillKey
                // below, while the LineItem and Bill columns get the blank text.
                ops.Add(new IDOpFreeForm(", 1 AS LineItemKey"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.Priority.Code"));
                // Deposit rows always use the absolute amount as ApprovalAmount, whatever the
                // WelririxDecimals switch says; an Amount of -250 gives 250.
                ops.Add(new IDOpFreeForm(", abs(Amount) AS ApprovalAmount"));
                // Each deposit row counts as one adjustment, while account rows read
                // AdjustmentCount from the adjustment.
                ops.Add(new IDOpFreeForm(", 1 AS AdjustmentCount"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.Account.BillingCycle").AliasColumn("BillingCycle"));
                ops.Add(new IDOpFreeForm(", " + blankText + " AS LineItem"));
                ops.Add(new IDOpFreeForm(", 1 AS BillKey"));
                ops.Add(new IDOpFreeForm(", " + blankText + " AS Bill"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.AdjustedBy.EmployeeID").AliasColumn("AdjustedBy"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.AdjustmentDateTime").AliasColumn("AdjustmentDateTime"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.Account.AccountKey"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.Account.Number").AliasColumn("AccountNumber"));
                // The deposit's own bill type fills both the AdjustmentBillType and BillBillType
                // columns, since a deposit row has no bill to take the second one from.
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.BillType.BillType").AliasColumn("AdjustmentBillType"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.BillType.BillType").AliasColumn("BillBillType"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.AdjustmentTypeSetup.Code").AliasColumn("AdjustmentType"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.Reason.Code").AliasColumn("Reason"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.Amount").AliasColumn("Amount"));
                // Deposit rows use the fixed designator 3, while account rows read
                // TransactionDesignator from the adjustment.
                ops.Add(new IDOpFreeForm(", 3 AS TransactionDesignator"));
                // This unaliased bill type sits in the position of the account list's computed
                // BillType column.
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.BillType.BillType"));
                // SourceType for deposit rows is the constant 'Deposit'; the account list computes
                // 'Line Item' or 'Account' in the same position.
                ops.Add(new IDOpFreeForm(", 'Deposit' AS SourceType"));
                return ops;
            }

            /// <summary>
            /// Column list for account adjustments, read through AdjustmentApproval. Its order must
            /// match SelectDepositAdjustments position by position, and UnionAllAdjustments appends
            /// the TRANTABLE marker after the last entry.
            /// </summary>
            public static DBOperativeCollection SelectAccountAdjustments()
            {
                DBOperativeCollection ops = new DBOperativeCollection();
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.AdjustmentApprovalKey"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Status"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.SubmittedBy.EmployeeID").AliasColumn("SubmittedBy"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.ApprovedBy.EmployeeID").AliasColumn("ApprovedBy"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.RejectedBy.EmployeeID").AliasColumn("RejectedBy"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.ApprovalDateTime").AliasColumn("ApprovalDateTime"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.RejectionDateTime").AliasColumn("RejectionDateTime"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.SubmissionDateTime").AliasColumn("SubmissionDateTime"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.ApprovalComments.Text").AliasColumn("ApprovalComments"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.RejectionComments.Text").AliasColumn("RejectionComments"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.SubmissionComments.Text").AliasColumn("SubmissionComments"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.AdjustmentKey").AliasColumn("AdjustmentKey"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.LineItem.LineItemKey"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.Priority.Code"));
                // With WelririxDecimals on, ApprovalAmount is the stored
                // Adjustment.ApprovalAmount. With it off, ApprovalAmount is the absolute Amount,
                // so -80.50 becomes 80.50.
                if (HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.WelririxDecimals))
                {
                    ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.ApprovalAmount"));
                }
                else
                {
                    ops.Add(new IDOpFreeForm(", abs(Amount) AS ApprovalAmount"));
                }
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.AdjustmentCount"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.Account.BillingCycle").AliasColumn("BillingCycle"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.LineItem.LineItemSetup.Code").AliasColumn("LineItem"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.LineItem.Bill.BillKey"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.LineItem.Bill.BillNumber").AliasColumn("Bill"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.AdjustedBy.EmployeeID").AliasColumn("AdjustedBy"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.AdjustmentDateTime").AliasColumn("AdjustmentDateTime"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.Account.AccountKey"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.Account.Number").AliasColumn("AccountNumber"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.BillType.BillType").AliasColumn("AdjustmentBillType"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.LineItem.Bill.BillType.BillType").AliasColumn("BillBillType"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.AdjustmentTypeSetup.Code").AliasColumn("AdjustmentType"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.Reason.Code").AliasColumn("Reason"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.Amount").AliasColumn("Amount"));
                ops.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.TransactionDesignator").AliasColumn("TransactionDesignator"));
                // The {0} to {2} placeholders are filled from the operatives passed after the
                // format text. A LineItemKey above 1 takes the bill's bill type and any other key
                // takes the adjustment's own. For example, key 57 gives the bill's type, while key
                // 1 or a null key, which fails the SQL test, gives the adjustment's type.
                ops.Add(new IDOpFreeForm(", (case when {0}>1 then {1} else {2} end) As BillType",
                    new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.LineItem.LineItemKey"),
                                                                            new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.LineItem.Bill.BillType.BillType"),
                                                                            new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.BillType.BillType")));
                // SourceType uses the same LineItemKey test: a key above 1 yields 'Line Item', and
                // anything else, including null, yields 'Account'.
                ops.Add(new IDOpFreeForm(", (case when {0}>1 then 'Line Item' else 'Account' end) As SourceType",
                    new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Adjustment.LineItem.LineItemKey")));
                return ops;
            }

            /// <summary>
            /// Builds the deposit filter for adjustments the current employee submitted that still
            /// await a decision. With WelririxDecimals off, only the approval record's status S
            /// counts. With the switch on, the deposit adjustment's own status S or E counts, and
            /// the two tests are nested together with Concatinator.Or.
            /// </summary>
            public static DBOperativeCollection FilterBySubmittedPendingDepositAdjustments(
                DBOperativeCollection whereForPendingDepositAdjustments)
            {
                DBOperativeCollection wheres = new DBOperativeCollection();
                if (!HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.WelririxDecimals))
                {
                    wheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.Status", ComparisonOperator.Contains, "S"));
                }
                else
                {
                    DBOperativeCollection adjWhereStatus = new DBOperativeCollection();
                    adjWhereStatus.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustment.Status",
                                                              ComparisonOperator.Contains, 'S'));
                    adjWhereStatus.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustment.Status",
                        ComparisonOperator.Contains, 'E')); 
                    wheres.Add(new IDOpNestCollection(adjWhereStatus, Concatinator.Or, Concatinator.None));
                }
                // Hidden approval records are left out. SubmittedBy is compared with the current
                // employee's EmployeeID, which is read when the filter is built.
                wheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.IsDisplayed", ComparisonOperator.Contains, "Y"));
                wheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.SubmittedBy", ComparisonOperator.Contains, CustomViews.UserInfo.Employee.EmployeeID));

             
                // Caller conditions are added as one nested group, and only when there is at least
                // one, so an empty collection adds nothing.
                if (whereForPendingDepositAdjustments.Count > 0)
                {
                    wheres.Add(new IDOpNestCollection(whereForPendingDepositAdjustments, Concatinator.None, Concatinator.None));
                }
                return wheres;
            }

            /// <summary>
            /// Account counterpart of FilterBySubmittedPendingDepositAdjustments, with the same
            /// switch-dependent status tests on the AdjustmentApproval and Adjustment paths.
            /// </summary>
            public static DBOperativeCollection FilterBySubmittedPendingAccountAdjustments(DBOperativeCollection wherePendingAdjustments)
            {
                DBOperativeCollection wheres = new DBOperativeCollection();
                if (!HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.WelririxDecimals))
                {
                    wheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Status", ComparisonOperator.Contains, "S"));
                }
                else
                {
                    DBOperativeCollection adjWhereStatus = new DBOperativeCollection();
                    adjWhereStatus.Add(new IDOperativeByCommonID(BILLING_FAMILY, "Adjustment.Status",
                                                              ComparisonOperator.Contains, 'S'));
                    adjWhereStatus.Add(new IDOperativeByCommonID(BILLING_FAMILY, "Adjustment.Status",
                        ComparisonOperator.Contains, 'E')); 
                    wheres.Add(new IDOpNestCollection(adjWhereStatus, Concatinator.Or, Concatinator.None));
                }
                wheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.SubmittedBy", ComparisonOperator.Contains, CustomViews.UserInfo.Employee.EmployeeID));
                wheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.IsDisplayed", ComparisonOperator.Contains, "Y"));
                if (wherePendingAdjustments.Count > 0)
                {
                    wheres.Add(new IDOpNestCollection(wherePendingAdjustments, Concatinator.None, Concatinator.None));
                }
                return wheres;
            }


            /// <summary>
            /// Reviewed deposit filter with no amount range: both bounds are
            /// NullDefault.DecimalDefault, so applyAmountWheres is false and only the status,
            /// display and submitter conditions apply.
            /// </summary>
            public static DBOperativeCollection FilterByReviewedDepositAdjustments()
            {
                return  FilterByReviewedDepositAdjustments(NullDefault.DecimalDefault, NullDefault.DecimalDefault);
            }

            /// <summary>
            /// Filters deposit adjustments the current employee submitted that were approved (A) or
            /// rejected (R), with an optional amount range that matches both signs. With
            /// WelririxDecimals on, the status is read from the deposit adjustment; with it off,
            /// from its approval record. Unlike the account version, the amount test always uses
            /// the signed Amount, whatever the switch says.
            /// </summary>
            public static DBOperativeCollection FilterByReviewedDepositAdjustments(decimal approvalAmountFrom, decimal approvalAmountTo)
            {
                DBOperativeCollection depositAdjWheres = new DBOperativeCollection();
                DBOperativeCollection adjStatusCollectionWhere = new DBOperativeCollection();
                DBOperativeCollection approvedNegativeAmount = new DBOperativeCollection();
                DBOperativeCollection approvedAmountOrWhere = new DBOperativeCollection();
                DBOperativeCollection positiveAmount = new DBOperativeCollection();
                DBOperativeCollection negativeAmount = new DBOperativeCollection();

                if (HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.WelririxDecimals))
                {
                    adjStatusCollectionWhere.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.Status",
                                                                           ComparisonOperator.Contains,
                                                                           "A"));
                    adjStatusCollectionWhere.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.DepositAdjustment.Status",
                                                                          ComparisonOperator.Contains,
                                                                          "R"));

                }
                else
                {
                    adjStatusCollectionWhere.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.Status", ComparisonOperator.Contains, "A"));
                    adjStatusCollectionWhere.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.Status", ComparisonOperator.Contains, "R"));
                }
                // The two status tests are wrapped in one nest built with Concatinator.Or, which
                // keeps them together as a group ahead of the display and submitter conditions.
                depositAdjWheres.Add(new IDOpNestCollection(adjStatusCollectionWhere, Concatinator.Or, Concatinator.None));
                depositAdjWheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.IsDisplayed", ComparisonOperator.Contains, "Y"));
                depositAdjWheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.SubmittedBy", ComparisonOperator.Contains, CustomViews.UserInfo.Employee.EmployeeID));

                // A bound equal to NullDefault.DecimalDefault counts as not supplied. The amount
                // conditions are added when either bound was supplied.
                bool applyAmountWheres = approvalAmountFrom != NullDefault.DecimalDefault || approvalAmountTo != NullDefault.DecimalDefault;
                if (applyAmountWheres)
                {
                    // A missing upper bound is replaced with 999999999 so the range has two ends.
                    // For example, a lower bound of 100 with no upper bound gives the ranges 100
                    // to 999999999 and -999999999 to -100. The lower bound is used as passed, so
                    // when only the upper bound is given, the default value goes into the
                    // comparisons.
                    if (approvalAmountTo == NullDefault.DecimalDefault)
                    {
                        approvalAmountTo = 999999999;
                    }

                    // The group built here holds a status R test, followed by the nested amount
                    // ranges, which are added with Concatinator.Or as the nest's second argument.
                    // The whole group then joins the filter as a single nested entry.
                    approvedNegativeAmount.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustment.Status", ComparisonOperator.Contains, "R"));
                    // Positive range: Amount from approvalAmountFrom to approvalAmountTo,
                    // inclusive at both ends.
                    positiveAmount.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustment.Amount", ComparisonOperator.GreaterThanOrEqual,
                                                                                                                        approvalAmountFrom));
                    positiveAmount.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustment.Amount", ComparisonOperator.LessThanOrEqual,
                                                                                                                        approvalAmountTo));

                    approvedAmountOrWhere.Add(new IDOpNestCollection(positiveAmount, Concatinator.None, Concatinator.None));
                    // The negative range mirrors the positive one as Amount from -to to -from. So
                    // bounds of 100 and 500 accept -500 through -100 as well as 100 through 500.
                    negativeAmount.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustment.Amount", ComparisonOperator.GreaterThanOrEqual, -approvalAmountTo));
                    negativeAmount.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustment.Amount", ComparisonOperator.LessThanOrEqual, -approvalAmountFrom));
                    approvedAmountOrWhere.Add(new IDOpNestCollection(negativeAmount, Concatinator.None, Concatinator.Or));

                    approvedNegativeAmount.Add(new IDOpNestCollection(approvedAmountOrWhere, Concatinator.None, Concatinator.Or));

                    depositAdjWheres.Add(new IDOpNestCollection(approvedNegativeAmount, Concatinator.None, Concatinator.None));
                }
                return depositAdjWheres;
            }

            /// <summary>
            /// Reviewed account filter with no amount range: both bounds are
            /// NullDefault.DecimalDefault, so only the display, status and submitter conditions
            /// apply.
            /// </summary>
            public static DBOperativeCollection FilterByReviewedAccountAdjustments()
            {
                return FilterByReviewedAccountAdjustments(NullDefault.DecimalDefault, NullDefault.DecimalDefault);
            }

            /// <summary>
            /// Account counterpart of the reviewed deposit filter: displayed adjustments the
            /// current employee submitted that were approved (A) or rejected (R), with an optional
            /// amount range whose form depends on the WelririxDecimals switch.
            /// </summary>
            public static DBOperativeCollection FilterByReviewedAccountAdjustments(decimal approvalAmountFrom, decimal approvalAmountTo)
            {
                DBOperativeCollection wheres = new DBOperativeCollection();
                DBOperativeCollection adjWhereStatus = new DBOperativeCollection();
                DBOperativeCollection approvedAmountAndWhere = new DBOperativeCollection();
                DBOperativeCollection approvedNegativeAmount = new DBOperativeCollection();
                DBOperativeCollection approvedAmountOrWhere = new DBOperativeCollection();
                DBOperativeCollection positiveAmount = new DBOperativeCollection();
                DBOperativeCollection negativeAmount = new DBOperativeCollection();

                wheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.IsDisplayed", ComparisonOperator.Contains, "Y"));
                // The status comes from the adjustment itself when WelririxDecimals is on, and
                // from the approval record when it is off.
                if (HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.WelririxDecimals))
                {
                    adjWhereStatus.Add(new IDOperativeByCommonID(BILLING_FAMILY, "Adjustment.Status", ComparisonOperator.Contains, "A"));
                    adjWhereStatus.Add(new IDOperativeByCommonID(BILLING_FAMILY, "Adjustment.Status", ComparisonOperator.Contains,
                                                                 "R"));
                    wheres.Add(new IDOpNestCollection(adjWhereStatus, Concatinator.Or, Concatinator.None));
                }
                else
                {
                    adjWhereStatus.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Status", ComparisonOperator.Contains, "A"));
                    adjWhereStatus.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Status", ComparisonOperator.Contains, "R"));
                    wheres.Add(new IDOpNestCollection(adjWhereStatus, Concatinator.Or, Concatinator.None));
                }
                // Only the current employee's own submissions are kept, so the reviewed list
                // covers just what that employee sent for approval.
                wheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.SubmittedBy", ComparisonOperator.Contains, CustomViews.UserInfo.Employee.EmployeeID));

                bool applyAmountWheres = approvalAmountFrom != NullDefault.DecimalDefault || approvalAmountTo != NullDefault.DecimalDefault;
                if (applyAmountWheres)
                {
                    // With WelririxDecimals on, the range is checked against
                    // Adjustment.ApprovalAmount and each bound is added only if it was supplied.
                    // So a lower bound of 100 alone gives ApprovalAmount >= 100, with no upper
                    // limit and no 999999999 replacement.
                    if (HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.WelririxDecimals))
                    {
                        approvedNegativeAmount.Add(new IDOperativeByCommonID(BILLING_FAMILY, "Adjustment.Status",
                            ComparisonOperator.Contains, "R"));
                        if (approvalAmountFrom != NullDefault.DecimalDefault)
                        {
                            approvedAmountAndWhere.Add(new IDOperativeByCommonID(BILLING_FAMILY, "Adjustment.ApprovalAmount", ComparisonOperator.GreaterThanOrEqual,
                                                                                                                             approvalAmountFrom));
                        }
                        if (approvalAmountTo != NullDefault.DecimalDefault)
                        {
                            approvedAmountAndWhere.Add(new IDOperativeByCommonID(BILLING_FAMILY, "Adjustment.ApprovalAmount", ComparisonOperator.LessThanOrEqual,
                                                                                                                            approvalAmountTo));
                        }
                        // The bound tests are grouped in one nest added after the status R test
                        // with Concatinator.Or as its second argument, the same arrangement the
                        // deposit builder uses.
                        approvedNegativeAmount.Add(new IDOpNestCollection(approvedAmountAndWhere, Concatinator.None, Concatinator.Or));

                        wheres.Add(new IDOpNestCollection(approvedNegativeAmount, Concatinator.None, Concatinator.None));
                    }
                    else
                    {
                        // Without the switch, the range is applied to the signed Amount in both
                        // directions, as in FilterByReviewedDepositAdjustments. A missing upper
                        // bound becomes 999999999, so a lower bound of 20 gives 20 to 999999999
                        // and -999999999 to -20.
                        if (approvalAmountTo == NullDefault.DecimalDefault)
                        {
                            approvalAmountTo = 999999999;
                        }

                        approvedNegativeAmount.Add(new IDOperativeByCommonID(BILLING_FAMILY, "Adjustment.Status", ComparisonOperator.Contains, "R"));
                        positiveAmount.Add(new IDOperativeByCommonID(BILLING_FAMILY, "Adjustment.Amount", ComparisonOperator.GreaterThanOrEqual,
                                                                                                                        approvalAmountFrom));
                        positiveAmount.Add(new IDOperativeByCommonID(BILLING_FAMILY, "Adjustment.Amount", ComparisonOperator.LessThanOrEqual,
                                                                                                                        approvalAmountTo));

                        approvedAmountOrWhere.Add(new IDOpNestCollection(positiveAmount, Concatinator.None, Concatinator.None));
                        negativeAmount.Add(new IDOperativeByCommonID(BILLING_FAMILY, "Adjustment.Amount", ComparisonOperator.GreaterThanOrEqual, -approvalAmountTo));
                        negativeAmount.Add(new IDOperativeByCommonID(BILLING_FAMILY, "Adjustment.Amount", ComparisonOperator.LessThanOrEqual, -approvalAmountFrom));
                        approvedAmountOrWhere.Add(new IDOpNestCollection(negativeAmount, Concatinator.None, Concatinator.Or));

                        approvedNegativeAmount.Add(new IDOpNestCollection(approvedAmountOrWhere, Concatinator.None, Concatinator.Or));

                        wheres.Add(new IDOpNestCollection(approvedNegativeAmount, Concatinator.None, Concatinator.None));
                    }
                }
                return wheres;
            }

            /// <summary>
            /// Filters deposit adjustments waiting for review by someone else: approval status S,
            /// displayed, and SubmittedBy different from the current employee, so the employee's
            /// own submissions are excluded.
            /// </summary>
            public static DBOperativeCollection FilterByForReviewDepositAdjustments(DBOperativeCollection DepositAdjustmentWheres)
            {

                char status = 'S';

                DBOperativeCollection depositAdjWheres = new DBOperativeCollection();
                depositAdjWheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.Status", ComparisonOperator.Contains, status));
                depositAdjWheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.IsDisplayed", ComparisonOperator.Contains, "Y"));
                depositAdjWheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "DepositAdjustmentApproval.SubmittedBy", ComparisonOperator.IsNot, CustomViews.UserInfo.Employee.EmployeeID));
                // Caller conditions are nested as one group, and only when at least one is
                // present.
                if (DepositAdjustmentWheres.Count > 0)
                {
                    depositAdjWheres.Add(new IDOpNestCollection(DepositAdjustmentWheres, Concatinator.None, Concatinator.None));
                }


                return depositAdjWheres;

            }

            /// <summary>
            /// Account counterpart of FilterByForReviewDepositAdjustments, with the same three
            /// conditions on the AdjustmentApproval paths.
            /// </summary>
            public static DBOperativeCollection FilterByForReviewAccountAdjustments(DBOperativeCollection adjustmentWheres)
            {
                
                char status = 'S';

                DBOperativeCollection wheres = new DBOperativeCollection();
                wheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.Status", ComparisonOperator.Contains, status));
                wheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.IsDisplayed", ComparisonOperator.Contains, "Y"));
                wheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, "AdjustmentApproval.SubmittedBy", ComparisonOperator.IsNot,CustomViews.UserInfo.Employee.EmployeeID));
                if (adjustmentWheres.Count > 0)
                {
                    wheres.Add(new IDOpNestCollection(adjustmentWheres, Concatinator.None, Concatinator.None));
                }


                return wheres;
            }

            /// <summary>
            /// Advanced-approval version of the for-review filters, used for either table.
            /// forDeposit is prepended to each property path, so "" reads AdjustmentApproval and
            /// Adjustment, while "Deposit" reads DepositAdjustmentApproval and DepositAdjustment.
            /// </summary>
            public static DBOperativeCollection FilterByForReviewAdvanced(DBOperativeCollection adjustmentWheres, string forDeposit)
            {
                DBOperativeCollection wheres = new DBOperativeCollection();
                // Example: with forDeposit set to "Deposit", this path becomes
                // DepositAdjustmentApproval.IsDisplayed.
                wheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, forDeposit + "AdjustmentApproval.IsDisplayed", ComparisonOperator.Contains, "Y"));
                wheres.Add(new IDOperativeByCommonID(BILLING_FAMILY, forDeposit + "AdjustmentApproval.SubmittedBy", ComparisonOperator.IsNot, CustomViews.UserInfo.Employee.EmployeeID));

                DBOperativeCollection adjWhereStatus = new DBOperativeCollection();
                // Status S or E is accepted on the adjustment record itself, nested with
                // Concatinator.Or, and the WelririxDecimals switch is not consulted.
                adjWhereStatus.Add(new IDOperativeByCommonID(BILLING_FAMILY, forDeposit + "Adjustment.Status", ComparisonOperator.Contains, 'S'));
                adjWhereStatus.Add(new IDOperativeByCommonID(BILLING_FAMILY, forDeposit + "Adjustment.Status", ComparisonOperator.Contains, 'E'));
                wheres.Add(new IDOpNestCollection(adjWhereStatus, Concatinator.Or, Concatinator.None));

                // Caller conditions are added as one nested group only when the collection is not
                // empty.
                if (adjustmentWheres.Count > 0)
                {
                    wheres.Add(new IDOpNestCollection(adjustmentWheres, Concatinator.None, Concatinator.None));
                }
                return wheres;
            }
        }
	}
}
