using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Общие приёмы обмена: имена полей и секций шаблонов, архив файлов и подключаемые скрипты (*.cs в папке шаблонов).
    /// </summary>
    public static class ExchangeHelper
    {
        /// <summary>
        /// Компилирует скрипт и возвращает экземпляр первого его класса, реализующего T; null, если файла нет.
        /// Сборки программы подключаются к скрипту, кроме перечисленных в exclude.
        /// </summary>
        public static T GetClassFromAssembly<T>(string csFile, List<string> exclude) where T : class
        {
            if (string.IsNullOrEmpty(csFile) || !File.Exists(csFile))
                return null;
            var parameters = new CompilerParameters { GenerateInMemory = true };
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || string.IsNullOrEmpty(assembly.Location))
                    continue;
                if (exclude != null && exclude.Contains(assembly.GetName().Name, StringComparer.OrdinalIgnoreCase))
                    continue;
                parameters.ReferencedAssemblies.Add(assembly.Location);
            }
            using (CodeDomProvider provider = CodeDomProvider.CreateProvider("CSharp"))
            {
                CompilerResults results = provider.CompileAssemblyFromFile(parameters, csFile);
                if (results.Errors.HasErrors)
                    throw new InvalidOperationException(string.Format("Ошибка компиляции скрипта '{0}': {1}", csFile,
                        string.Join("; ", results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.Line + ": " + e.ErrorText))));
                Type type = results.CompiledAssembly.GetTypes().FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract);
                return type == null ? null : (T)Activator.CreateInstance(type);
            }
        }

        public static string TrimBracesAndQuotes(string text)
        {
            return text == null ? null : text.Trim().TrimStart('{').TrimEnd('}').Trim().Trim('"');
        }

        public static bool IsEnds(string text, string[] endings)
        {
            return text != null && endings.Any(e => text.EndsWith(e, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Секция шапки документа ("Document").</summary>
        public static bool IsDocumentName(string sectionName)
        {
            return string.Equals(TrimBracesAndQuotes(sectionName), "Document", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Имя таблицы без префикса "Document." или "Tables.".</summary>
        public static string GetDocumentTableNameOnly(string sectionName)
        {
            string name = TrimBracesAndQuotes(sectionName);
            foreach (string prefix in new[] { "Document.", "Tables." })
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(prefix.Length);
            return name;
        }

        /// <summary>Есть ли имя в перечне имён через "|" (без учёта регистра).</summary>
        public static bool CheckName(string names, string testName)
        {
            testName = testName.ToLower();
            return names.Split('|').Any(n => n.ToLower() == testName);
        }

        public static string ToLowerInternal(string text)
        {
            return text == null ? null : text.ToLowerInvariant();
        }

        /// <summary>Копия файла в архиве с отметкой времени в имени; ошибки копирования не мешают обмену.</summary>
        public static void BackupFile(string archiveFolder, string file)
        {
            try
            {
                if (string.IsNullOrEmpty(archiveFolder))
                    return;
                Directory.CreateDirectory(archiveFolder);
                File.Copy(file, Path.Combine(archiveFolder, DateTime.Now.ToString("dd.MM.yy HH.mm") + " " + Path.GetFileName(file)), true);
            }
            catch
            {
            }
        }
    }
}
