/*
 * Evaluates the small expression language used in exchange templates. An expression is tokenized,
 * then parsed by recursive descent into a tree of Node objects, which each session caches by its
 * text. The tree is evaluated against the session's case-insensitive variables, reading and
 * writing object members through reflection, Expandable fields or dictionary keys. Values are
 * compared and added loosely: numeric strings count as numbers, bools and dates are read from
 * text, and anything else falls back to ordinal text comparison. ProcessTemplate splits text into
 * literal parts and {expression} parts and evaluates each one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using Alnotor.Warehouse;

namespace Alnotor.Data
{
    /// <summary>
    /// Вычислитель выражений шаблонов обмена: переменные (Item, Document, value...),
    /// пути к свойствам и полям объектов, присваивание, сравнения, логика и подстановка {выражений} в текст.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Lock for the lazy creation of the shared session in ActiveSession.
        /// </summary>
        private static readonly object activeSync = new object();
        private static Session activeSession;

        private static readonly object reflectionSync = new object();
        /// <summary>
        /// Reflection lookups shared by all sessions, keyed by assembly-qualified type name plus
        /// member name. A null entry records that the type has no such member, so the search is not
        /// repeated.
        /// </summary>
        private static readonly Dictionary<string, MemberInfo> memberCache = new Dictionary<string, MemberInfo>();

        /// <summary>
        /// When the per-session parse cache reaches this many entries, it is emptied as a whole
        /// rather than trimmed. Memory stays bounded at the cost of reparsing.
        /// </summary>
        private const int MaxCachedExpressions = 2000;

        /// <summary>
        /// Variable names ignore case, so 'item' and 'Item' are the same variable.
        /// </summary>
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Parsed trees keyed by the exact expression text. Trees keep no evaluation state, so one
        /// tree can be evaluated any number of times.
        /// </summary>
        private readonly Dictionary<string, Node> parsed = new Dictionary<string, Node>();

        public Session()
        {
        }

        /// <summary>
        /// Общая сессия обмена (создаётся при первом обращении).
        /// </summary>
        public static Session ActiveSession
        {
            get
            {
                lock (activeSync)
                {
                    // The lock makes every caller get the same instance, even if several threads
                    // ask for it first at the same time.
                    if (activeSession == null)
                        activeSession = new Session();
                    return activeSession;
                }
            }
        }

        /// <summary>
        /// Тип конвертируемого документа.
        /// </summary>
        public DocumentType DocumentType { get; set; }

        public void SetWithoutEvent(string name, object value)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            // Overwrites or creates the variable. A null value is stored, and reading it back
            // gives the same null as an unknown name.
            variables[name] = value;
        }

        public void SetVariableValue(string name, object value)
        {
            SetWithoutEvent(name, value);
        }

        /// <summary>
        /// Вычисляет выражение; при ошибке возвращает null.
        /// </summary>
        public object FindTemplateValue(string expression)
        {
            return FindTemplateValue(expression, false);
        }

        /// <summary>
        /// Вычисляет выражение; при ошибке выбрасывает исключение (throwOnError) или возвращает null.
        /// </summary>
        public object FindTemplateValue(string expression, bool throwOnError)
        {
            // Blank or whitespace-only expressions give null without being parsed.
            if (string.IsNullOrWhiteSpace(expression))
                return null;
            try
            {
                // Parse errors (FormatException from the tokenizer or parser) and evaluation
                // errors both land in the catch. With throwOnError false, a syntax error looks the
                // same as a null result.
                return Parse(expression).Eval(this);
            }
            catch (Exception)
            {
                if (throwOnError)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Заменяет каждую часть {выражение} текста её значением. Если весь шаблон - одно {выражение},
        /// возвращается само значение (не текст).
        /// </summary>
        public object ProcessTemplate(string template)
        {
            if (template == null)
                return null;

            List<object> parts = new List<object>();
            StringBuilder text = new StringBuilder();
            int i = 0;
            while (i < template.Length)
            {
                char c = template[i];
                if (c == '{')
                {
                    // Nested braces and quoted strings inside are skipped, so '{a == "}"}' ends at
                    // its last brace.
                    int end = FindClosingBrace(template, i);
                    // With no matching brace, the rest of the text from '{' on is kept as literal
                    // text.
                    if (end < 0)
                    {
                        text.Append(template, i, template.Length - i);
                        break;
                    }
                    if (text.Length > 0)
                    {
                        parts.Add(text.ToString());
                        text.Length = 0;
                    }
                    // Parse errors are not caught here, unlike in FindTemplateValue, so a bad
                    // expression makes the whole call throw. Evaluation waits until all parts are
                    // known.
                    parts.Add(Parse(template.Substring(i + 1, end - i - 1)));
                    i = end + 1;
                }
                else
                {
                    text.Append(c);
                    i++;
                }
            }
            if (text.Length > 0)
                parts.Add(text.ToString());

            // Один {expr}, возможно окружённый пробелами, - возвращаем значение как есть.
            Node single = null;
            int nodeCount = 0;
            bool onlyBlanks = true;
            foreach (object part in parts)
            {
                Node node = part as Node;
                if (node != null)
                {
                    single = node;
                    nodeCount++;
                }
                else if (((string)part).Trim().Length > 0)
                    onlyBlanks = false;
            }
            // Text with no expression comes back as the same string, not a rebuilt copy.
            if (nodeCount == 0)
                return template;
            // If Item.Count is 5, ' {Item.Count} ' drops the blanks and returns the number 5,
            // while 'N{Item.Count}' returns the text 'N5'.
            if (nodeCount == 1 && onlyBlanks)
                return single.Eval(this);

            StringBuilder result = new StringBuilder();
            foreach (object part in parts)
            {
                Node node = part as Node;
                // A null value adds nothing; other values are formatted in the current culture
                // through ToText.
                if (node != null)
                    result.Append(ToText(node.Eval(this)));
                else
                    result.Append((string)part);
            }
            return result.ToString();
        }

        #region Parsing helpers

        /// <summary>
        /// Looks in the cache, parses outside the lock, then stores the tree. Two threads parsing
        /// the same text at once both succeed, and the later tree replaces the earlier one.
        /// </summary>
        private Node Parse(string expression)
        {
            Node node;
            lock (parsed)
            {
                if (parsed.TryGetValue(expression, out node))
                    return node;
            }
            node = new Parser(expression).ParseAll();
            lock (parsed)
            {
                if (parsed.Count >= MaxCachedExpressions)
                    parsed.Clear();
                parsed[expression] = node;
            }
            return node;
        }

        /// <summary>
        /// Позиция парной '}' для '{' в позиции start (строки в кавычках пропускаются); -1, если её нет.
        /// </summary>
        private static int FindClosingBrace(string text, int start)
        {
            // Depth counts from the opening brace itself. For '{a{b}c}' starting at 0, depth goes
            // 1, 2, 1 and the method returns at 0 on the final brace.
            int depth = 0;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"' || c == '\'')
                {
                    char quote = c;
                    i++;
                    while (i < text.Length && text[i] != quote)
                    {
                        // A backslash skips the next character, so an escaped quote does not end
                        // the string.
                        if (text[i] == '\\')
                            i++;
                        i++;
                    }
                    // A quote still open at the end means there is no usable closing brace.
                    if (i >= text.Length)
                        return -1;
                }
                else if (c == '{')
                    depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0)
                        return i;
                }
            }
            return -1;
        }

        #endregion

        #region Values

        private object GetVariable(string name)
        {
            object value;
            return variables.TryGetValue(name, out value) ? value : null;
        }

        private static string ToText(object value)
        {
            // Null prints as empty text. Other values follow the current culture, so a decimal 1.5
            // prints as '1,5' under a culture with comma decimals.
            return value == null ? "" : Convert.ToString(value);
        }

        private static string ToInvariantText(object value)
        {
            // Used for comparisons and conversion to string, so these results do not depend on the
            // user's culture.
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool IsNumber(object value)
        {
            if (value == null)
                return false;
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    // Type.GetTypeCode reports an enum's underlying integer type, so this check
                    // keeps enum values from counting as numbers.
                    return !value.GetType().IsEnum;
                default:
                    return false;
            }
        }

        private static bool IsFloating(object value)
        {
            return value is double || value is float;
        }

        /// <summary>
        /// Разбор числа из строки: инвариантная культура, затем текущая, затем запятая как десятичный разделитель.
        /// </summary>
        private static bool TryParseNumber(string text, out decimal result)
        {
            result = 0;
            if (text == null)
                return false;
            // Spaces and non-breaking spaces are removed first, so '1 234' reads as 1234.
            string s = text.Replace(" ", "").Replace("\u00A0", "").Trim();
            if (s.Length == 0)
                return false;
            if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return true;
            if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out result))
                return true;
            // Last resort for text with one comma and no dot: '12,5' becomes '12.5', that is 12.5,
            // even when the current culture uses a dot. Text such as '1,234.5' is rejected here.
            if (s.IndexOf(',') >= 0 && s.IndexOf('.') < 0 && s.IndexOf(',') == s.LastIndexOf(','))
                return decimal.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
            return false;
        }

        /// <summary>
        /// Число CLR или строка с числом -> decimal (для очень больших double - false).
        /// </summary>
        private static bool TryGetDecimal(object value, out decimal result)
        {
            result = 0;
            if (value == null)
                return false;
            string s = value as string;
            if (s != null)
                return TryParseNumber(s, out result);
            if (!IsNumber(value))
                return false;
            try
            {
                // Values outside decimal's range, such as a double of 1e30, overflow and give
                // false instead of throwing.
                result = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        private static bool IsNumeric(object value)
        {
            decimal d;
            // A string counts only if it parses as a number, so '10' is numeric and 'ten' is not.
            return IsNumber(value) || (value is string && TryGetDecimal(value, out d));
        }

        private static double ToDouble(object value)
        {
            string s = value as string;
            if (s != null)
            {
                decimal d;
                if (TryParseNumber(s, out d))
                    return (double)d;
                return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        private static bool ToBool(object value)
        {
            // Null is false, and a bool is itself. A number is true when non-zero, so 0.5 is true
            // and 0 is false.
            if (value == null)
                return false;
            if (value is bool)
                return (bool)value;
            string s = value as string;
            if (s != null)
            {
                bool b;
                // From text, only 'true' or 'false' in any case are read, and an empty string is
                // false. Text such as '1', or a string of spaces, throws below.
                if (bool.TryParse(s.Trim(), out b))
                    return b;
                if (s.Length == 0)
                    return false;
            }
            else if (IsNumber(value))
                return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
            throw new InvalidCastException(string.Format("Значение '{0}' не является логическим.", value));
        }

        private static bool TryGetBool(object value, out bool result)
        {
            result = false;
            if (value is bool)
            {
                result = (bool)value;
                return true;
            }
            string s = value as string;
            // Unlike ToBool, numbers and other text give false here instead of a converted value.
            return s != null && bool.TryParse(s.Trim(), out result);
        }

        private static bool TryGetDate(object value, out DateTime result)
        {
            result = DateTime.MinValue;
            if (value is DateTime)
            {
                result = (DateTime)value;
                return true;
            }
            string s = value as string;
            if (s == null)
                return false;
            // Сначала текущая культура ("01.03.2024" у русского пользователя - 1 марта), затем инвариантная.
            return DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out result)
                || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
        }

        private static bool AreEqual(object left, object right)
        {
            // Null equals only null; it never equals an empty string or 0.
            if (left == null || right == null)
                return left == null && right == null;
            return Compare(left, right) == 0;
        }

        /// <summary>
        /// Сравнение двух непустых значений: числа, логические, даты, иначе строки (ordinal).
        /// </summary>
        private static int Compare(object left, object right)
        {
            // Numbers, including numeric strings, compare by value first. '10' against 9 gives 10
            // > 9, where a text comparison would put '10' first.
            if (IsNumeric(left) && IsNumeric(right))
            {
                decimal l, r;
                if (TryGetDecimal(left, out l) && TryGetDecimal(right, out r))
                    return l.CompareTo(r);
                // Reached only when one side does not fit in decimal, such as a double of 1e30;
                // both sides are then compared as double.
                return ToDouble(left).CompareTo(ToDouble(right));
            }
            // If the other side is not a bool or bool text, this branch yields nothing and the
            // checks go on.
            if (left is bool || right is bool)
            {
                bool l, r;
                if (TryGetBool(left, out l) && TryGetBool(right, out r))
                    return l.CompareTo(r);
            }
            if (left is DateTime || right is DateTime)
            {
                DateTime l, r;
                if (TryGetDate(left, out l) && TryGetDate(right, out r))
                    return l.CompareTo(r);
            }
            // Other values that are equal by Equals give 0. The rest compare as invariant text in
            // ordinal order, so 'a' sorts after 'B'.
            if (left.Equals(right))
                return 0;
            return string.CompareOrdinal(ToInvariantText(left), ToInvariantText(right));
        }

        /// <summary>Сложение чисел или, если хоть одно значение не число, соединение текстов.</summary>
        private static object Add(object left, object right)
        {
            // Two nulls stay null. A single null turns the sum into text, so null + 5 gives '5'.
            if (left == null && right == null)
                return null;
            // Strings never count as numbers here, so '2' + 3 gives '23', not 5.
            if (!IsNumber(left) || !IsNumber(right))
                return ToText(left) + ToText(right);
            if (IsFloating(left) || IsFloating(right))
                return ToDouble(left) + ToDouble(right);
            decimal dl, dr;
            TryGetDecimal(left, out dl);
            TryGetDecimal(right, out dr);
            // Integer and decimal operands add as decimal, so 2 + 3 gives decimal 5, not int. A
            // float or double on either side gives a double instead.
            return dl + dr;
        }

        private static object CallMethod(object target, string name, object[] args)
        {
            // Method names ignore case. Only ToString with no arguments, and Contains, StartsWith
            // and EndsWith with one argument are known; all three text tests use ordinal
            // comparison.
            string method = name.ToLowerInvariant();
            if (method == "tostring")
            {
                if (args.Length == 0)
                    return target == null ? null : ToText(target);
            }
            else if (method == "contains" || method == "startswith" || method == "endswith")
            {
                if (args.Length == 1)
                {
                    // On a null target, the text tests give false instead of throwing.
                    if (target == null)
                        return false;
                    string s = ToText(target);
                    string arg = ToText(args[0]);
                    if (method == "contains")
                        return s.IndexOf(arg, StringComparison.Ordinal) >= 0;
                    if (method == "startswith")
                        return s.StartsWith(arg, StringComparison.Ordinal);
                    return s.EndsWith(arg, StringComparison.Ordinal);
                }
            }
            // Known names called with the wrong number of arguments also end up here.
            throw new MissingMethodException(string.Format("Неизвестный метод '{0}' с числом аргументов {1}.", name, args.Length));
        }

        #endregion

        #region Members

        private static MemberInfo FindMember(Type type, string name)
        {
            string key = type.AssemblyQualifiedName + "|" + name;
            MemberInfo member;
            lock (reflectionSync)
            {
                if (memberCache.TryGetValue(key, out member))
                    return member;
            }

            // An exact-case match wins. Only if there is none is the name matched ignoring case,
            // so 'name' finds Name unless a member called name exists.
            member = FindMember(type, name, StringComparison.Ordinal) ?? FindMember(type, name, StringComparison.OrdinalIgnoreCase);
            lock (reflectionSync)
            {
                memberCache[key] = member;
            }
            return member;
        }

        private static MemberInfo FindMember(Type type, string name, StringComparison comparison)
        {
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers are skipped, and properties are tried before fields.
                if (property.GetIndexParameters().Length == 0 && string.Equals(property.Name, name, comparison))
                    return property;
            }
            foreach (System.Reflection.FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (string.Equals(field.Name, name, comparison))
                    return field;
            }
            return null;
        }

        private static FieldValue FindExpandableField(Expandable expandable, string name)
        {
            if (expandable.Fields == null)
                return null;
            // Tries the exact name first, then the first field whose name matches ignoring case.
            FieldValue field = expandable.Fields.FindByFieldName(name);
            if (field != null)
                return field;
            foreach (FieldValue candidate in expandable.Fields)
            {
                if (candidate != null && string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            return null;
        }

        private static bool TryFindDictionaryKey(IDictionary dictionary, string name, out object key)
        {
            key = name;
            // Contains is tried with the name as given, then the first string key equal to it
            // ignoring case. If nothing matches, key stays the name, so a setter can add it.
            if (dictionary.Contains(name))
                return true;
            foreach (object candidate in dictionary.Keys)
            {
                string s = candidate as string;
                if (s != null && string.Equals(s, name, StringComparison.OrdinalIgnoreCase))
                {
                    key = candidate;
                    return true;
                }
            }
            return false;
        }

        private static object GetMemberValue(object target, string name)
        {
            if (target == null)
                return null;

            MemberInfo member = FindMember(target.GetType(), name);
            PropertyInfo property = member as PropertyInfo;
            // GetGetMethod returns only a public getter, so a property without one falls through
            // to the Expandable and dictionary lookups below.
            if (property != null && property.GetGetMethod() != null)
                return Unwrap(() => property.GetValue(target, null));
            System.Reflection.FieldInfo field = member as System.Reflection.FieldInfo;
            if (field != null)
                return field.GetValue(target);

            // Real members come first, so an Expandable field named like one of the object's
            // public properties, such as Fields, is shadowed by that property.
            Expandable expandable = target as Expandable;
            if (expandable != null)
            {
                FieldValue fieldValue = FindExpandableField(expandable, name);
                return fieldValue == null ? null : fieldValue.Value;
            }

            IDictionary dictionary = target as IDictionary;
            if (dictionary != null)
            {
                object key;
                return TryFindDictionaryKey(dictionary, name, out key) ? dictionary[key] : null;
            }
            // Anything else, including an unknown member, reads as null rather than failing.
            return null;
        }

        private static object SetMemberValue(object target, string name, object value)
        {
            if (target == null)
                throw new InvalidOperationException(string.Format("Нельзя присвоить '{0}': объект равен null.", name));

            MemberInfo member = FindMember(target.GetType(), name);
            PropertyInfo property = member as PropertyInfo;
            if (property != null)
            {
                if (property.GetSetMethod() == null)
                    throw new InvalidOperationException(string.Format("Свойство '{0}' доступно только для чтения.", property.Name));
                object converted;
                // When conversion says not to assign (null or blank text into a non-nullable value
                // type), the property keeps its value and the raw value is returned as the result.
                if (!TryConvert(value, property.PropertyType, out converted))
                    return value;
                Unwrap(() => { property.SetValue(target, converted, null); return null; });
                // The converted value is returned, so an assignment expression yields what was
                // actually stored.
                return converted;
            }
            System.Reflection.FieldInfo field = member as System.Reflection.FieldInfo;
            if (field != null)
            {
                if (field.IsInitOnly || field.IsLiteral)
                    throw new InvalidOperationException(string.Format("Поле '{0}' доступно только для чтения.", field.Name));
                object converted;
                if (!TryConvert(value, field.FieldType, out converted))
                    return value;
                field.SetValue(target, converted);
                return converted;
            }

            Expandable expandable = target as Expandable;
            if (expandable != null)
            {
                FieldValue existing = FindExpandableField(expandable, name);
                // Reusing the stored spelling means 'name' updates an existing 'Name' field
                // instead of adding a second one. The value is stored unconverted.
                expandable.SetField(existing != null ? existing.Name : name, value);
                return value;
            }

            IDictionary dictionary = target as IDictionary;
            if (dictionary != null)
            {
                object key;
                TryFindDictionaryKey(dictionary, name, out key);
                // If no key matched, key is still the name and a new entry is added.
                dictionary[key] = value;
                return value;
            }
            // Unlike reading, writing an unknown member on an ordinary object throws.
            throw new MissingMemberException(target.GetType().Name, name);
        }

        private static object Unwrap(Func<object> action)
        {
            try
            {
                return action();
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the getter's or setter's own exception with its stack trace, so callers
                // see that exception instead of TargetInvocationException.
                if (ex.InnerException != null)
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Приведение значения к типу свойства. false - значение не присваивать
        /// (пустая строка или null для типа-значения).
        /// </summary>
        private static bool TryConvert(object value, Type type, out object result)
        {
            result = null;
            Type underlying = Nullable.GetUnderlyingType(type);
            // Nullable here means Nullable<T> or a reference type; the conversions below then
            // target T itself.
            bool nullable = underlying != null || !type.IsValueType;
            Type target = underlying ?? type;

            string s = value as string;
            // A blank string into a string target is not treated as empty; it passes below
            // unchanged.
            if (value == null || (s != null && s.Trim().Length == 0 && target != typeof(string)))
            {
                if (target == typeof(string))
                    return true;
                // Null into int gives false, which leaves the member alone. Null or '  ' into int?
                // or a reference type gives true with a null result.
                return nullable;
            }

            if (type.IsInstanceOfType(value))
            {
                result = value;
                return true;
            }

            if (target == typeof(string))
            {
                if (value is double || value is float)
                {
                    double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    // Whole doubles print without a fraction, so 3.0 becomes '3'. The 9e18 limit
                    // keeps the cast within long, and 3.5 falls through to '3.5'.
                    if (d == Math.Floor(d) && Math.Abs(d) < 9e18)
                    {
                        result = ((long)d).ToString(CultureInfo.InvariantCulture);
                        return true;
                    }
                }
                result = ToInvariantText(value);
                return true;
            }

            if (target.IsEnum)
            {
                if (s != null)
                {
                    decimal n;
                    // Numeric text picks the enum value by number, with the fraction cut off, so
                    // '2.7' gives the value 2. Other text is read as a member name, ignoring case.
                    result = TryParseNumber(s, out n)
                        ? Enum.ToObject(target, (long)n)
                        : Enum.Parse(target, s.Trim(), true);
                }
                else
                    result = Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return true;
            }

            if (target == typeof(bool))
            {
                if (s != null)
                {
                    bool b;
                    decimal n;
                    // Numeric text is true when non-zero, so '0' is false and '2' is true; any
                    // other text throws.
                    if (bool.TryParse(s.Trim(), out b))
                        result = b;
                    else if (TryParseNumber(s, out n))
                        result = n != 0;
                    else
                        throw new FormatException(string.Format("Значение '{0}' нельзя преобразовать в логическое.", s));
                }
                else
                    result = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                return true;
            }

            // Besides text, a number is taken as an OLE Automation date: a serial day count whose
            // fraction is the time of day.
            if (target == typeof(DateTime))
            {
                if (s != null)
                {
                    DateTime date;
                    if (!TryGetDate(s.Trim(), out date))
                        throw new FormatException(string.Format("Значение '{0}' нельзя преобразовать в дату.", s));
                    result = date;
                }
                else if (IsNumber(value))
                    result = DateTime.FromOADate(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                else
                    result = Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                return true;
            }

            if (target == typeof(Guid) && s != null)
            {
                // Text into Guid uses the Guid string constructor, which throws FormatException on
                // invalid text.
                result = new Guid(s.Trim());
                return true;
            }

            if (s != null && IsNumericType(target))
            {
                decimal n;
                if (!TryParseNumber(s, out n))
                {
                    double d;
                    // Text that fits double but not decimal, such as '1e30', can still go into a
                    // double or float target.
                    if ((target == typeof(double) || target == typeof(float))
                        && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    {
                        result = Convert.ChangeType(d, target, CultureInfo.InvariantCulture);
                        return true;
                    }
                    throw new FormatException(string.Format("Значение '{0}' нельзя преобразовать в число ({1}).", s, target.Name));
                }
                // Convert.ChangeType rounds rather than truncates from decimal to an integer type,
                // so '2.6' into an int gives 3. Values out of range throw OverflowException.
                result = Convert.ChangeType(n, target, CultureInfo.InvariantCulture);
                return true;
            }

            // Everything else goes through Convert.ChangeType, which throws when the value cannot
            // be converted.
            result = Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            return true;
        }

        private static bool IsNumericType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    // Same rule as IsNumber, applied to a type rather than a value.
                    return !type.IsEnum;
                default:
                    return false;
            }
        }

        #endregion

        #region Expression tree

        private abstract class Node
        {
            public abstract object Eval(Session session);
        }

        private sealed class LiteralNode : Node
        {
            private readonly object value;

            public LiteralNode(object value)
            {
                this.value = value;
            }

            public override object Eval(Session session)
            {
                return value;
            }
        }

        private sealed class VariableNode : Node
        {
            /// <summary>
            /// Public so that AssignNode can read which variable to set.
            /// </summary>
            public readonly string Name;

            public VariableNode(string name)
            {
                Name = name;
            }

            public override object Eval(Session session)
            {
                return session.GetVariable(Name);
            }
        }

        private sealed class MemberNode : Node
        {
            /// <summary>
            /// Public so that AssignNode can evaluate the target object on its own and then set the
            /// member on it.
            /// </summary>
            public readonly Node Target;
            public readonly string Name;

            public MemberNode(Node target, string name)
            {
                Target = target;
                Name = name;
            }

            public override object Eval(Session session)
            {
                return GetMemberValue(Target.Eval(session), Name);
            }
        }

        private sealed class CallNode : Node
        {
            private readonly Node target;
            private readonly string name;
            private readonly List<Node> args;

            public CallNode(Node target, string name, List<Node> args)
            {
                this.target = target;
                this.name = name;
                this.args = args;
            }

            public override object Eval(Session session)
            {
                // The target is evaluated before the arguments, and the arguments left to right.
                object obj = target.Eval(session);
                object[] values = new object[args.Count];
                for (int i = 0; i < args.Count; i++)
                    values[i] = args[i].Eval(session);
                return CallMethod(obj, name, values);
            }
        }

        private sealed class AssignNode : Node
        {
            private readonly Node target;
            private readonly Node value;

            public AssignNode(Node target, Node value)
            {
                this.target = target;
                this.value = value;
            }

            public override object Eval(Session session)
            {
                // The right side is evaluated before the target object, and assignment is
                // right-associative. 'a = b = 1' sets b, then a, to 1 and yields 1.
                object v = value.Eval(session);
                VariableNode variable = target as VariableNode;
                if (variable != null)
                {
                    session.SetWithoutEvent(variable.Name, v);
                    return v;
                }
                // The cast cannot fail, because ParseAssignment accepts only a variable or member
                // node left of '='.
                MemberNode member = (MemberNode)target;
                return SetMemberValue(member.Target.Eval(session), member.Name, v);
            }
        }

        private sealed class NotNode : Node
        {
            private readonly Node operand;

            public NotNode(Node operand)
            {
                this.operand = operand;
            }

            public override object Eval(Session session)
            {
                return !ToBool(operand.Eval(session));
            }
        }

        private sealed class BinaryNode : Node
        {
            private readonly string op;
            private readonly Node left;
            private readonly Node right;

            public BinaryNode(string op, Node left, Node right)
            {
                this.op = op;
                this.left = left;
                this.right = right;
            }

            public override object Eval(Session session)
            {
                // && and || short-circuit and always yield a bool. Each side goes through ToBool,
                // so non-bool text such as 'yes' throws.
                if (op == "&&")
                    return ToBool(left.Eval(session)) && ToBool(right.Eval(session));
                if (op == "||")
                    return ToBool(left.Eval(session)) || ToBool(right.Eval(session));

                object l = left.Eval(session);
                object r = right.Eval(session);
                switch (op)
                {
                    case "==":
                        return AreEqual(l, r);
                    case "!=":
                        return !AreEqual(l, r);
                    case "<":
                        // Ordering with a null on either side is false in every direction, while
                        // == treats two nulls as equal.
                        return l != null && r != null && Compare(l, r) < 0;
                    case ">":
                        return l != null && r != null && Compare(l, r) > 0;
                    case "<=":
                        return l != null && r != null && Compare(l, r) <= 0;
                    case ">=":
                        return l != null && r != null && Compare(l, r) >= 0;
                    default:
                        // Besides the operators above, the parser creates only '+', so the default
                        // branch is addition.
                        return Add(l, r);
                }
            }
        }

        #endregion

        #region Parser

        private enum TokenKind
        {
            End,
            Identifier,
            Number,
            String,
            Operator
        }

        private struct Token
        {
            public TokenKind Kind;
            public string Text;
            /// <summary>
            /// Value holds the parsed number or the unescaped string; Text keeps the raw source,
            /// quotes included.
            /// </summary>
            public object Value;
            /// <summary>
            /// Zero-based start in the expression text; error messages report it plus one.
            /// </summary>
            public int Position;
        }

        /// <summary>
        /// Рекурсивный спуск:
        /// assign := or ('=' assign)?; or := and ('||' and)*; and := cmp ('&amp;&amp;' cmp)*;
        /// cmp := add (op add)*; add := unary ('+' unary)*;
        /// unary := '!' unary | postfix; postfix := primary ('.' name ('(' args ')')?)*;
        /// primary := number | string | true | false | null | name | '(' assign ')' | '{' assign '}'.
        /// </summary>
        private sealed class Parser
        {
            /// <summary>
            /// Candidates are tried in this order. Two-character operators come first so '==' is
            /// not read as two '=' and '&lt;=' not as '&lt;' then '='.
            /// </summary>
            private static readonly string[] operators =
            {
                "==", "!=", "<=", ">=", "&&", "||",
                "=", "<", ">", "!", "+", "(", ")", "{", "}", ".", ","
            };

            private readonly string text;
            private readonly List<Token> tokens = new List<Token>();
            /// <summary>
            /// Index of the current token. The End token at the end of the list keeps Current
            /// valid.
            /// </summary>
            private int index;

            public Parser(string text)
            {
                this.text = text;
                Tokenize();
            }

            public Node ParseAll()
            {
                Node node = ParseAssignment();
                // Anything left after a complete expression is an error, for example 'a b' or a
                // call without a dot such as 'f(x)'.
                if (Current.Kind != TokenKind.End)
                    throw Error("лишний текст");
                return node;
            }

            private Token Current
            {
                get { return tokens[index]; }
            }

            private bool IsOperator(string op)
            {
                return Current.Kind == TokenKind.Operator && Current.Text == op;
            }

            private bool Accept(string op)
            {
                if (!IsOperator(op))
                    return false;
                index++;
                return true;
            }

            private void Expect(string op)
            {
                if (!Accept(op))
                    throw Error(string.Format("ожидается '{0}'", op));
            }

            private FormatException Error(string message)
            {
                string found = Current.Kind == TokenKind.End ? "конец выражения" : "'" + Current.Text + "'";
                return new FormatException(string.Format("Ошибка в выражении \"{0}\" (позиция {1}, {2}): {3}.",
                    text, Current.Position + 1, found, message));
            }

            private Node ParseAssignment()
            {
                Node left = ParseOr();
                if (IsOperator("="))
                {
                    // The left side is checked only after it has been parsed, so 'a + b = 1' fails
                    // with this message.
                    if (!(left is VariableNode) && !(left is MemberNode))
                        throw Error("слева от '=' должна быть переменная или свойство");
                    index++;
                    // Recursing into ParseAssignment makes '=' right-associative.
                    return new AssignNode(left, ParseAssignment());
                }
                return left;
            }

            private Node ParseOr()
            {
                Node left = ParseAnd();
                while (Accept("||"))
                    left = new BinaryNode("||", left, ParseAnd());
                return left;
            }

            private Node ParseAnd()
            {
                Node left = ParseComparison();
                while (Accept("&&"))
                    left = new BinaryNode("&&", left, ParseComparison());
                return left;
            }

            private Node ParseComparison()
            {
                Node left = ParseAdditive();
                // Comparisons chain left to right, so 'a < b < c' compares the bool result of 'a <
                // b' with c.
                while (Current.Kind == TokenKind.Operator &&
                    (Current.Text == "==" || Current.Text == "!=" || Current.Text == "<" ||
                     Current.Text == ">" || Current.Text == "<=" || Current.Text == ">="))
                {
                    string op = Current.Text;
                    index++;
                    left = new BinaryNode(op, left, ParseAdditive());
                }
                return left;
            }

            private Node ParseAdditive()
            {
                Node left = ParseUnary();
                while (Accept("+"))
                    left = new BinaryNode("+", left, ParseUnary());
                return left;
            }

            private Node ParseUnary()
            {
                if (Accept("!"))
                    return new NotNode(ParseUnary());
                return ParsePostfix();
            }

            private Node ParsePostfix()
            {
                Node node = ParsePrimary();
                // Calls exist only after a dot, as in 'Item.Name.Contains("x")'.
                while (Accept("."))
                {
                    if (Current.Kind != TokenKind.Identifier)
                        throw Error("ожидается имя");
                    string name = Current.Text;
                    index++;
                    if (Accept("("))
                    {
                        List<Node> args = new List<Node>();
                        if (!Accept(")"))
                        {
                            do
                            {
                                // Each argument is a full expression, assignment included.
                                args.Add(ParseAssignment());
                            }
                            while (Accept(","));
                            Expect(")");
                        }
                        node = new CallNode(node, name, args);
                    }
                    else
                        node = new MemberNode(node, name);
                }
                return node;
            }

            private Node ParsePrimary()
            {
                Token token = Current;
                switch (token.Kind)
                {
                    case TokenKind.Number:
                    case TokenKind.String:
                        index++;
                        return new LiteralNode(token.Value);
                    case TokenKind.Identifier:
                        index++;
                        // true, false and null are keywords in any case; any other identifier is a
                        // variable name.
                        if (string.Equals(token.Text, "true", StringComparison.OrdinalIgnoreCase))
                            return new LiteralNode(true);
                        if (string.Equals(token.Text, "false", StringComparison.OrdinalIgnoreCase))
                            return new LiteralNode(false);
                        if (string.Equals(token.Text, "null", StringComparison.OrdinalIgnoreCase))
                            return new LiteralNode(null);
                        return new VariableNode(token.Text);
                    case TokenKind.Operator:
                        if (Accept("("))
                        {
                            Node inner = ParseAssignment();
                            Expect(")");
                            return inner;
                        }
                        // Braces group like parentheses, which lets '{...}' nest inside an
                        // expression taken from a template.
                        if (Accept("{"))
                        {
                            Node inner = ParseAssignment();
                            Expect("}");
                            return inner;
                        }
                        break;
                }
                throw Error("ожидается значение");
            }

            private void Tokenize()
            {
                int i = 0;
                while (i < text.Length)
                {
                    char c = text[i];
                    if (char.IsWhiteSpace(c))
                    {
                        i++;
                        continue;
                    }

                    int start = i;
                    // char.IsLetter accepts any Unicode letter, so Cyrillic names are valid
                    // identifiers.
                    if (char.IsLetter(c) || c == '_')
                    {
                        while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                            i++;
                        string name = text.Substring(start, i - start);
                        tokens.Add(new Token { Kind = TokenKind.Identifier, Text = name, Position = start });
                    }
                    else if (char.IsDigit(c))
                    {
                        while (i < text.Length && char.IsDigit(text[i]))
                            i++;
                        bool fraction = false;
                        // A dot becomes part of a number only when a digit follows, so in
                        // '1.ToString()' it stays a member access.
                        if (i + 1 < text.Length && text[i] == '.' && char.IsDigit(text[i + 1]))
                        {
                            fraction = true;
                            i++;
                            while (i < text.Length && char.IsDigit(text[i]))
                                i++;
                        }
                        string number = text.Substring(start, i - start);
                        object value;
                        int n;
                        long l;
                        // Integer literals become int, or long if they are too large for int.
                        // Literals with a fraction, or too long for long, become decimal, so 2.5
                        // is a decimal.
                        if (!fraction && int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out n))
                            value = n;
                        else if (!fraction && long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out l))
                            value = l;
                        else
                            value = decimal.Parse(number, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                        tokens.Add(new Token { Kind = TokenKind.Number, Text = number, Value = value, Position = start });
                    }
                    else if (c == '"' || c == '\'')
                    {
                        StringBuilder sb = new StringBuilder();
                        i++;
                        bool closed = false;
                        while (i < text.Length)
                        {
                            char ch = text[i];
                            if (ch == c)
                            {
                                closed = true;
                                i++;
                                break;
                            }
                            // A backslash before n, t or r gives a newline, tab or carriage
                            // return. Before any other character it yields that character, so a
                            // backslash followed by a quote gives the quote.
                            if (ch == '\\' && i + 1 < text.Length)
                            {
                                char next = text[i + 1];
                                switch (next)
                                {
                                    case 'n': sb.Append('\n'); break;
                                    case 't': sb.Append('\t'); break;
                                    case 'r': sb.Append('\r'); break;
                                    default: sb.Append(next); break;
                                }
                                i += 2;
                                continue;
                            }
                            sb.Append(ch);
                            i++;
                        }
                        if (!closed)
                            throw new FormatException(string.Format("Ошибка в выражении \"{0}\" (позиция {1}): незакрытая строка.", text, start + 1));
                        tokens.Add(new Token { Kind = TokenKind.String, Text = text.Substring(start, i - start), Value = sb.ToString(), Position = start });
                    }
                    else
                    {
                        string op = null;
                        foreach (string candidate in operators)
                        {
                            // Compares each operator's text at position i. A character that starts
                            // no operator, such as '-' or '*', is rejected below.
                            if (string.CompareOrdinal(text, i, candidate, 0, candidate.Length) == 0)
                            {
                                op = candidate;
                                break;
                            }
                        }
                        if (op == null)
                            throw new FormatException(string.Format("Ошибка в выражении \"{0}\" (позиция {1}): недопустимый символ '{2}'.", text, start + 1, c));
                        i += op.Length;
                        tokens.Add(new Token { Kind = TokenKind.Operator, Text = op, Position = start });
                    }
                }
                // The End token sits at the text length, so errors at the end point just past the
                // last character.
                tokens.Add(new Token { Kind = TokenKind.End, Text = "", Position = text.Length });
            }
        }

        #endregion
    }
}
