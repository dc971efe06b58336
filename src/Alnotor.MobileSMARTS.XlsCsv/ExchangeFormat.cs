namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Enumerator of exchange formats
    /// </summary>
    public enum ExchangeFormat
    {
        /// <summary>
        /// Microsoft Excel format
        /// </summary>
        Xls,
        /// <summary>
        /// Format of semicolon separated values file
        /// </summary>
        Csv,
        /// <summary>
        /// Format of comma separated values file
        /// </summary>
        CsvComma,

        /// <summary>
        /// XML (Extensible markup language) format
        /// </summary>
        Xml,

        /// <summary>
        /// Microsoft Excel format
        /// </summary>
        Xlsx
    }
}
