/*
 * Declares the option sets for invoice templates: document kinds, check severity, IBAN validity,
 * notes placement and the results of opening a template.
 */
namespace BraviVo.Core.InvoiceTemplates;

public enum CheckLevel
{
   Pass,
   Warning,
   Error,
}

public enum DocumentKind
{
   EFatura,
   EArsiv,
   EArsivInternet,
   EIrsaliye,
}

public enum IbanState
{
   Empty,
   Valid,
   Format,
   Check,
   ValidForeign,
}

public enum NotesPosition
{
   YaziIleAlti,
   BankaUstu,
}

public enum OpenState
{
   Ok,
   Changed,
   Missing,
   StripBroken,
   Unreadable,
}
