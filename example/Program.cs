using System;
using System.Data;
using System.Globalization;
using System.Linq;
using Welririx.Billing;
using Welririx.Billing.BillingCommon;
using Welririx.Billing.Debits;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Configuration;
using Welririx.Core.Data.Provider;
using Welririx.Resources;

namespace Welririx.Billing.Example
{
    /// <summary>
    /// Starts the server application stand-in on the database that WELRIRIX_DB names and calls the
    /// billing libraries.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            var user = new AccessUser(new Employee { EmployeeID = "EXAMPLE" }, new PgSqlProvider(Environment.GetEnvironmentVariable("WELRIRIX_DB")));
            ServerApplication.Start(new SysConfig { Culture = new CultureInfo("en-NZ"), LogDestinationFile = "logs/Welririx.log" }, user);

            decimal cash = 12.34m, rounding;
            new Rounding().DetermineAmountToRound("Cash", ref cash, out rounding);
            Console.WriteLine("Cash 12.34 is taken as {0} (rounding {1})", cash, rounding);

            var result = BillingProcessContextService.RunInContext(new PenaltyRunContext(7), () =>
            {
                Console.WriteLine("In context: {0} #{1}", BillingProcessContextService.CurrentSourceType, BillingProcessContextService.CurrentSourceKey);
                return Result.Success;
            });
            Console.WriteLine("Context run: {0}", result.IsSuccess ? "success" : result.ToString());

            var debits = new DataTable();
            foreach (var column in new[] { "TypeIndicator", "LineItemKey", "PenaltyKey", "AccountKey", "DebitKey", "BillTypeKey", "DesigType", "BillingFamily", "BillKey", "BillDueDate", "LineItemPending", "AllocatedAmount", "UnpaidAmount", "PaidStatus", "AddDateTime", "PaySpecificOrder", "BillTypePayOrder", "PayOrder", "PayAppRule", "PayDepositFirst" })
                debits.Columns.Add(column);
            debits.Rows.Add("10", "1001", "1", "1000", "5", "3", "10", null, "1001", null, null, "0", "40.00", "N", null, "0", "2", "0", null, "N");
            debits.Rows.Add("1", "1", "1", "1000", "6", "2", "10", null, "1", null, null, "0", "15.00", "N", null, "0", "1", "0", null, "N");
            debits.Rows.Add("10", "1002", "4", "1000", "7", "1", "8", null, "1002", null, null, "0", "2.50", "N", null, "0", "0", "0", null, "N");
            var billType = ServerApplication.NewComponent<IBillType>();
            billType.BillTypeKey = 2;
            foreach (var debit in DebitService.SortUnpaidDebitsPerBillTypePayOrder(billType, DebitService.LoadDebits(debits)))
                Console.WriteLine("Debit {0} ({1}) bill type {2}: {3}", debit.DebitKey, debit.GetType().Name, debit.BillTypeKey, debit.UnpaidAmount);
            return 0;
        }
    }
}
