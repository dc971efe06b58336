using System;

namespace Alnotor.MobileSMARTS.API.V1.Saver
{
    /// <summary>
    /// Информация по объекту сохранения.
    /// </summary>
    /// <typeparam name="T">Тип объекта.</typeparam>
    internal class ObjectSaverInfo<T>
    {
        /// <summary>
        /// Дата последнего изменения.
        /// </summary>
        private DateTime _changeTime = DateTime.Now;

        /// <summary>
        /// Был ли изменен объект.
        /// </summary>
        private bool _changed = true;

        /// <summary>
        /// Gets дату последнего изменения.
        /// </summary>
        public DateTime ChangeTime
        {
            get { return _changeTime; }
        }

        /// <summary>
        /// Gets or sets внутренний объект.
        /// </summary>
        public T InnerObject { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether был ли изменен объект.
        /// </summary>
        public bool Changed
        {
            get
            {
                return this._changed;
            }

            set
            {
                if (value)
                {
                    this._changeTime = DateTime.Now;
                }

                this._changed = value;
            }
        }
    }
}
