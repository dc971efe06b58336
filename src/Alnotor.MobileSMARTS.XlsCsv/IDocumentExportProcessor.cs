/*
 * Export hooks: IsExportFullDocument together with ExportDocFull for a complete custom export, and
 * paired pre and post callbacks around the document, each item and each table row.
 */
using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS
{
    public interface IDocumentExportProcessor
    {
        bool IsExportFullDocument { get; }
        bool ExportDocFull(DocumentType docType, Document doc, string downloadConvertFolder, string downloadTemplatesFolder);
        bool OnPreExport(IStorageAccessProvider accessProvider, DocumentType docType, Document doc);
        void OnPostExport(DocumentType docType, Document doc);
        bool OnPreDocItem(DocumentType docType, DocumentItem item);
        void OnPostDocItem(DocumentType docType, DocumentItem item);
        bool OnPreDocTableRow(DocumentTableInfo table, Row row);
        void OnPostDocTableRow(DocumentTableInfo table, Row row);
    }
}
