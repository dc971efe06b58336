namespace Alnotor.DataCollection.Common
{
    /// <summary>
    /// Именованное определение модели (тип документа, таблица): имя и отображаемое имя.
    /// </summary>
    public class NamedItemDefinition
    {
        public NamedItemDefinition()
        {
            Alias = "";
        }

        public string Name { get; set; }

        public string Alias { get; set; }
    }
}
