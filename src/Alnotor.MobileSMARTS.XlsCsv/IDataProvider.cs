using System;
using ExcelFormulaParser;
using Alnotor.Warehouse;
using Special.Configuration;
using Alnotor.Data.Convertion;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Enumerator of exchange directions
    /// </summary>
    [Flags]
    public enum ExchangeDirection
    {
        /// <summary>
        /// Direction "From"
        /// </summary>
        From = 1,

        /// <summary>
        /// Direction "To"
        /// </summary>
        To = 2,

        /// <summary>
        /// Both directions
        /// </summary>
        Both = From | To
    }

    /// <summary>
    /// Interface of the data provider
    /// </summary>
    public interface IDataProvider : IDisposable
    {
        /// <summary>
        /// Init exchange
        /// </summary>
        /// <param name="initializationString">Initialization string</param>
        /// <param name="direction">Exchange direction</param>
        /// <returns>true - if the exchange is available</returns>
        bool InitExchange(string initializationString, ExchangeDirection direction, int firstRow = 0);

        /// <summary>
        /// Check if exchange is initialized
        /// </summary>
        /// <returns>true - if exchange is initialized</returns>
        bool IsInited { get; }

        /// <summary>
        /// Last data position (for providers without fixed order)
        /// </summary>
        int LastDataPosition { get; }

        /// <summary>
        /// Close exchange
        /// </summary>
        void CloseExchange();

        /// <summary>
        /// Retrieve data
        /// </summary>
        /// <param name="paramenters">Operation parameters</param>
        /// <returns>Read data</returns>
        object RetrieveData(params object[] paramenters);

        /// <summary>
        /// Send data
        /// </summary>
        /// <param name="data">Data for sending</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>true - if no errors, false - if errors</returns>
        bool SendData(object data, params object[] parameters);

        /// <summary>
        /// Reset exchange
        /// </summary>
        /// <returns>true - if no errors, false if errors</returns>
        bool ResetExchange();

        /// <summary>
        /// Exchange direction
        /// </summary>
        ExchangeDirection Direction { get; }

        /// <summary>
        /// Id of exchange
        /// </summary>
        string Id { get; }
    }
}
