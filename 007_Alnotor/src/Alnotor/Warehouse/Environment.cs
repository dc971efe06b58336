using System.Collections.Generic;
using System.Linq;
using Alnotor.DataCollection.Common;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Конфигурация базы (Alnotor.Warehouse.Environment.xml): типы документов, дополнительные таблицы, склады.
    /// </summary>
    public class Environment
    {
        public Environment()
        {
            DocumentTypes = new DocumentTypeCollection();
            Tables = new DocumentTableInfoCollection();
            Warehouses = new WarehouseCollection();
        }

        public string Id { get; set; }

        public long Version { get; set; }

        public DocumentTypeCollection DocumentTypes { get; set; }

        public DocumentTableInfoCollection Tables { get; set; }

        public WarehouseCollection Warehouses { get; set; }
    }

    /// <summary>
    /// Тип документа: поля шапки, колонки строк и таблицы документа.
    /// </summary>
    public class DocumentType : NamedItemDefinition
    {
        public DocumentType()
        {
            Fields = new FieldInfoCollection();
            Columns = new FieldInfoCollection();
            Tables = new DocumentTableInfoCollection();
        }

        private string uni;

        /// <summary>Универсальное (латинское) имя типа; если не задано - имя.</summary>
        public string Uni
        {
            get { return string.IsNullOrEmpty(uni) ? Name : uni; }
            set { uni = value; }
        }

        public FieldInfoCollection Fields { get; set; }

        public FieldInfoCollection Columns { get; set; }

        public DocumentTableInfoCollection Tables { get; set; }
    }

    public class DocumentTypeCollection : List<DocumentType>
    {
        public DocumentType FindByName(string name)
        {
            return this.FirstOrDefault(t => t.Name == name);
        }
    }

    /// <summary>
    /// Описание таблицы: имя и поля.
    /// </summary>
    public class DocumentTableInfo : NamedItemDefinition
    {
        public DocumentTableInfo()
        {
            Fields = new FieldInfoCollection();
        }

        public FieldInfoCollection Fields { get; set; }
    }

    public class DocumentTableInfoCollection : List<DocumentTableInfo>
    {
        public DocumentTableInfo FindByName(string name)
        {
            return this.FirstOrDefault(t => t.Name == name);
        }
    }

    public class FieldInfo
    {
        public string FieldName { get; set; }

        public string FieldType { get; set; }
    }

    public class FieldInfoCollection : List<FieldInfo>
    {
        public FieldInfo FindByFieldName(string name)
        {
            return this.FirstOrDefault(f => f.FieldName == name);
        }
    }

    public class Warehouse
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class WarehouseCollection : List<Warehouse>
    {
    }
}
