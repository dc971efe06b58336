using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Alnotor.Collections;
using Alnotor.Data;
using Alnotor.DataCollection.Common;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Конфигурация базы (Alnotor.Warehouse.Environment.xml): типы документов, дополнительные таблицы, склады.
    /// Current - конфигурация базы, открытой StorageManager.Open; статические методы меняют и сохраняют её.
    /// </summary>
    public class Environment
    {
        public Environment()
        {
            DocumentTypes = new DocumentTypeCollection();
            Tables = new DocumentTableInfoCollection();
            Warehouses = new WarehouseCollection();
        }

        /// <summary>Конфигурация открытой базы (null, пока база не открыта).</summary>
        public static Environment Current { get; internal set; }

        /// <summary>Конфигурация изменена (UpdateEnvironmentVersion с raiseEvent).</summary>
        public static event EventHandler ConfigurationChanged;

        /// <summary>Версия конфигурации увеличена и сохранена (UpdateEnvironmentVersion).</summary>
        public static event EventHandler OnEnvironmentUpdated;

        public string Id { get; set; }

        public long Version { get; set; }

        /// <summary>Автор конфигурации.</summary>
        public string OwnerUserName { get; set; }

        /// <summary>Когда конфигурация последний раз изменена.</summary>
        public System.DateTime LastUpdate { get; set; }

        public string Comment { get; set; }

        public DocumentTypeCollection DocumentTypes { get; set; }

        public DocumentTableInfoCollection Tables { get; set; }

        public WarehouseCollection Warehouses { get; set; }

        /// <summary>Записывает конфигурацию открытой базы в её файл.</summary>
        public static void Persist()
        {
            StorageManager.Save(OpenedEnvironment(), StorageConnector.EnvironmentFileName);
        }

        /// <summary>
        /// Увеличивает версию конфигурации, сохраняет её и сообщает OnEnvironmentUpdated; при raiseEvent - ещё и ConfigurationChanged.
        /// </summary>
        public static void UpdateEnvironmentVersion(bool raiseEvent = false)
        {
            Environment environment = OpenedEnvironment();
            environment.Version++;
            Persist();
            EventHandler updated = OnEnvironmentUpdated;
            if (updated != null)
                updated(environment, EventArgs.Empty);
            EventHandler changed = ConfigurationChanged;
            if (raiseEvent && changed != null)
                changed(environment, EventArgs.Empty);
        }

        /// <summary>
        /// Заменяет тип документа с именем name (или добавляет, если такого нет) и обновляет версию конфигурации.
        /// </summary>
        public static void SetDocumentType(DocumentType documentType, string name)
        {
            DocumentTypeCollection types = OpenedEnvironment().DocumentTypes;
            if (types.Any(t => t.Name == name) || !types.Contains(documentType))
                types.AddOrReplace(documentType, t => t.Name == name);
            UpdateEnvironmentVersion();
        }

        private static Environment OpenedEnvironment()
        {
            if (Current == null)
                throw new InvalidOperationException("База не открыта.");
            return Current;
        }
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
            Actions = new List<string>();
        }

        private string uni;

        /// <summary>Универсальное (латинское) имя типа; если не задано - имя.</summary>
        public string Uni
        {
            get { return string.IsNullOrEmpty(uni) ? Name : uni; }
            set { uni = value; }
        }

        /// <summary>Виртуальный тип: документов этого типа нет в базе.</summary>
        public bool Virtual { get; set; }

        /// <summary>Высота главных кнопок типа на терминале по умолчанию.</summary>
        public int DefaultMainButtonHeight { get; set; }

        /// <summary>Имена действий (операций) типа документа.</summary>
        public List<string> Actions { get; set; }

        /// <summary>Формат вывода строки документа на терминале.</summary>
        public string ItemFormat { get; set; }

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

        /// <summary>Типы с универсальным именем uni (без учёта регистра).</summary>
        public DocumentTypeCollection FindByUni(string uni)
        {
            var found = new DocumentTypeCollection();
            found.AddRange(this.Where(t => string.Equals(t.Uni, uni, StringComparison.OrdinalIgnoreCase)));
            return found;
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

        private string uni;

        /// <summary>Универсальное (латинское) имя таблицы; если не задано - имя.</summary>
        public string Uni
        {
            get { return string.IsNullOrEmpty(uni) ? Name : uni; }
            set { uni = value; }
        }

        public FieldInfoCollection Fields { get; set; }
    }

    public class DocumentTableInfoCollection : List<DocumentTableInfo>
    {
        public DocumentTableInfo FindByName(string name)
        {
            return this.FirstOrDefault(t => t.Name == name);
        }

        /// <summary>Таблица с универсальным именем uni (без учёта регистра).</summary>
        public DocumentTableInfo FindByUni(string uni)
        {
            return this.FirstOrDefault(t => string.Equals(t.Uni, uni, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class FieldInfo
    {
        private static readonly Dictionary<string, Type> typeAliases = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "string", typeof(string) },
            { "int", typeof(int) },
            { "short", typeof(short) },
            { "long", typeof(long) },
            { "float", typeof(float) },
            { "double", typeof(double) },
            { "decimal", typeof(decimal) },
            { "bool", typeof(bool) },
            { "date", typeof(DateTime) }
        };

        private string uni;

        public string FieldName { get; set; }

        public string FieldType { get; set; }

        /// <summary>Универсальное (латинское) имя поля; если не задано - имя поля.</summary>
        public string Uni
        {
            get { return string.IsNullOrEmpty(uni) ? FieldName : uni; }
            set { uni = value; }
        }

        public string Comment { get; set; }

        /// <summary>Шаблон значения: поле вычисляется, а не вводится.</summary>
        public string ValueTemplate { get; set; }

        /// <summary>Тип .NET по FieldType ("Int32", "int", "Decimal", ...); неизвестный или пустой - string.</summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public Type FieldNativeType
        {
            get
            {
                if (string.IsNullOrEmpty(FieldType))
                    return typeof(string);
                Type type;
                if (typeAliases.TryGetValue(FieldType, out type))
                    return type;
                type = Type.GetType("System." + FieldType, false, true);
                if (type != null && (type.IsPrimitive || type == typeof(decimal) || type == typeof(DateTime)))
                    return type;
                return typeof(string);
            }
        }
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
        public Warehouse()
        {
            Cells = new CellCollection();
        }

        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>Код склада во внешней учётной системе.</summary>
        public string StorageId { get; set; }

        public CellCollection Cells { get; set; }
    }

    public class WarehouseCollection : List<Warehouse>
    {
        public Warehouse FindById(string id)
        {
            return this.FirstOrDefault(w => w.Id == id);
        }
    }

    /// <summary>
    /// Ячейка склада: код и дополнительные поля.
    /// </summary>
    public class Cell : Expandable
    {
        public string Id { get; set; }

        /// <summary>Переносит в ячейку код и поля другой ячейки.</summary>
        public void UpdateEntity(Cell cell)
        {
            Id = cell.Id;
            Fields = new FieldValueCollection();
            if (cell.Fields != null)
                Fields.AddRange(cell.Fields);
        }
    }

    public class CellCollection : List<Cell>
    {
    }
}
