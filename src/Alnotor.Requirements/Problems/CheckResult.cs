/*
 * Collects severity-tagged messages in the order they were added and guards the list with a lock,
 * so several threads may report into one result. It offers views filtered by severity and a full
 * text dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Alnotor.Requirements.Problems
{
    /// <summary>
    /// Messages of one check or fix, by severity. An empty result means the requirement is met.
    /// </summary>
    public class CheckResult
    {
        public enum MessageType
        {
            Error,
            Warning,
            Critical,
            /// <summary>
            /// Info messages show only in Text, because no filtered property selects them.
            /// </summary>
            Info
        }

        private readonly List<KeyValuePair<MessageType, string>> _messages = new List<KeyValuePair<MessageType, string>>();

        public void ProcessMessage(string text, MessageType type)
        {
            lock (_messages)
                _messages.Add(new KeyValuePair<MessageType, string>(type, text));
        }

        /// <summary>Errors, critical ones included.</summary>
        public IEnumerable<string> Errors
        {
            get { return Select(MessageType.Error, MessageType.Critical); }
        }

        public IEnumerable<string> Warnings
        {
            get { return Select(MessageType.Warning); }
        }

        public IEnumerable<string> Critical
        {
            get { return Select(MessageType.Critical); }
        }

        /// <summary>All messages, one a line, with their severity.</summary>
        public string Text
        {
            get
            {
                var text = new StringBuilder();
                lock (_messages)
                    foreach (var message in _messages)
                        text.AppendLine(message.Key + ": " + message.Value);
                return text.ToString();
            }
        }

        private IEnumerable<string> Select(params MessageType[] types)
        {
            lock (_messages)
                return _messages.Where(m => types.Contains(m.Key)).Select(m => m.Value).ToList();
        }
    }
}
