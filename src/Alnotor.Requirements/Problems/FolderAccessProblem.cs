/*
 * Checks or grants rights on a list of paths for two accounts; Check and Fix share Process, which
 * walks each path's nodes and passes each node to ProcessNode. One nodeCount spans all paths, so
 * maxNodeCount caps the whole run, not each path. An exception on one path is reported as an
 * error, and the loop goes on to the next path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Alnotor.Requirements.Problems
{
    /// <summary>
    /// The server account (NetworkService, S-1-5-20) and local users (BUILTIN\Users, S-1-5-32-545) must have
    /// Modify rights on the folders and files. Missing paths are skipped unless createMissing is set, in which
    /// case Fix creates missing folders. With recursive, subfolders (and with withFiles, files) are checked too,
    /// at most maxNodeCount entries in all. Fix grants an inheritable rule on each path lacking it; with force,
    /// Fix grants it on the given paths without checking them first.
    /// </summary>
    public class FolderAccessProblem : IProblem
    {
        /// <summary>
        /// HasRights tests this same mask and Grant applies it, so a grant made by Fix satisfies a
        /// later Check.
        /// </summary>
        private const FileSystemRights Rights = FileSystemRights.Modify | FileSystemRights.Synchronize;

        private static readonly SecurityIdentifier[] Sids =
        {
            new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null)
        };

        private readonly string[] _paths;
        private readonly bool _createMissing;
        private readonly bool _recursive;
        private readonly bool _withFiles;
        private readonly int _maxNodeCount;
        private readonly bool _force;

        public FolderAccessProblem(string[] paths)
            : this(paths, false, false, false)
        {
        }

        public FolderAccessProblem(string[] paths, bool createMissing, bool recursive, bool withFiles)
            : this(paths, createMissing, recursive, withFiles, int.MaxValue, false)
        {
        }

        public FolderAccessProblem(string[] paths, bool createMissing, bool recursive, bool withFiles, int maxNodeCount, bool force)
        {
            // A null list becomes empty, so Process then returns an empty result.
            _paths = paths ?? new string[0];
            _createMissing = createMissing;
            _recursive = recursive;
            _withFiles = withFiles;
            // A value of zero or less processes no node, because the first test already reads 0 >=
            // 0.
            _maxNodeCount = maxNodeCount;
            _force = force;
        }

        public CheckResult Check(Dictionary<string, object> param)
        {
            return Process(true);
        }

        public CheckResult Fix(Dictionary<string, object> param)
        {
            return Process(false);
        }

        private CheckResult Process(bool onlyCheck)
        {
            var result = new CheckResult();
            int nodeCount = 0;
            foreach (string path in _paths)
            {
                try
                {
                    // Null or empty entries are skipped silently.
                    if (string.IsNullOrEmpty(path))
                        continue;
                    if (!Directory.Exists(path) && !File.Exists(path))
                    {
                        if (!_createMissing)
                            continue;
                        // Check only warns about a folder it would create. It does not look inside
                        // the missing path.
                        if (onlyCheck)
                        {
                            result.ProcessMessage("Папка не существует: " + path, CheckResult.MessageType.Warning);
                            continue;
                        }
                        Directory.CreateDirectory(path);
                    }
                    // Force skips the rights test, the node walk and the maxNodeCount budget. Only
                    // the given path gets the rule, never its subfolders or files directly.
                    if (!onlyCheck && _force)
                    {
                        foreach (var sid in Sids)
                            FolderAcl.Grant(path, sid, Rights);
                        continue;
                    }
                    foreach (string node in Nodes(path))
                    {
                        // Example with maxNodeCount 3, path A (nodes A, A\x) and path B (nodes B,
                        // B\y): A, A\x and B are processed, then the fourth node breaks. Any later
                        // path increments once more and breaks at once.
                        if (nodeCount++ >= _maxNodeCount)
                            break;
                        ProcessNode(node, onlyCheck, result);
                    }
                }
                catch (Exception ex)
                {
                    result.ProcessMessage("Ошибка доступа к " + path + ": " + ex.Message, CheckResult.MessageType.Error);
                }
            }
            return result;
        }

        private void ProcessNode(string node, bool onlyCheck, CheckResult result)
        {
            foreach (var sid in Sids)
            {
                // Each account is tested and granted separately, so one account already having
                // rights does not skip the other.
                if (FolderAcl.HasRights(node, sid, Rights))
                    continue;
                if (onlyCheck)
                    result.ProcessMessage("Нет прав на изменение " + node + " для " + sid.Value, CheckResult.MessageType.Error);
                else
                    FolderAcl.Grant(node, sid, Rights);
            }
        }

        /// <summary>The path itself, then (when recursive) its subfolders and, with withFiles, files, breadth first.</summary>
        private IEnumerable<string> Nodes(string path)
        {
            yield return path;
            // A file, or any path when recursion is off, yields only itself.
            if (!_recursive || !Directory.Exists(path))
                yield break;
            var folders = new Queue<string>();
            folders.Enqueue(path);
            while (folders.Count > 0)
            {
                string folder = folders.Dequeue();
                // A folder's files come before its subfolders. Because the walk is lazy, a break
                // in Process stops any further directory listing.
                if (_withFiles)
                    foreach (string file in Directory.GetFiles(folder))
                        yield return file;
                foreach (string sub in Directory.GetDirectories(folder))
                {
                    folders.Enqueue(sub);
                    yield return sub;
                }
            }
        }

        public bool NeedFix()
        {
            return true;
        }
    }
}
