using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace LANLADOR.Path
{
    public static class Utils
    {
        /// <summary>
        /// True when any single part matches the platform's variable notation.
        /// </summary>
        public static bool HasEnvironmentVariables( string path )
        {
            if (string.IsNullOrEmpty(path) || path.Length <= 0)
                return false;

            var paths = SplitPath( path );
            if (paths == null || paths.Length == 0)
                return false;

            string env;
            foreach (var p in paths)
            {
                if(IsEnvironmentVariableNotation(p, out env))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Check if a string seems to be a notation for an environment variable
        /// supports: %env% or $env notations
        /// </summary>
        /// <param name="value"></param>
        /// <param name="variable">Variable name without any platform stuff</param>
        /// <returns></returns>
        public static bool IsEnvironmentVariableNotation(string value, out string variable)
        {
            variable = null;

            if(string.IsNullOrEmpty(value) || value.Length <= 0)
                return false;

            if (RuntimeInformation.IsOSPlatform( OSPlatform.Windows ))
            {
                // Lazy match anywhere in the part, first pair only: "a%HOME%b" yields "HOME".
                var regex = new Regex( "%(.*?)%" );
                var m = regex.Match( value );
                if (!m.Success)
                    return false;

                variable = m.Groups[1].Value;
                return true;
            }
            else
            {
                // Only a leading "$" counts, and the rest of the part is the name.
                if (!value.StartsWith("$"))
                    return false;

                variable = value.Substring(1);
                return true;
            }
        }

        /// <summary>
        /// Format the supplied path to make use of the expected Directory separator and 
        /// automatically replace environment paths
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string FormatPath(string path)
        {
            if(string.IsNullOrEmpty(path) || path.Length <= 0)
                return null;

            var paths = SplitPath(path);
            // Input made only of separators, like "///", comes back unchanged.
            if (paths == null || paths.Length == 0)
                return path;

            // Any first part starting with "." is replaced by the program folder, including ".."
            // or ".config".
            if (paths[0].StartsWith("."))
                paths[0] = AppDomain.CurrentDomain.BaseDirectory;
            
            var results = new List<string>();
            string value;
            for (var i = 0; i < paths.Length; i++)
            {
                if (IsEnvironmentVariableNotation(paths[i], out value))
                {
                    var val = Environment.GetEnvironmentVariable(value);
                    // An unset or empty variable drops its part from the result entirely.
                    if (!string.IsNullOrEmpty(val))
                    {
                        // The value is formatted again, so it may itself contain variables or a
                        // leading "." part that get expanded in turn.
                        var split = SplitPath(FormatPath(val));
                        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            // SplitPath drops empty parts, so the root slash of an absolute value
                            // is lost; re-adding it to the first part keeps "/usr/lib" as
                            // "/usr/lib" instead of "usr/lib".
                            if (val.StartsWith("/") && split.Length > 0)
                                split[0] = "/" + split[0];
                        }

                        results.AddRange(split);
                    }
                }
                else if (i == 0 && path.StartsWith("/") && !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // The root slash of a literal absolute path is kept the same way.
                    results.Add("/" + paths[i]);
                }
                else
                {
                    results.Add(paths[i]);
                }
            }

            return string.Join( System.IO.Path.DirectorySeparatorChar.ToString(), results );
        }

        /// <summary>
        /// Split a path into different pieces
        /// Will make sure that there are no Directory separators within the array values
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string[] SplitPath(string path)
        {
            string[] res = path.Split( new char[]{ System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar } );
            if (res == null || res.Length == 0)
                return res;

            // Sized for the worst case and trimmed after, so "a//b/" gives ["a","b"].
            var results = new string[res.Length];
            var j = 0;
            foreach (var p in res)
            {
                if (!string.IsNullOrEmpty( p ))
                    results[j++] = p;
            }
            
            if(res.Length != j)
                Array.Resize( ref results, j );

            return results;
        }
    }
}
