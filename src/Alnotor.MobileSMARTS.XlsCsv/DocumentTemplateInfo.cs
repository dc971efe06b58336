/*
 * Holds a parsed exchange template as a tree. A named template owns an ordered list of sections,
 * and each section owns an ordered list of items that point back to their section. Sections are
 * looked up by exact name through the collection indexer. Sections and items keep the text they
 * were created with in OriginalNameValue beside Name. Failures while loading a template are
 * reported with LoaodTemplateException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Шаблон обмена документа: секции (шапка, строки, таблицы), в каждой - поля по порядку колонок файла.
    /// </summary>
    public class DocumentTemplateInfo
    {
        public DocumentTemplateInfo(string name)
        {
            Name = name;
            Sections = new DocumentTemplateSectionCollection();
        }

        public string Name { get; private set; }

        public DocumentTemplateSectionCollection Sections { get; private set; }
    }

    public class DocumentTemplateSectionCollection : List<DocumentTemplateSectionInfo>
    {
        /// <summary>
        /// Returns the first section whose Name is equal by case-sensitive string comparison, or
        /// null when none matches; if several sections share a name, only the first is found.
        /// </summary>
        public DocumentTemplateSectionInfo this[string name]
        {
            get { return this.FirstOrDefault(s => s.Name == name); }
        }
    }

    public class DocumentTemplateSectionInfo
    {
        public DocumentTemplateSectionInfo(string name)
        {
            Name = name;
            // Starts equal to Name but has a public setter, so the header as written in the file
            // can be recorded while Name stays fixed.
            OriginalNameValue = name;
            Items = new List<DocumentTemplateItemInfo>();
        }

        public string Name { get; private set; }

        /// <summary>Заголовок секции, как он записан в файле шаблона.</summary>
        public string OriginalNameValue { get; set; }

        public List<DocumentTemplateItemInfo> Items { get; private set; }
    }

    public class DocumentTemplateItemInfo
    {
        public DocumentTemplateItemInfo(DocumentTemplateSectionInfo section, string name)
        {
            Section = section;
            Name = name;
            // Name is settable, so the item can be renamed after parsing while OriginalNameValue
            // keeps the text it was created with.
            OriginalNameValue = name;
        }

        public DocumentTemplateSectionInfo Section { get; private set; }

        public string Name { get; set; }

        /// <summary>Поле или выражение, как оно записано в шаблоне.</summary>
        public string OriginalNameValue { get; set; }

        /// <summary>Заголовок колонки в файле.</summary>
        public string Alias { get; set; }
    }

    public class LoaodTemplateException : Exception
    {
        public LoaodTemplateException(string message)
            : base(message)
        {
        }
    }
}
