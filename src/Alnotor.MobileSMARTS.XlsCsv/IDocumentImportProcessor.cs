/*
 * Import hooks: IsImportFullDocument with ImportDocFull, which returns a whole document built from
 * a file, plus pre and post callbacks; the item and row pre hooks return the object to fill.
 */
using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS
{
    public interface IDocumentImportProcessor
    {
        bool IsImportFullDocument { get; }
        Document ImportDocFull(DocumentType docType, string filename, string uploadConvertFolder, string uploadTemplatesFolder);
        bool OnPreImport(IStorageAccessProvider provider, DocumentType docType);
        void OnPostImport(DocumentType docType, Document doc);
        DocumentItem OnPreDocItem(Document doc);
        bool OnPostDocItem(DocumentType docType, DocumentItem item);
        Row OnPreDocTableRow(Document doc, DocumentTableInfo tableInfo);
        bool OnPostDocTableRow(DocumentType docType, DocumentTableInfo tableInfo, Row row);
    }
}
