/*
 * Turns the program's argument array into a CommandLineParameters object and supplies the usage
 * text. Parse walks the arguments once. For known switches it sets flags and the startup mode, and
 * it stores any argument containing '=' as a key/value pair. It then runs validate, which records
 * errors that make Help read true. GetHelp stands apart and only builds the usage string.
 */
using System;
using System.Linq;
using System.Text;

namespace Alnotor.Requirements.CommandLine
{
    class CommandLineParser
    {
        public static CommandLineParameters Parse(string[] args)
        {
            CommandLineParameters result = new CommandLineParameters();


            // With no arguments the result is returned without validation, so StartupType stays at
            // its default value, GUI.
            if (args.Length == 0)
            {//заглушка, чтоб вертался и запускал свой gui
                return result;
            }
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.IsNullOrEmpty(arg)) continue;
                // Matching is exact and case-sensitive. Several switches set StartupType, so the
                // last one wins: "/c /r" ends as Console. Unknown arguments without '=' are
                // ignored.
                switch (arg)
                {
                    case "/validate_common_folders":
                        result.ValidateProgramDataBasicFolders = true;
                        result.StartupType = StartupType.Console;
                        break;
                    case "/fixfolder":
                        result.FixFolder = true;
                        result.StartupType = StartupType.Console;
                        break;
                    case "/temp":
                        result.StartupType = StartupType.Console;
                        result.IsFromTemp = true;
                        break;
                    case "/h":
                    case "/help":
                        result.Help = true;
                        break;
                    case "/c":
                    case "/cert":
                        result.StartupType = StartupType.Certificate;
                        break;

                    case "/s":
                    case "/silent":
                        result.Silent = true;
                        break;

                    case "/r":
                    case "/run":
                        result.StartupType = StartupType.Console;
                        break;

                    default:
                        if (arg.Contains("="))
                        {
                            // The split is at the first '=', so "app=a=b" gives key "app" and
                            // value "a=b", while "=x" gives an empty key. A repeated key keeps its
                            // last value.
                            int eq = arg.IndexOf("=");
                            string key = arg.Substring(0, eq);
                            string value = arg.Substring(eq + 1, arg.Length - eq - 1);
                            result.Params[key] = value;
                        }
                        break;

                }

            }
            // Runs after every argument has been read, so the check sees the final StartupType and
            // all keys.
            validate(result);
            return result;
        }

        private static void validate(CommandLineParameters param)
        {
            // Only Certificate mode has requirements: both the port and app keys must be present,
            // otherwise one error is added.
            switch (param.StartupType)
            {
                case StartupType.Certificate:
                    if (!(param.Params.ContainsKey("port") && param.Params.ContainsKey("app")))
                    {
                        param.Errors.Add("Неверное число параметров!");
                    }
                    break;
                default:
                    break;
            }
        }

        public static string GetHelp()
        {
            // Lines are joined with Environment.NewLine, and the last line has no trailing
            // newline.
            StringBuilder sb = new StringBuilder();
            sb.Append("Alnotor.Requirements Version 1.0  Alnotor 2018");
            sb.Append(Environment.NewLine);
            sb.Append("/h(/help)   - Help");
            sb.Append(Environment.NewLine);
            sb.Append("/c(/cert)   - Certificate creator");
            sb.Append(Environment.NewLine);
            sb.Append("/r(/run)   - Console run");
            sb.Append(Environment.NewLine);
            sb.Append("/s(/silent)   - Run silent(only for console run) all bases");
            sb.Append(Environment.NewLine);
            sb.Append("usage:");
            sb.Append(Environment.NewLine);
            sb.Append("Alnotor.Requirements /c port=<port> app=<app guid>");
            sb.Append(Environment.NewLine);
            sb.Append("Alnotor.Requirements /r");
            sb.Append(Environment.NewLine);
            sb.Append("Alnotor.Requirements /r app=<app guid>");


            return sb.ToString();
        }
    }



}
