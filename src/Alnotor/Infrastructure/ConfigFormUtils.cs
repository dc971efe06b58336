/*
 * Logs an error from a settings form together with its exception, then shows the message with the
 * exception text on the next line in a modal error box.
 */
using System;
using System.Windows;

namespace Alnotor.Infrastructure
{
    public static class ConfigFormUtils
    {
        /// <summary>Записывает ошибку в журнал и показывает её пользователю.</summary>
        public static void ProcessFormException(string message, Exception ex)
        {
            Log.Write(message, ex);
            MessageBox.Show(message + "\r\n" + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
