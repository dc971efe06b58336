using System;
using System.Diagnostics;
using System.Threading;

namespace Alnotor.Common
{
    /// <summary>
    /// Ожидание условия: оно проверяется в вызывающем потоке с заданным интервалом.
    /// </summary>
    public class WaitingPoll
    {
        private readonly TimeSpan _interval;
        private readonly Func<bool> _condition;

        public WaitingPoll(TimeSpan interval, Func<bool> condition)
        {
            _interval = interval;
            _condition = condition;
        }

        /// <summary>true, если условие так и не выполнилось за время limit.</summary>
        public bool IsTimeout(TimeSpan limit)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!_condition())
            {
                if (watch.Elapsed >= limit)
                    return true;
                Thread.Sleep(_interval);
            }
            return false;
        }
    }
}
