/*
 * Caches per-account direct-debit cycle days and a list of holidays so that extract dates can be
 * worked out without repeated database trips. LoadDirectDebitSetupCycleDays runs one query for
 * accounts whose direct debit overlaps the billing period. It stores each account's cycle day in
 * _list and loads the holidays from billingFrom onwards. The per-account CalculateExtractDate
 * overload reads both, so it must be called after that load. The other overload loads the holidays
 * itself if needed, and each load is skipped once its flag is set.
 */
namespace Welririx.Billing.BillingCommon.Cache
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Core;
    using Core.AccessControl;
    using Core.Business;
    using Core.Data;
    using Core.MemberPattern;

    public class DirectDebitSetupCache : Dictionary<int, int>
    {
        /// <summary>
        /// Maps account key to direct-debit cycle day of month. Only LoadDirectDebitSetupCycleDays
        /// fills it, and that method also uses it as its lock object.
        /// </summary>
        private readonly Dictionary<int, int> _list = new Dictionary<int, int>();

        #region Privates

        /// <summary>
        /// Set after the account query has been processed, even when it returned no rows, so the
        /// query is not run again on this instance.
        /// </summary>
        private bool _accountDebitCyclesLoaded;

        #endregion
        #region Holiday list cache

        /// <summary>
        /// Cache of holidays from the effective date forwards
        /// </summary>
        /// <remarks>
        /// Used to calculate extract dates.  We use this to avoid multiple trips to the db to get 
        /// the number of business days from a number of due dates.
        /// </remarks>
        private readonly IList<DateTime> _holidayCache = new List<DateTime>();
        /// <summary>
        /// Shared by both loaders. Whichever runs first under the _holidayCache lock fills the list
        /// from its own billingFrom, and later calls reuse that list whatever date they pass.
        /// </summary>
        private bool _isHolidayCollectionLoaded;

        #endregion Holiday list cache

        #region Public Methods

        public void LoadDirectDebitSetupCycleDays(IAccessUser accessUser, DateTime billingFrom, DateTime billingTo)
        {
            // Checked once without the lock so later calls skip locking, and again inside it so a
            // thread that waited does not run the query a second time.
            if (!_accountDebitCyclesLoaded)
            {
                lock (_list)
                {
                    if (!_accountDebitCyclesLoaded)
                    {
                        DataSet dsResults = FetchAccountDirectDebit(accessUser, billingFrom, billingTo);
                        if(dsResults != null && dsResults.Tables.Count>0 && dsResults.Tables[0].Rows.Count>0)
                        {
                            for (int index = 0; index < dsResults.Tables[0].Rows.Count; index++)
                            {
                                int accountKey = Converter.CastToInt(dsResults.Tables[0].Rows[index]["ACCOUNTKEY"]);
                                // The query selects distinct key and cycle pairs, so an account
                                // with two cycles returns two rows; only the first one read is
                                // kept.
                                if (!_list.ContainsKey(accountKey))
                                {
                                    _list.Add(accountKey, Converter.CastToInt(dsResults.Tables[0].Rows[index]["DIRECDEBITCYCLE"]));
                                }
                            }
                        }

                        // Holidays are loaded here as well, once and under the holiday lock, so
                        // the per-account CalculateExtractDate overload has its holiday list. It
                        // never loads holidays itself.
                        lock (_holidayCache)
                        {
                            if (!_isHolidayCollectionLoaded)
                            {
                                LoadHolidays(accessUser, billingFrom).Assert("Unable to load the holiday collection");
                                _isHolidayCollectionLoaded = true;
                            }
                        }
                        _accountDebitCyclesLoaded = true;
                    }
                }
            }
        }
        #endregion Public Methods

        #region Privates

        private Result LoadHolidays(IAccessUser accessUser, DateTime billingFrom)
        {
            Result result = Result.Success;

            // Loads every holiday on or after billingFrom and appends each to _holidayCache. The
            // reader is read and disposed only when ExecSQL succeeds, and the Result goes back to
            // the caller.
            string sqlString = "select HOLDATE from RESOURCES.HOLIDAY where HOLDATE >= @fromDate";

            DBParameterCollection parameters = new DBParameterCollection
                {
                    new DBParameter("@fromDate", billingFrom, DbType.DateTime),
                };

            IDataReader reader;
            result += DataServices.ExecSQL(accessUser.UsersDefaultProvider, sqlString, parameters, out reader);

            if (result.IsSuccess)
            {
                using (reader)
                {
                    while (reader.Read())
                    {
                        // Only the date part is kept, matching the .Date applied to the bill due
                        // date before business days are added.
                        _holidayCache.Add(Convert.ToDateTime(reader[0]).Date);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns accounts that have account activity with Billkey 1 and a direct debit in force
        /// during the period. In force means effective on or before billingTo and, by the
        /// expression GetNullFunc builds over expiredate for the provider's vendor, expiring on or
        /// after billingFrom. A failed query throws ResultException instead of returning.
        /// </summary>
        private DataSet FetchAccountDirectDebit(IAccessUser accessUser, DateTime billingFrom, DateTime billingTo)
        {
            Result result = Result.Success;
            DataSet accountDebitRows = new DataSet();

            DBParameterCollection parameters = new DBParameterCollection
                {
                    new DBParameter("@EffectiveToDate", billingTo, System.Data.DbType.DateTime),
                    new DBParameter("@EffectiveFromDate", billingFrom, System.Data.DbType.DateTime)
                };
 
            DBParameter billdatep;
 
            string sqlQuery = @" SELECT DISTINCT AccountDirectDebit.AccountKey, DirecDebitCycle "
                              + " FROM Billing.AccountDirectDebit AccountDirectDebit "
                              + " INNER JOIN Billing.AccountActivity AccountActivity ON AccountActivity.AccountKey = AccountDirectDebit.Accountkey "
                              + " WHERE AccountActivity.Billkey = 1 "
                              + " AND AccountDirectDebit.EffectiveDate <= @EffectiveToDate "
                              + " AND " + HelperMethods.GetNullFunc(accessUser.GetProvider().PlatformVendor, "expiredate", billingFrom, "@BillingFrom", out billdatep) + " >= @EffectiveFromDate";

            // GetNullFunc hands back the parameter its generated expression names, so it is added
            // to the collection next to the two effective-date parameters.
            parameters.Add(billdatep);
 
            result += DatabaseOperations.ExecuteSelectQuery(sqlQuery, parameters, accessUser, ref accountDebitRows);

            if (result.HasFailed)
                throw new ResultException(result);

            return accountDebitRows;
        }

        #endregion

        /// <summary>
        /// Adds extractDateDays business days to the date part of billDueDate, skipping cached
        /// holidays. On first use it loads the holiday list, using the same double-checked flag as
        /// LoadDirectDebitSetupCycleDays.
        /// </summary>
        public DateTime CalculateExtractDate(IAccessUser accessUser, DateTime billingFrom, DateTime billDueDate, int extractDateDays)
        {
            if (!_isHolidayCollectionLoaded)
            {
                lock (_holidayCache)
                {
                    if (!_isHolidayCollectionLoaded)
                    {
                        LoadHolidays(accessUser, billingFrom).Assert("Unable to load the holiday collection");       
                        _isHolidayCollectionLoaded = true;
                    }
                }
            }

            return DateUtils.AddBusinessDays(billDueDate.Date, extractDateDays, _holidayCache);   
        }

        /// <summary>
        /// Returns NullDefault.DateTimeDefault for an account that is not cached. It returns
        /// billDueDate unchanged when the cycle day is not above NullDefault.IntDefault. Otherwise
        /// it takes the cycle day in the due month if that day is not later than the due day, else
        /// in the previous month, and then adds extractDateDays business days.
        /// </summary>
        public DateTime CalculateExtractDate(DateTime billDueDate, int accountKey, int extractDateDays)
        {
            var value = NullDefault.DateTimeDefault;
            
            if (_list.ContainsKey(accountKey))
            {
                var dayOfMonth = _list[accountKey];
                value = billDueDate;					// Default to BillDue date

                if(dayOfMonth>NullDefault.IntDefault)
                {
                    var billDueDay = billDueDate.Day;
                    int extractDateMonth;
                    int extractDateYear;
                    if (dayOfMonth <= billDueDay)	// If the day of the month is lower or equal to billDueDay
                    {
                        extractDateMonth = billDueDate.Month;
                        extractDateYear = billDueDate.Year;
                    }
                    else	// dayOfMonth > billDueDate
                    {
                        // January has no earlier month in the same year, so a cycle day after the
                        // due day rolls back to December of the prior year. For example, cycle day
                        // 20 with a bill due on 5 January gives 20 December of the year before.
                        if (billDueDate.Month == 1)
                        {
                            extractDateMonth = 12;
                            extractDateYear = billDueDate.Year - 1;
                        }
                        else
                        {
                            extractDateMonth = billDueDate.Month - 1;
                            extractDateYear = billDueDate.Year;
                        }
                    }

                    // Clamps the cycle day to the month length. For example, cycle day 31 with a
                    // bill due on 15 March picks February, and Math.Min yields 28, or 29 in a leap
                    // year, instead of an invalid day.
                    var daysInMonth = DateTime.DaysInMonth(extractDateYear, extractDateMonth);
                    value = new DateTime(extractDateYear, extractDateMonth, Math.Min(dayOfMonth, daysInMonth));
                    value = DateUtils.AddBusinessDays(value, extractDateDays, _holidayCache);
                }
            }

            return value;
        }
        

    }
}
