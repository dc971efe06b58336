namespace Alnotor.DataCollection.Common
{
    /// <summary>
    /// Именованное определение модели (тип документа, таблица): имя и отображаемое имя.
    /// </summary>
    public class NamedItemDefinition
    {
        private string alias;

        public string Name { get; set; }

        /// <summary>Отображаемое имя; если не задано - имя.</summary>
        public string Alias
        {
            get { return string.IsNullOrEmpty(alias) ? Name : alias; }
            set { alias = value; }
        }
    }
}
