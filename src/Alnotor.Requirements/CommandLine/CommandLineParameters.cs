/*
 * Holds the result of command-line parsing: one of three startup modes, the switch flags, the
 * key=value pairs and the validation errors. The parser fills it in and startup code reads it.
 */
using System;
using System.Collections.Generic;

namespace Alnotor.Requirements.CommandLine
{
    public enum StartupType
    { 
        GUI,
        Certificate,
        Console
    }

    public class CommandLineParameters
    {
        private bool _help = false;

        public CommandLineParameters()
        {
            Errors = new List<string>();
            Params = new Dictionary<string, string>();
        }

        public bool Help
        {
            // Help reads as true whenever any validation error was recorded, even if no help
            // switch was given.
            get { return _help || Errors.Count > 0; }
            set { _help = value; }
        }

        public Dictionary<string, string> Params { get; set; }

        public IList<string> Errors { get; set; }

        public StartupType StartupType { get; set; }

        public bool Silent { get; set; }

        public bool IsFromTemp { get; set; }

        public bool ValidateProgramDataBasicFolders { get; set; }

        public bool FixFolder { get; set; }
    }
}
