/*
 * One-off charge contract, implemented by OneoffCharge, which also implements
 * IPaidStatusFlagManager; LineItem relies on that when it casts a debt's one-off charge.
 */
using System;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Resources;

namespace Welririx.Billing
{
    /// <summary>
    /// A one-off charge to an account.
    /// </summary>
    public interface IOneoffCharge : IComponent
    {
        int OneoffChargeKey { get; set; }
        IAccount Account { get; set; }
        decimal Amount { get; set; }
        /// <summary>
        /// In OneoffCharge, reading this returns a new Employee that holds only the stored employee
        /// ID.
        /// </summary>
        IEmployee ChargedBy { get; set; }
        DateTime ChargedDateTime { get; set; }
        bool IsFullyPaid { get; set; }
        ILineItemSetup LineItemSetup { get; }
        /// <summary>
        /// In OneoffCharge, each read loads the transactions from the database again.
        /// </summary>
        IAccountTransactionCollection AccountTransactions { get; }
        Result SetPaidStatusFlag(bool isPaid);
        Result GetOneoffChargePayOffAmount(ref double amount);
    }
}
