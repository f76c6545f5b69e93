namespace Welririx.Billing.BillingCommon
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    using Welririx.CDR;
    using Welririx.Core.AccessControl;
    using Welririx.Core.Business;
    using Welririx.Core.Data;
    using Welririx.Core.Security;
    using Welririx.Core;

    /// <summary>
    /// Helpers shared across billing. The feature switch cache below is per thread, so each thread
    /// builds and clears its own copy.
    /// </summary>
    public static class HelperMethods
    {
        #region Static Fields

        /// <summary>
        /// Let's cache this data...
        /// </summary>
        [ThreadStatic]
        private static IFeatureSwitchesCollection _featureSwitchCollection;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The create parameters.
        /// </summary>
        /// <param name="maxCount">
        /// The max count.
        /// </param>
        /// <param name="accounts">
        /// The accounts.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <returns>
        /// The System.String[].
        /// </returns>
        public static string[] CreateParameters(int maxCount, IEnumerable<int> accounts, DBParameterCollection parameters)
        {
            // Uses "@accntKey" as the name prefix, so the names come out as @accntKey0,
            // @accntKey1, and so on.
            return CreateParameters("@accntKey", maxCount, accounts, parameters);
        }

        public static string[] CreateParameters(string parametername, int maxCount, IEnumerable<int> accounts, DBParameterCollection parameters)
        {
            var createdParameters = new List<DBParameter>();

            // Counted once up front. ElementAt below still walks the sequence again on every slot.
            int count = accounts.Count();

            // When maxCount is zero or negative, nothing is added and an empty array is returned.
            for (int i = 0; i < maxCount; i++)
            {
                var placeholder = parametername + i.ToString();

                int accountKey;

                if (i < count)
                {
                    accountKey = accounts.ElementAt(i);
                }
                else
                {
                    accountKey = 0;
                }

                var systemParam = new DBParameter(placeholder, accountKey, DbType.Int32);

                createdParameters.Add(systemParam);

                // A name already in the collection is left as it is and is not given the new
                // value. Its name is still returned, so callers reusing a collection get the
                // earlier value for that slot.
                if (parameters.Contains(placeholder) == null)
                {
                    parameters.Add(systemParam);
                }
            }

            // The names follow slot order, 0 to maxCount - 1, ready to be joined into an IN list.
            return createdParameters.Select(x => x.ParameterName).ToArray();
        }

        /// <summary>
        /// The select distinct.
        /// </summary>
        /// <param name="tableName">
        /// The table name.
        /// </param>
        /// <param name="sourceTable">
        /// The source table.
        /// </param>
        /// <param name="fieldName">
        /// The field name.
        /// </param>
        /// <returns>
        /// The DataTable.
        /// </returns>
        public static DataTable SelectDistinct(string tableName, DataTable sourceTable, string fieldName)
        {
            var distinctTable = new DataTable(tableName);

            // The result has one column with the same name and type as the source column.
            distinctTable.Columns.Add(fieldName, sourceTable.Columns[fieldName].DataType);

            object lastValue = null;

            // Sorting on the field puts equal values next to each other. That lets a single pass
            // drop repeats by comparing each row only with the one before it.
            foreach (DataRow dr in sourceTable.Select("", fieldName))
            {
                // lastValue is null only before the first row. DBNull is a real object, so a run
                // of DBNull values is reduced to one row by ColumnEqual.
                if (lastValue == null || !(ColumnEqual(lastValue, dr[fieldName])))
                {
                    lastValue = dr[fieldName];

                    distinctTable.Rows.Add(new[] { lastValue });
                }
            }

            return distinctTable;
        }

        /// <summary>
        /// Compile-time strongly typed method to determine if a feature switch is turned on or off.
        /// </summary>
        /// <param name="featureSwitchType">Enumerated list of feature switches. If it does not exist, add it to the enumeration.</param>
        /// <returns>True/false whether or not feature switch is on or off. </returns>
        public static bool IsFeatureSwitchActivated(BillingFeatureSwitches featureSwitchType)
        {
            // Built on the first call on each thread, using whoever is the current user at that
            // moment. Later calls on the same thread reuse it until
            // ClearFeatureSwitchCollectionCache runs.
            if (_featureSwitchCollection == null)
            {
                _featureSwitchCollection = ServerApplication.NewComponent<IFeatureSwitchesCollection>(UserSecurityService.CurrentUser);
            }

            return _featureSwitchCollection.IsActivated(featureSwitchType);
        }

        /// <summary>
        /// Clears only the calling thread's cache, because the field is ThreadStatic. The next
        /// lookup on this thread then builds the collection again.
        /// </summary>
        public static void ClearFeatureSwitchCollectionCache()
        {
            _featureSwitchCollection = null;
        }

        /// <summary>
        /// The column equal.
        /// </summary>
        /// <param name="a">
        /// The a.
        /// </param>
        /// <param name="b">
        /// The b.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        private static bool ColumnEqual(object a, object b)
        {
            // DBNull is tested before Equals, so two DBNull values count as equal and a DBNull
            // never matches a real value.
            if (a == DBNull.Value && b == DBNull.Value)
            {
                return true; // Both are DBNull.Value.
            }

            if (a == DBNull.Value || b == DBNull.Value)
            {
                return false; // Only one is DBNull.Value.
            }

            // Equals works on boxed values here, so an Int32 5 and an Int64 5 do not count as
            // equal.
            return a.Equals(b); // Value type standard comparison.
        }

        public static ComponentBatchFlags AdjustBatchFlagOptions()
        {
            // The batch always ignores parent components. The flags added below only switch off
            // checks and defer work.
            var batchFlags = ComponentBatchFlags.IgnoreParentComponents;

            batchFlags |= ComponentBatchFlags.SkipUpdateCheck;                 // performance enhancement.
            batchFlags |= ComponentBatchFlags.SkipDBNullProcessing;            // performance enhancement.
            batchFlags |= ComponentBatchFlags.OrphanedDetailsRemovalDeferred;  // performance enhancement.

            return batchFlags;
        }

        [Obsolete("This method is no longer supported.  Use a GetNullFunc().")]
        public static string GetNullFunctionByPlatformVendor(bool isSqlServer)
        {
            var nullFunction = "ISNULL";

            // Any platform other than SQL Server gets NVL.
            if (!isSqlServer)
            {
                nullFunction = "NVL";
            }

            return nullFunction;
        }

        /// <summary>
        /// Returns the vendor-specific SQL null testing function along with the parameter as a DBParameter object.
        /// </summary>
        /// <param name="vendor"></param>
        /// <param name="field"></param>
        /// <param name="inValue"></param>
        /// <param name="parameterName"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static string GetNullFunc(PlatformVendor vendor, string field, DateTime inValue, string parameterName, out DBParameter parameter)
        {
            // The out parameter carries the value, and the returned text refers to it only by
            // name. The caller has to add the parameter to the command's collection.
            parameter = new DBParameter(parameterName, inValue, DbType.DateTime);
            return GetNullFunc(vendor, field, parameterName);
        }

        /// <summary>
        /// Returns the vendor-specific SQL null testing function along with the parameter as a DBParameter object.
        /// </summary>
        /// <param name="vendor"></param>
        /// <param name="field"></param>
        /// <param name="inValue"></param>
        /// <param name="parameterName"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static string GetNullFunc(PlatformVendor vendor, string field, int inValue, string parameterName, out DBParameter parameter)
        {
            // An int value is still sent as DbType.Decimal, the same as the double and decimal
            // overloads.
            parameter = new DBParameter(parameterName, inValue, DbType.Decimal);
            return GetNullFunc(vendor, field, parameterName);
        }

        /// <summary>
        /// Returns the vendor-specific SQL null testing function along with the parameter as a DBParameter object.
        /// </summary>
        /// <param name="vendor"></param>
        /// <param name="field"></param>
        /// <param name="inValue"></param>
        /// <param name="parameterName"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static string GetNullFunc(PlatformVendor vendor, string field, double inValue, string parameterName, out DBParameter parameter)
        {
            parameter = new DBParameter(parameterName, inValue, DbType.Decimal);
            return GetNullFunc(vendor, field, parameterName);
        }

        /// <summary>
        /// Returns the vendor-specific SQL null testing function along with the parameter as a DBParameter object.
        /// </summary>
        /// <param name="vendor"></param>
        /// <param name="field"></param>
        /// <param name="inValue"></param>
        /// <param name="parameterName"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static string GetNullFunc(PlatformVendor vendor, string field, decimal inValue, string parameterName, out DBParameter parameter)
        {
            parameter = new DBParameter(parameterName, inValue, DbType.Decimal);
            return GetNullFunc(vendor, field, parameterName);
        }

        /// <summary>
        /// Returns the vendor-specific SQL null testing function appropriate for the given parameter name.
        /// </summary>
        /// <param name="vendor"></param>
        /// <param name="field"></param>
        /// <param name="parameterName">The parameter already added to the parameter collection that the null function will be testing against.</param>
        /// <returns></returns>
        public static string GetNullFunc(PlatformVendor vendor, string field, string parameterName)
        {
            // For example, SqlServer, "Amount" and "@p" give "ISNULL(Amount, @p)". Every other
            // vendor gives "NVL(Amount, @p)". The field text is placed into the SQL exactly as
            // passed.
            return string.Format(
                "{0}({1}, {2})",
                vendor == PlatformVendor.SqlServer ? "ISNULL" : "NVL",
                field,
                parameterName);
        }

        public static DateTime ParseDateTimeValue(object dateValue)
        {
            // Null, DBNull and values that cannot be parsed all give NullDefault.DateTimeDefault.
            // Parse failures are logged, not thrown.
            var parsedDate = NullDefault.DateTimeDefault;

            try
            {
                if (dateValue != null && dateValue != DBNull.Value)
                {
                    // DateTime.Parse reads the string using the current culture's date format.
                    parsedDate = DateTime.Parse(Converter.CastToString(dateValue));
                }
                else
                {
                    parsedDate = NullDefault.DateTimeDefault;
                }
            }
            catch (Exception e)
            {
                ServerApplication.LogEntry("Unable to cast object to DateTime value in ParseDateTimeValue()."
                    + e.Message + " StackTrace=" + Environment.StackTrace + " Value=" + dateValue );
            }

            return parsedDate;
        }

        [Obsolete("Injection of date/times are no longer supported.  Use a DBOperativeCollection.")]
        public static string FormatDateTimeToString(DateTime value, PlatformVendor vendor)
        {
            string strQuery = NullDefault.StringDefault;

            if (vendor == PlatformVendor.SqlServer)
            {
                // The date is turned into text through the current culture's default format.
                strQuery = " '" + value + "'";
            }
            else if (vendor == PlatformVendor.Oracle)
            {
                // The .NET pattern and the Oracle mask must match field for field, with 12-hour
                // time and AM/PM.
                strQuery = " TO_DATE('" + value.ToString("MM/dd/yyyy hh:mm:ss tt") + "', 'mm/dd/yyyy hh:mi:ss AM') ";
            }

            // Any vendor other than SqlServer or Oracle gets NullDefault.StringDefault.
            return strQuery;
        }

        /// <summary>
        /// Sets the paid status flag of a given paid entity, as well as its corresponding billed line item
        /// if it has been saved to the database. 
        /// </summary>
        /// <param name="paidComp"></param>
        /// <param name="isPaid"></param>
        /// <returns>From a (success?) Result object.</returns>
        public static Result SetPaidStatusFlag(IComponent paidComp, bool isPaid)
        {
            Result result = Result.Success;

            // This method should never be called on a LineItem or LineItemDetail or ARDetail.
            if (!(paidComp is IPaidStatusFlagManager))
            {
                result = new Result(0L, ResultSeverity.Error, "Attempt to set a paid status flag on an object that does not implement " +
                    " IPaidStatusFlagManager.  Object Type = " + paidComp.GetType());
                return result;
            }

            // If the paid entity has a corresponding billed line item in the database, then
            // update both of them with the isPaid flag.
            IPaidStatusFlagManager paidFlagManager = (IPaidStatusFlagManager)paidComp;

            // The flag is set in memory before anything else. It stays set even when the component
            // is not loaded and nothing is saved.
            paidFlagManager.IsFullyPaid = isPaid;

            // Only loaded components take part in the transaction that saves the entity and its
            // line item together.
            if (paidComp.IsLoaded)
            {
                var methodName = "SetEntityPaidFlag";

                result += paidComp.BeginTransaction(methodName);

                if (result.IsSuccess)
                {
                    try
                    {
                        // Only update the db if the component has been saved to the db.
                        if (Converter.ConvertToInt64(paidComp.PrimaryKey) > 1)
                        {
                            result += paidComp.Update();

                        }

                        if (result.IsSuccess)
                        {
                            ILineItem lineItem;

                            result = paidFlagManager.GetBilledLineItem(out lineItem);

                            /* If there's a line item and it has been saved to the db AND
                             * the line item's detail has not already been flagged to its target status,
                             * set it to that target status.
                             */
                            if (result.IsSuccess && lineItem.LineItemKey > 1 && lineItem.IsPaid != isPaid)
                            {
                                result += lineItem.SetPaidStatusFlag(isPaid);
                            }
                        }

                        // The commit happens only if every step succeeded. Any failure rolls back
                        // the entity update and the line item update together.
                        if (result.IsSuccess)
                        {
                            result += paidComp.CommitTransaction(methodName);
                        }
                        else
                        {
                            result += paidComp.RollBackTransaction(methodName);
                        }
                    }
                    catch (Exception e)
                    {
                        // If an exception is thrown anywhere, treat it as an error and return, along with the exception.
                        result += new Result(6549998L, ResultSeverity.Error,
                            "Unexpected error while attempting to Set the paid status flag", e);
                        // The rollback runs after the error is recorded, so the returned Result
                        // holds both the exception and the rollback outcome.
                        result += paidComp.RollBackTransaction(methodName);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Makes sure that application fee has the right amount or throws an exception.
        /// </summary>
        /// <param name="paidFee"></param>
        /// <param name="feeStatus"></param>
        /// <param name="amount"></param>
        /// <returns>A Result</returns>
        /// <exception cref="ResultException">If the Result of the processing is an errornous one.</exception>
        public static Result SetApplicationFeePaidStatus(IFee paidFee, FeeStatus feeStatus, double amount)
        {
            Result result = Result.Success;

            // The fee's own flag is set first. The line item is touched only if that succeeds and
            // the fee has a saved line item, with a key above 1.
            result += paidFee.SetPaidStatusFlag(feeStatus, amount);

            if (result.IsSuccess && paidFee.LineItemKey > 1)
            {
                // Get the line item in the DB.
                ILineItem lineItem = ServerApplication.NewComponent<ILineItem>();

                lineItem.LineItemKey = paidFee.LineItemKey;
                // The line item is loaded fresh by key, so its flag is set on the stored record.
                result += lineItem.LoadByKey();

                // Should paid status flags be set for the line item? Could throw a result exception.
                if (result.IsSuccess)
                {
                    // Any status other than FeeStatus.Paid marks the line item as unpaid.
                    if (feeStatus == FeeStatus.Paid)
                    {
                        result += lineItem.SetPaidStatusFlag(true);
                    }
                    else
                    {
                        result += lineItem.SetPaidStatusFlag(false);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Verifies that the amount to payoff for deposits on an account is not greater than the current balance.
        /// </summary>
        /// <param name="userInfo">The IAccessUser that is instantiating the deposit object.</param>
        /// <param name="accountKey">The account with that deposit</param>
        /// <param name="amount">The amount to payoff on the deposit</param>
        /// <param name="includePending">Optionally include pending deposits.</param>
        /// <returns></returns>
        public static double VerifyDepositPayoffAmount(IAccessUser userInfo, int accountKey, double amount, bool includePending)
        {
            double amountToPayoff = amount;

            Result result = Result.Success;

            AccountBalance balanceProvider = new AccountBalance(userInfo, DateTime.Now);

            // Pending deposits count only when includePending is true.
            decimal balance = balanceProvider.GetUnpaidDepositAmount(accountKey, includePending);

            // The balance is rounded to cents before comparing. For example, an amount of 100
            // against an unpaid balance of 75.456 returns 75.46, and an amount of 50 returns 50.
            double balAmount = Math.Round(Converter.CastToDouble(balance), 2);

            if (result.IsSuccess)
            {
                // The payoff is capped at the unpaid deposit balance. If the balance is zero, the
                // payoff is zero.
                amountToPayoff = amount < balAmount ? amount : balAmount;
            }
            else
            {
                throw new ResultException("Unable to determine the balance for deposit payoff amounts on account " + accountKey, result);
            }

            return amountToPayoff;
        }

        public static double VerifyDepositPayoffAmount(IAccessUser userInfo, int accountKey, double amount)
        {
            // This overload leaves pending deposits out of the balance.
            return VerifyDepositPayoffAmount(userInfo, accountKey, amount, false);
        }
        #endregion
    }
}
