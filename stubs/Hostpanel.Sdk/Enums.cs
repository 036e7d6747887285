// Stand-in for the hosting panel's plugin SDK (Hostpanel.Sdk), which no registry serves: only what the Mollie plugin uses.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum PluginHealth { Active, Degraded, Error }

public enum GatewayPaymentState { Pending, Paid, Failed, Reversed }

public enum PaymentCancelOutcome { Cancelled, AlreadyCancelled, AlreadyFinal }

public enum PaymentRefundState { Pending, Completed, Failed }

public enum StoredChargeOutcome { Charged, Refused, Pending }

public enum SaveMethodMode { Redirect }

public enum SavedMethodKind { Card, DirectDebit, PayPal }
