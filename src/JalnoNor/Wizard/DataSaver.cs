/*
 * Serializes a tree of named nodes, each with string key/value Args and child Nodes, to a
 * tag-based text form and parses it back. Save builds the text on the caller's thread and queues
 * it for one shared background writer thread. WaitForSaves blocks on the count of queued writes.
 * Keys, values and tag names are encoded so that markup characters in them can't be confused with
 * the format's own tags and separators. Read and Parse join all lines into one string and rebuild
 * the tree recursively with extractNext.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using static JalnoNor.Graphics.DXControlGroup;
namespace JalnoNor.Wizard
{
    public class DataSaver
    {
        public Dictionary<String, String> Args { get; private set; } = new Dictionary<string, string>();
        public List<DataSaver> Nodes { get; private set; } = new List<DataSaver>();
        /// <summary>
        /// This queue is static, so all instances feed one writer thread, and files are written in
        /// the order their saves were queued.
        /// </summary>
        private static BlockingCollection<KeyValuePair<String,String>> AsyncSaveData = new BlockingCollection<KeyValuePair<string,string>>();
        private static Thread AsyncSaver = null;
        /// <summary>
        /// Raised before a save is queued and lowered after each write attempt, failed or not, so
        /// WaitForSaves also waits through failed writes.
        /// </summary>
        private static int pendingSaves = 0;
        /// <summary>
        /// Aligned with actual: the token at index i stands for the character at index i, so both
        /// arrays must keep the same length and order.
        /// </summary>
        private static String[] replacementes = new String[]{
            "{$open$}", "{$end$}", "{$eq$}", "{$fs$}", "{$space$}", "{$nl$}", "{$lb$}", "{$t$}"
        };
        private static String[] actual = new String[]{
            "<", ">", "=", "/", " ", "\n", "\r", "\t"
        };
        public String TagHead { get; set; }
        public DataSaver(String tagName)
        {
            TagHead = tagName;
        }
        public void Save(String fileName)
        {
            // The writer thread is created on the first Save and then loops for the life of the
            // process.
            if (AsyncSaver == null)
            {
                AsyncSaver = new Thread(new ThreadStart(()=>
                {
                    while (true)
                    {
                        while (AsyncSaveData.Count<=0) Thread.Sleep(100);
                        KeyValuePair<string, string> data = AsyncSaveData.Take();
                        // A file that can't be written (a missing folder, a locked file) is logged and
                        // skipped, so the writer goes on with the next save.
                        try { File.WriteAllText(data.Key, data.Value); }
                        catch (Exception e) { SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.Exception, "DataSaver", "Couldn't save " + data.Key + ": " + e.Message); }
                        Interlocked.Decrement(ref pendingSaves);
                    }
                }));
                AsyncSaver.Start();
            }
            // Because the text is built here, changes made to Args or Nodes after Save returns are
            // not in the queued text.
            String all = createString("");
            Interlocked.Increment(ref pendingSaves);
            AsyncSaveData.Add(new KeyValuePair<string, string>(fileName, all));
        }
        /// <summary>
        /// Blocks until every save queued so far has been written to its file.
        /// </summary>
        public static void WaitForSaves()
        {
            while (pendingSaves > 0) Thread.Sleep(10);
        }
        private String createString(String tabs)
        {
            StringBuilder sb = new StringBuilder();
            // Example: a node "cfg" with Args {"a b": "x=1"} gives "<cfg>", then "\ta{$space$}b =
            // x{$eq$}1;", then "</cfg>", and child nodes are indented one more tab.
            sb.AppendLine(tabs + "<" + encode(TagHead) + ">");
            foreach (var kvp in Args)
            {
                if (kvp.Value == null)
                    sb.AppendLine(tabs + "\t" + encode(kvp.Key) + " = " + encode("[[NULL]]") + ";");
                // ';' ends the line, so a value's own ';' is written as a token that extractNext
                // turns back.
                else sb.AppendLine(tabs + "\t" + encode(kvp.Key) + " = " + encode(kvp.Value).Replace(";", "{$sc$}") + ";");
            }

            foreach (var node in Nodes)
                sb.Append(node.createString(tabs + "\t"));


            sb.AppendLine(tabs + "</" + encode(TagHead) + ">");

            String all = sb.ToString();
            return all;
        }
        private static String encode(String str) { 
            for (int i = 0; i < replacementes.Length; i++)
                while (str.Contains(actual[i])) str = str.Replace(actual[i], replacementes[i]);
            return str;
        }
        private static String decode(String str)
        {
            String[] actuals = replacementes;//Intentional mismatch
            String[] replacements = actual;
            for (int i = 0; i < replacements.Length; i++)
                while (str.Contains(actuals[i])) str = str.Replace(actuals[i], replacements[i]);
            return str;
        }
        public static DataSaver Parse(String data)
        {
            // Parse returns null when no complete tag pair is found, Read returns null for a
            // missing file and throws when the file has no tags.
            var str = cleanToParse(data.Trim());
            if (hasMoreTags(str))
                return extractNext(ref str);
            return null;
        }
        public static DataSaver Read(String fileName)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }
            var str = cleanToParse(File.ReadAllText(fileName).Trim());
            if (hasMoreTags(str))
                return extractNext(ref str);
            throw new Exception("No tags found");
        }
        private static DataSaver extractNext(ref String source)
        {
            // Takes the first tag name, finds its matching opening and closing tags, and moves the
            // ref source past the closing tag so callers can loop over sibling nodes.
            var tagStart = source.IndexOf("<") + 1;
            var tagEnd = source.IndexOf(">");
            if (tagStart >= tagEnd) throw new Exception("Tag start char not found");
            var tag = source.Substring(tagStart, tagEnd - tagStart);
            var nextTagStart = source.IndexOf("<" + tag + ">");
            var nextTagEnd = source.IndexOf("</" + tag + ">");
            if (nextTagStart >= nextTagEnd) throw new Exception("Tag end not found");
            DataSaver saver = new DataSaver(decode(tag));
            // Skips the "<" and ">" around the tag name (2 characters).
            var inner = source.Substring(nextTagStart + tag.Length + 2);
            inner = inner.Substring(0, inner.IndexOf("</" + tag + ">"));
            // Skips "</", the name and ">", which is tag.Length + 3 characters.
            source = source.Substring(source.IndexOf("</" + tag + ">") + tag.Length + 3);
            // Args must come before child tags: reading of "key=value;" commands stops at the
            // first "<".
            while (!inner.TrimStart(' ','\t','\r','\n').StartsWith("<"))
            {
                var first = inner.TrimStart(' ', '\t', '\r','\n');
                if (first == "") { 
                    break;
                }
                var curCommand = first.Substring(0, first.IndexOf(";"));
                // The value is split only at the first '=', since any '=' inside a key or value
                // was encoded.
                String[] tmp = curCommand.Split(new char[] { '=' }, 2);
                // A key that appears twice in one node throws from Dictionary.Add.
                saver.Args.Add(decode(tmp[0].Trim()), tmp[1] != "[[NULL]]" ? decode(tmp[1]).Replace("{$rtl$}", "<:>").Replace("{$sc$}", ";") : null);
                inner = inner.Substring(inner.IndexOf(curCommand) + curCommand.Length + 1);
            }
            // Child tags are parsed recursively, and each call removes one child from inner.
            while (hasMoreTags(inner))
            {
                saver.Nodes.Add(extractNext(ref inner));
            }

            return saver;
        }
        /// <summary>
        /// Runs the same tag search as extractNext but answers false where extractNext would throw.
        /// </summary>
        private static bool hasMoreTags(String source)
        {
            var tagStart = source.IndexOf("<") + 1;
            var tagEnd = source.IndexOf(">");
            if (tagStart >= tagEnd) return false;
            var tag = source.Substring(tagStart, tagEnd - tagStart);
            var nextTagStart = source.IndexOf("<" + tag + ">");
            var nextTagEnd = source.IndexOf("</" + tag + ">");
            if (nextTagStart >= nextTagEnd) return false;
            return true;
        }
        /// <summary>
        /// Normalizes one line: a tag becomes "&lt;name&gt;" or "&lt;/name&gt;", and a command like
        /// "\ta{$space$}b = x{$eq$}1;" becomes "a{$space$}b=x{$eq$}1;". A non-tag line with no '='
        /// throws IndexOutOfRangeException.
        /// </summary>
        private static String cleanLineToParse(String line)
        {
            if (line == "") return "";
            String modifiable = "";
            line = line.Trim();
            //A TAG LIKE: <tag> |or| </tag>

            if (line.StartsWith("<"))

                modifiable = "<" + (line.Contains("/") ? "/" : "") + line.Split(new char[] { '\t', '>', '<', '/' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim() + ">";
            else
            //A COMMAND LIKE <commandPath> = <commandvalue>;
            {
                modifiable = line.Split(new char[] { '=' })[0].Trim() + "=" +
                            line.Split(new char[] { '=' })[1].Split(new char[] { ';' })[0].Trim() + ";";
            }
            return modifiable;
        }
        private static String cleanToParse(String source)
        {
            // Lines are joined with no separator, so the parser sees one continuous string; tags,
            // keys and values are decoded only once extractNext has split them, so escaped
            // characters don't disturb the split.
            return String.Join("", source.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(line => DataSaver.cleanLineToParse(line.Trim())));
        }
        [System.Diagnostics.DebuggerStepThrough]
        public DataSaver FindNode(String title)
        {
            // Case-insensitive depth-first search that returns the first matching node in child
            // order, searching each child's subtree before the next child.
            if (TagHead.ToLower() == title.ToLower()) return this;
            foreach (var node in Nodes)
            {
                if (node.FindNode(title) != null) return node.FindNode(title);
            }
            return null;
        }
        public override string ToString()
        {
            // For example, "cfg: 2 > +1" means 2 Args and 1 child node.
            return TagHead + ": " + Args.Count + " > +" + Nodes.Count;
        }
    }
}
