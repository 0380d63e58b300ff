/*
 * Carries one bank account's bank, branch, holder, IBAN and currency as a positional record.
 */
namespace BraviVo.Core.InvoiceTemplates;

#pragma warning disable CS8618 // design models are filled by the editor and tolerant loading

public sealed record BankAccount(string BankName, string Branch, string AccountHolder, string Iban, string Currency);
