/*
 * Declares the contract for a transport that sends one ApiExportBatch.
 */
namespace EppCsvConverter
{
    internal interface IInvoiceApiTransport
    {
        void Send(ApiExportBatch batch);
    }
}
