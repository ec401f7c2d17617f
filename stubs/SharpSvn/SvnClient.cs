// Stand-in for SharpSvn (served, but Windows-only, so it cannot load here): the client runs the
// machine's "svn" command, non-interactive; the event args are plain data.
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace SharpSvn
{
    public class SvnClient : IDisposable
    {
        /// <summary>
        /// Runs svn with the arguments and gives its output; a failure throws with svn's message.
        /// </summary>
        internal static string Run(params string[] args)
        {
            var start = new ProcessStartInfo("svn") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add("--non-interactive");
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new Exception(error.Result.Trim());
            return output;
        }

        public bool GetList(Uri target, out Collection<SvnListEventArgs> list)
        {
            var names = Run("list", target.AbsoluteUri).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            list = new Collection<SvnListEventArgs>(names.Select(it => new SvnListEventArgs() { Name = it.TrimEnd('/') }).ToList());
            return true;
        }

        public bool CheckOut(Uri url, string path)
        {
            Run("checkout", url.AbsoluteUri, path);
            return true;
        }

        public bool Update(string path)
        {
            Run("update", path);
            return true;
        }

        public void Dispose()
        {
        }
    }

    public class SvnListEventArgs
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// One entry of the deploy service's status list.
    /// </summary>
    public class SvnStatusEventArgs
    {
        public string Path { get; set; }
        public string LocalContentStatus { get; set; }
    }

    /// <summary>
    /// A conflict that the deploy service reports after an update.
    /// </summary>
    public class SvnConflictData
    {
        public string Path { get; set; }
    }
}
