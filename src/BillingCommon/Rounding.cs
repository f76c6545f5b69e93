/*
 * Rounds amounts to a multiple of a step, and applies cash rounding for payments and change when
 * the configured culture is en-nz or en-au. DetermineAmountToRound and DetermineChangeToRound call
 * the decimal RoundAmount with a step of 0.10 or 0.05, and the culture's midpoint rule decides
 * ties. The culture name is read from ServerApplication.SysConfig on every call, so there is no
 * state to set up and the class has no fields. The double overload taking an int step uses its own
 * half-step test and ignores culture.
 */
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Validation;

namespace Welririx.Billing.BillingCommon
{
    public class Rounding
    {
        public Rounding() { }

        /// <summary>
        /// RoundAmount
        /// Calls the overloaded function with base value of 100
        /// </summary>
        /// <param name="amountToRound"></param>
        /// <returns></returns>
        public decimal RoundAmount(decimal amountToRound)
        {
            // The int literal converts to decimal, so this goes through the culture-dependent
            // decimal overload with a step of 100.
            return RoundAmount(amountToRound, 100);
        }

        public double RoundAmount(double p_dAmountToRound)
        {
            // The int literal picks the double/int overload, so this rounding does not depend on
            // culture.
            return RoundAmount(p_dAmountToRound, 100);
        }

        /// <summary>
        /// RoundAmount
        /// Overloaded function to round to the nearest multiple of the given value.
        /// </summary>
        /// <param name="amountToRound">Amount to be rounded</param>
        /// <param name="roundUpToValue">Value to round to.</param>
        /// <returns>Rounded amount</returns>
        public double RoundAmount(double amountToRound, int roundUpToValue)
        {
            // Half a step or more rounds up: 250 rounded to 100 has modulus 50 and gives 300,
            // while 220 has modulus 20 and gives 200.
            var result = 0.0;

            var modulus = amountToRound % roundUpToValue;

            // roundUpToValue / 2 is integer division, so for an odd step such as 5 the threshold
            // is 2.
            if (modulus >= (roundUpToValue / 2))
            {
                result = amountToRound - modulus + roundUpToValue;
            }
            else if (modulus < (roundUpToValue / 2))
            {
                result = amountToRound - modulus;
            }

            return result;
        }

        public double RoundAmount(double amountToRound, double roundUpToValue)
        {
            // Routes through the decimal overload, so the configured culture's midpoint rule
            // applies here too.
            return System.Convert.ToDouble(RoundAmount(System.Convert.ToDecimal(amountToRound), System.Convert.ToDecimal(roundUpToValue)));
        }

        /// <summary>
        /// RoundAmount
        /// Overloaded function to round to a multiple of the given value, using the rounding rule of the configured culture.
        /// </summary>
        /// <param name="amountToRound">Amount to be rounded</param>
        /// <param name="roundUpToValue">Value to round to.</param>
        /// <returns>Rounded amount</returns>
        public decimal RoundAmount(decimal amountToRound, decimal roundUpToValue)
        {
            var rtn = NullDefault.DecimalDefault;

            // The truncated base is the amount less its remainder, and the remainder decides
            // whether one more step is added.
            var modulus = amountToRound % roundUpToValue;

            rtn = amountToRound - modulus;

            var fix = NullDefault.DecimalDefault;
            // The remainder divided by the step is rounded to 0 or 1 and multiplied back by the
            // step. For example, 0.125 with a step of 0.05 has a remainder of 0.025 and a ratio of
            // 0.5: en-nz rounds away from zero to 0.15, while en-au rounds to even and gives 0.10.
            // Other culture names leave fix at NullDefault.DecimalDefault.
            switch (ServerApplication.SysConfig.Culture.Name.ToLower())
            {
                case "en-nz":
                    fix = System.Math.Round((modulus / roundUpToValue), System.MidpointRounding.AwayFromZero);
                    break;
                case "en-au":
                    fix = System.Math.Round((modulus / roundUpToValue), System.MidpointRounding.ToEven);
                    break;
            }

            rtn += fix * roundUpToValue;

            return rtn;
        }

        //
        // Determine whether the code calling  this function should do a round operation.
        //
        public bool DoesNeedRound(string creditForm, decimal amount)
        {
            var rtn = false;

            // True only for cash amounts small enough to be written off entirely: up to .04 for
            // en-nz and up to .02 for en-au.
            if (creditForm != null && creditForm.Trim().Length > 0
                        && creditForm.ToUpper().Equals("CASH") && amount > NullDefault.DecimalDefault)
            {

                switch (ServerApplication.SysConfig.Culture.Name.ToLower())
                {
                    case "en-nz":
                        rtn = amount <= .04m;
                        break;
                    case "en-au":
                        rtn = amount <= .02m;
                        break;
                }
            }

            return rtn;
        }

        //
        // Determine and round the trasaction amount.
        //
        public Result DetermineAmountToRound(string creditForm, ref decimal availableAmount, out decimal roundTransactionAmount)
        {
            var result = Result.Success;

            roundTransactionAmount = NullDefault.DecimalDefault;

            // Unlike DoesNeedRound, creditForm is not checked for null here, so callers must pass
            // a non-null value.
            if (creditForm.Trim().Length > 0
                && creditForm.ToUpper().Equals("CASH")
                && availableAmount > NullDefault.DecimalDefault)
            {
                switch (ServerApplication.SysConfig.Culture.Name.ToLower())
                {
                    case "en-nz":
                        // Amounts above .05 round to the nearest .10. For example, 1.26 has a
                        // remainder of 0.06 and a ratio of 0.6, so it becomes 1.30 and the
                        // rounding amount is +0.04.
                        if (availableAmount > .05m)
                        {
                            var roundedAmount = RoundAmount(availableAmount, 0.10m);
                            roundTransactionAmount = roundedAmount - availableAmount;
                            availableAmount = roundedAmount;
                        }
                        else if (availableAmount >= .01m && availableAmount <= .05m)
                        {
                            roundTransactionAmount = -availableAmount;
                            availableAmount = NullDefault.DecimalDefault;
                        }
                        break;
                    case "en-au":
                        // Amounts from .03 up round to the nearest .05. For example, 1.22 becomes
                        // 1.20 with a rounding amount of -0.02.
                        if (availableAmount >= .03m)
                        {
                            var roundedAmount = RoundAmount(availableAmount, 0.05m);
                            roundTransactionAmount = roundedAmount - availableAmount;
                            availableAmount = roundedAmount;
                        }
                        else if (availableAmount >= .01m && availableAmount <= .02m)
                        {
                            roundTransactionAmount = -availableAmount;
                            availableAmount = NullDefault.DecimalDefault;
                        }
                        break;
                }
            }

            // The returned result is always Result.Success; the outcome is carried by the ref and
            // out values.
            return result;
        }

        //
        // Determine and round the change amount.
        //
        public Result DetermineChangeToRound(string creditForm, ref decimal availableAmount, out decimal roundTransactionAmount)
        {
            var result = Result.Success;

            roundTransactionAmount = NullDefault.DecimalDefault;

            // Keeps the original amount so the rounding amount is measured from what the caller
            // passed in.
            decimal tempAvailableAmount = availableAmount;

            if (creditForm.Trim().Length > 0
                && creditForm.ToUpper().Equals("CASH")
                && availableAmount > NullDefault.DecimalDefault)
            {

                switch (ServerApplication.SysConfig.Culture.Name.ToLower())
                {
                    case "en-nz":
                        if (availableAmount > .05m)
                        {
                            //
                            // Amounts that are an exact multiple of .05 are reduced by .05 before rounding,
                            // so that the half-way case rounds down for change.
                            //
                            if (availableAmount % .05m == 0)
                                tempAvailableAmount = availableAmount - .05m;

                            // Examples: 0.15 becomes 0.10, so the rounding amount is -0.05, where
                            // DetermineAmountToRound would give 0.20. Also, 0.20 is lowered to
                            // 0.15, whose ratio of 0.5 rounds away from zero and returns 0.20.
                            var roundedAmount = RoundAmount(tempAvailableAmount, 0.10m);
                            roundTransactionAmount = roundedAmount - availableAmount;
                            availableAmount = roundedAmount;
                        }
                        else if (availableAmount >= .01m && availableAmount <= .05m)
                        {
                            roundTransactionAmount = -availableAmount;
                            availableAmount = NullDefault.DecimalDefault;
                        }
                        break;
                    case "en-au":
                        if (availableAmount >= .03m)
                        {
                            // Here tempAvailableAmount still equals the original amount, so this
                            // branch matches DetermineAmountToRound and relies on the en-au
                            // round-half-to-even rule.
                            availableAmount = RoundAmount(tempAvailableAmount, 0.05m);
                            roundTransactionAmount = availableAmount - tempAvailableAmount;
                        }
                        else if (availableAmount >= .01m && availableAmount <= .02m)
                        {
                            roundTransactionAmount = -availableAmount;
                            availableAmount = NullDefault.DecimalDefault;
                        }
                        break;
                }
            }

            // As with the payment case, the result is always Result.Success.
            return result;
        }
    }
}
