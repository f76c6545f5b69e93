// Namespaces that the code imports and that hold no type it uses.
namespace Welririx.Billing.Debits.Interface { }
namespace Welririx.CT.BillingCommon { }
namespace Welririx.Common.BusinessComponent.BillingEnums { }
namespace Welririx.Security.BaseApplication { }
namespace Welririx.Core.Validation { }
namespace Welririx.Core.MemberPattern { }
