/*
 * Converter that writes a document or an object into a download folder using a templates folder,
 * given a storage connector.
 */
using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS
{
    public interface IXlsDocumentConverter
    {
        StorageConnector Connector { set; }
        void ConvertDocument(string downloadConvertFolder, string downloadTemplatesFolder, Document doc);
        void ConvertObject(string downloadConvertFolder, string downloadTemplatesFolder, object obj, string shortfileNameNoExt);
    }
}
