/*
 * Stores key/value pairs in a text file, one per line with "&&&" between key and value, and reads
 * them back. Both methods catch every exception and send its message to debug output, so a failure
 * shows up as an empty or partial dictionary or a false result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ElraRa
{
    static class MasterConnectionsHandler
    {

        public static Dictionary<string,string> GetAllLogConnections(string path)
        {
            Dictionary<string,string> dictionary = new Dictionary<string,string>();
            try
            {
                string[] lines = File.ReadAllLines(path);
                foreach (string s in lines) { 
                    // A line with two separators, such as "a&&&b&&&c", splits into three parts and
                    // is skipped. A key or value containing "&&&" saves fine but is lost on
                    // reload.
                    string[] splits= s.Split(new string[] { "&&&" },StringSplitOptions.None);
                    // A duplicate key makes Add throw, which stops loading and returns only the
                    // pairs read before it.
                    if(splits.Length == 2)
                        dictionary.Add(splits[0],splits[1]);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            return dictionary;
        }
        public static bool SaveAllLogConnections(string path, Dictionary<string,string> keyValuePairs)
        {
            bool res = false;
            try
            {
               
                string total = "";
                foreach (KeyValuePair<string, string> keyValuePair in keyValuePairs)
                    total += keyValuePair.Key + "&&&" + keyValuePair.Value + Environment.NewLine;
               
                // Replaces the whole file with the current pairs.
                File.WriteAllText(path, total);
                res = true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                
            }
            return res;
        }
    }
}
