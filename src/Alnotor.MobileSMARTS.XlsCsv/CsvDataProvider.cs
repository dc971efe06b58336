/*
 * Line-oriented file transport for the CSV converter: InitExchange opens the file named by the
 * initialization string for reading or for writing. RetrieveData returns one line per call and
 * SendData writes one line per call, through a reader or writer created on first use over that
 * same stream. CloseExchange releases all three.
 */
using System;
using System.IO;
using System.Text;
using Alnotor;

namespace Alnotor.MobileSMARTS
{

    /// <summary> Провайдер обмена данными с CSV-файлом. </summary>
    public class CsvDataProvider : FileBasedDataProviderBase
    {
        public CsvDataProvider()
        {
            this.Id = "csv";
            // UTF-8 is only the default; CsvConverter sets its own encoding right after
            // construction.
            this.Encoding = System.Text.Encoding.UTF8;
        }

        /// <summary> Кодировка, используемая при экспорте-импорте документов в делимитированном виде. </summary>
        public System.Text.Encoding Encoding { get; set; }

        /// <summary> Инициализировать сеанс обмена. </summary>
        /// <param name="initializationString">Строка инициализации: полное имя CSV-файла.</param>
        /// <param name="direction">Определяет, для какого типа обменна выполняется инициализация.</param>
        /// <param name="firstRow">Зарезервировано.</param>
        public override bool InitExchange(string initializationString, ExchangeDirection direction, int firstRow = 0)
        {
            // firstRow is ignored, and 0 is passed to the base.
            base.InitExchange(initializationString, direction, 0);

            if (this.IsInited)
            {
                // Only one-way exchange is supported, so Both leaves the provider uninitialised.
                // Reading opens an existing file shared for reading, and any other direction
                // creates or truncates the file with exclusive access. Open failures are logged
                // and reported as false, not thrown.
                if (direction != ExchangeDirection.Both)
                {
                    FileMode mode = direction == ExchangeDirection.From ? FileMode.Open : FileMode.Create;
                    try
                    {
                        if (direction == ExchangeDirection.From)
                            this.fileStream = new FileStream(this.Filename, mode, FileAccess.Read, FileShare.Read);
                        else
                            this.fileStream = new FileStream(this.Filename, mode, FileAccess.ReadWrite, FileShare.None);
                    }
                    catch (Exception ex)
                    {
                        IsInited = false;
                        Log.Write("CsvDataProvider::InitExchange failed", ex);
                    }
                }
                else
                    this.IsInited = false;
            }
            return IsInited;
        }

        /// <summary> Завершить сеанс обмена. </summary>
        public override void CloseExchange()
        {
            base.CloseExchange();

            if (this.reader != null)
            {
                this.reader.Dispose();
                this.reader = null;
            }

            if (this.writer != null)
            {
                this.writer.Dispose();
                this.writer = null;
            }

            if (this.fileStream != null)
            {
                this.fileStream.Dispose();
                this.fileStream = null;
            }
        }

        /// <summary> Получить данные на клиенте. </summary>
        /// <param name="parameters">Список параметров. Контекст может зависить от типа обмена.</param>
        public override object RetrieveData(params object[] parameters)
        {
            try
            {
                // parameters are ignored; the line comes back without its terminator, and both end
                // of file and a read error give null, which CsvConverter treats as end of input.
                if (this.reader == null)
                    this.reader = new StreamReader(this.fileStream, this.Encoding);
                String sLine = null;
                if ((sLine = this.reader.ReadLine()) != null)
                    return sLine;
            }
            catch (Exception ex)
            {
                Log.Write("CsvDataProvider::RetrieveData failed", ex);
            }
            return null;
        }

        /// <summary> Отправить данные с клиента. </summary>
        /// <param name="value">Данные, отправляемые на сервер.</param>
        /// <param name="parameters">Список параметров, конкретный список зависит от типа обмена.</param>
        public override bool SendData(object value, params object[] parameters)
        {
            bool fResult = false;
            try
            {
                // Only non-empty strings are written, and anything else returns false; the writer
                // buffers, so lines reach the file when it is flushed or disposed in
                // CloseExchange.
                if (this.writer == null)
                    this.writer = new StreamWriter(this.fileStream, this.Encoding);
                string strValue = value as String;
                if (!string.IsNullOrEmpty(strValue))
                {
                    this.writer.WriteLine(strValue);
                    fResult = true;
                }
            }
            catch (Exception ex)
            {
                Log.Write("CsvDataProvider::SendData failed", ex);
            }
            return fResult;
        }

        /// <summary>
        /// Opened by InitExchange; reader and writer wrap it on first use, and CloseExchange
        /// disposes and clears all three.
        /// </summary>
        private FileStream fileStream;
        private StreamReader reader;
        private StreamWriter writer;
    }
}
