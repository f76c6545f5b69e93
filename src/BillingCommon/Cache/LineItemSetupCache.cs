namespace Welririx.Billing.BillingCommon.Cache
{
    using System.Collections.Generic;
    using Core;
    using Core.AccessControl;

    /// <summary>
    /// A factory and cache of <see cref="ILineItemSetup"/> components.
    /// </summary>
    /// <example><![CDATA[
    /// LineItemSetupCache cache = null;
    /// if (feeObject.CacheServices.TryGetValue(typeof (LineItemSetupCache).Name, out cache).IsSuccess)
    /// {
    ///     result += cache.TryGetValue(detail.LineItemSetupKey, feeObject, out _lineItemSetup);
    /// }
    /// ]]></example>
    public class LineItemSetupCache
    {
        /// <summary>
        /// Holds only setups that loaded with data. Failed keys are not cached, so they are looked
        /// up again on every call.
        /// </summary>
        private readonly Dictionary<int, ILineItemSetup> _list = new Dictionary<int, ILineItemSetup>();

        public ILineItemSetup this[int key]
        {
            // Throws KeyNotFoundException for keys that TryGetValue has not loaded successfully.
            get { lock (_list) { return _list[key]; } }
        }

        /// <summary>
        /// Attempts to retrieve <see cref="ILineItemSetup"/> entry for the specified key from the cache.
        /// </summary>
        /// <param name="lineItemSetupKey">The line item setup key.</param>
        /// <param name="accessUser">The access user.</param>
        /// <param name="lineItemSetup">The correct line item set up for the <paramref name="lineItemSetupKey"/> </param>
        public Result TryGetValue(int lineItemSetupKey, IAccessUser accessUser, out ILineItemSetup lineItemSetup)
        {
            var result = Result.Success;

            // Reads under the lock: a Dictionary that is being written on another thread is not
            // safe to read without it.
            lock (_list)
            {
                if (!_list.TryGetValue(lineItemSetupKey, out lineItemSetup))
                {
                    var newLineItemSetup = ServerApplication.NewComponent<ILineItemSetup>(accessUser);
                    if (newLineItemSetup != null)
                    {
                        newLineItemSetup.LineItemSetupKey = lineItemSetupKey;
                        result += newLineItemSetup.LoadByKey();

                        // A load that succeeds but finds no data counts as a failure, so a
                        // missing key is never cached as an empty setup.
                        if (result.IsSuccess && !result.IsNoDataFound)
                        {
                            _list.Add(lineItemSetupKey, newLineItemSetup);
                            lineItemSetup = newLineItemSetup;
                        }
                        else
                        {
                            // On failure lineItemSetup stays null and the returned result
                            // holds the error. No exception is thrown.
                            result += new Result(this, 2519999, ResultSeverity.Error,
                                "No LineItemSetup found for LineItemSetupKey=" + lineItemSetupKey + " ." +
                                Converter.ResultToString(result));
                        }
                    }
                    else
                    {
                        result += new Result(this, 2519980, ResultSeverity.Error,
                            "Unable to allocate LineItemSetup object in TryGetValue(). " +
                            Converter.ResultToString(result));
                    }
                }
            }
            return result;
        }
    }
}
