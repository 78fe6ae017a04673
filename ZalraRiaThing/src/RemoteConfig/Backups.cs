/*
 * Names timestamped backup copies of a file and picks which old ones to prune. Name appends a UTC
 * stamp and ".bak" to the path, and ToDelete parses that same format back out of a list of names
 * to find one path's backups and return the oldest beyond a keep count.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace ZalraRia.Thing.RemoteConfig {
    public static class Backups {
        const string StampFormat="yyyyMMdd-HHmmss";
        const string Suffix=".bak";
        public static string Name(string path,System.DateTime utc)=>
            path+"."+utc.ToString(StampFormat,CultureInfo.InvariantCulture)+Suffix;
        public static IReadOnlyList<string> ToDelete(string path,IEnumerable<string> existing,int keep){
            string prefix=path+".";
            var candidates=new List<(System.DateTime Time,string Name)>();
            // Only names of the form path + "." + stamp + ".bak" whose middle parses exactly as
            // the stamp are counted; other files sharing the prefix are ignored.
            foreach(string name in existing??Enumerable.Empty<string>()) if(name.StartsWith(prefix,System.StringComparison.Ordinal)&&name.EndsWith(Suffix,System.StringComparison.Ordinal)){
                if(System.DateTime.TryParseExact(name.Substring(prefix.Length,name.Length-prefix.Length-Suffix.Length),
                    StampFormat,CultureInfo.InvariantCulture,DateTimeStyles.None,out var time)) candidates.Add((time,name));
            }
            // Timestamp first, then filename, so equal seconds have a deterministic Ordinal prune rather
            // than platform traversal order.
            var ordered=candidates.OrderBy(m=>m.Time).ThenBy(m=>m.Name,System.StringComparer.Ordinal).Select(m=>m.Name).ToList();
            // With five backups and keep 3, Take(2) returns the two oldest; with keep 7 the count
            // is negative and Take yields nothing; a negative keep counts as 0, so every backup is
            // returned.
            return ordered.Take(ordered.Count-System.Math.Max(0,keep)).ToList();
        }
        /// <summary>
        /// Only reads the set and never adds the path, so it keeps returning true until the set is
        /// updated elsewhere.
        /// </summary>
        public static bool FirstWriteThisSession(string path,ISet<string> writtenThisSession)=>!writtenThisSession.Contains(path);
    }
}
