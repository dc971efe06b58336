/*
 * Contract for an exchange-file converter: file-name lookups, imports that load a source file and
 * upload its contents, and exports of documents or objects. SynchronizerConfigurer picks
 * implementations by format for a Synchronizer's DataConverter and its output converter list.
 */
using System.IO;
using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Interface of the exchange file converter
    /// </summary>
    public interface IDataConverter
    {
        string[] GetDocumentFilenames();
        string GetCellsFileName(string folder);
        string GetTableFilename(string tableName);
        string GetPalletsFileName();
        string GetProductsFileName();
        string GetUsersFileName();
        string GetCellsFileName();

        void ImportProductsAndUpload(string sourceFilePath, bool overwriteExisting);
        void ImportUsersAndUpload(string sourceFilePath, bool overwriteExisting);
        void ImportCellsAndUpload(string sourceFilePath, bool overwriteExisting);
        void ImportTableAndUpload(string tableFilename, DocumentTableInfo tableInfo);
        void ImportTableAndUpload(string tableFilename, DocumentTableInfo tableInfo, TextReader reader);
        void ImportPalletsAndUpload(string sourceFilePath);
        void ImportDocumentAndUpload(string sourceName);

        event ProgressEventHandler ProgressChanged;

        /// <summary>
        /// ExcelConverter.ReadSourceDocument uses this to skip the field-name row after the start
        /// and after each section header.
        /// </summary>
        bool NotReadFirstString { get; set; }

        void ExportDocument(Document doc);
        void ExportObject(object obj, string fileName);
        void ConvertDocumentDownload(Document doc);
        string GetExtension();

        bool IsGoodBad { get; set; }

        void MoveIsGoodBad(bool IsGood, string sourceFilePath, bool move);
        bool MoveToTemp(ref string sourceFilePath);
    }
}
