/*
 * Declares the option sets the calculations use: bookkeeping kinds, the reasons and statuses for a
 * duty, payroll regimes, and payroll notes that combine as bit flags.
 */
namespace BraviVo.Core.Calculations;

public enum Bookkeeping
{
   Balance,
   Business,
   Simple,
   Freelance,
}

public enum DutyReason
{
   Revenue,
   OnlineRevenue,
   RealEstateRevenue,
   FuelOrExcise,
   Produce,
   Hotel,
   HealthSgk,
   Charging,
   InvoiceUser,
   AllInvoicesArchive,
   SmallBusinessArchive,
   BalanceSheet,
   Audited,
   InvoiceDuty,
   DispatchRevenue,
   DispatchActivity,
   IronSteel,
   Freelance,
   ProducerReceipts,
   ProducerOptional,
   BelowThreshold,
   NoReceipts,
   NotFreelance,
}

public enum DutyStatus
{
   Required,
   NotRequired,
   Optional,
   NotApplicable,
}

/// <summary>
/// Each value is a distinct power of two, so several notes fit in one value; for example,
/// BelowSgkFloor | NetFloorAllowance is 5, and None (zero) means no note is set.
/// </summary>
[Flags]
public enum PayrollNotes
{
   None = 0,
   BelowSgkFloor = 1,
   AboveSgkCeiling = 2,
   NetFloorAllowance = 4,
}

public enum PayrollRegime
{
   MinimumLivingAllowance,
   MinimumWageExemption,
}
