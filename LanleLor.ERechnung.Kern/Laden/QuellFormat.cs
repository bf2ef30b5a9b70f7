/*
 * Six input formats a document is loaded from, with UblInvoice as the default value.
 */
namespace LanleLor.ERechnung.Kern.Laden;

public enum QuellFormat
{
    UblInvoice,
    UblCreditNote,
    Cii,
    FatturaPA,
    Facturae,
    Ksef,
}
