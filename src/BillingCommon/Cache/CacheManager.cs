using System;
namespace Welririx.Billing.BillingCommon.Cache
{
    /// <summary>
    /// Cache manager that holds Lookup Caches.
    /// </summary>
    public class CacheManager
    {
        /// <summary>
        /// Gets the typed account cache
        /// </summary>
        public AccountProxyCache AccountProxyCache {get {return _accountCache;}}

        /// <summary>
        /// Gets the typed bill cache
        /// </summary>
        public BillProxyCache BillProxyCache {get {return _billCache;}}

        /// <summary>
        /// Gets the typed BillType cache
        /// </summary>
        public BillTypeProxyCache BillTypeProxyCache { get { return _billTypeCache; } }

        /// <summary>
        /// Gets the typed AccountService cache
        /// </summary>
        public AccountServiceProxyCache AccountServiceProxyCache { get { return _accountServiceCache; } }

        /// <summary>
        /// Gets the typed AvgAnnualConsumptionSetup cache
        /// </summary>
        public AvgAnnConsProxyCache AvgAnnConsProxyCache { get { return _avgAnnConsProxyCache; } }
        /// <summary>
        /// Gets the typed PenaltyTablesProxy cache for the given run date
        /// </summary>
        /// <returns>The penalty tables proxy cache.</returns>
        public PenaltyTablesProxyCache GetPenaltyTablesProxyCache(DateTime runDate)
        {
            // There is a single shared instance, so setting RunDate changes the date for every
            // holder of this cache, not just this caller.
            _penaltyTablesCache.RunDate = runDate;
            return _penaltyTablesCache;
        }

        public UserExceptionsProxyCache UserExceptionsProxyCache(DateTime runDate)
        {
            // As with the penalty cache, this shares one instance, and the latest caller's run
            // date applies to all users.
            _userExceptionsProxyCache.RunDate = runDate;
            return _userExceptionsProxyCache;
        }

        public RateTableDetailProxyCache RateTableDetailProxyCache { get { return _rateTableDetailCache; } }

        /// <summary>
        /// Each cache is created once per manager and lives as long as it. Entries are never
        /// evicted, so the data stays as it was first loaded.
        /// </summary>
        private readonly AccountProxyCache _accountCache = new AccountProxyCache();
        private readonly BillProxyCache _billCache = new BillProxyCache();
        private readonly BillTypeProxyCache _billTypeCache = new BillTypeProxyCache();
        private readonly AccountServiceProxyCache _accountServiceCache = new AccountServiceProxyCache();
        private readonly AvgAnnConsProxyCache _avgAnnConsProxyCache = new AvgAnnConsProxyCache();
        private readonly PenaltyTablesProxyCache _penaltyTablesCache = new PenaltyTablesProxyCache();
        private readonly UserExceptionsProxyCache _userExceptionsProxyCache = new UserExceptionsProxyCache();
        private readonly RateTableDetailProxyCache _rateTableDetailCache = new RateTableDetailProxyCache();
    }
}
