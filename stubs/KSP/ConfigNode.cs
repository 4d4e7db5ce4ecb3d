/*
 * Stands in for the game's ConfigNode, its text format, read and written for real: a node is a
 * name line, then "{", its "key = value" lines and its nodes, then "}". A file holds a nameless
 * node's values and nodes, so
 *     FLAGDESIGN
 *     {
 *         name = Red
 *     }
 * loads as a nameless node holding one node FLAGDESIGN with the value name = Red.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    /// <summary>Adds the value's text: true gives "True", 5 gives "5".</summary>
    public void AddValue(string name, object value) { values.Add(new KeyValuePair<string, string>(name, value?.ToString() ?? "")); }

    public void AddNode(ConfigNode node) { nodes.Add(node); }

    /// <summary>The first value named so, or null.</summary>
    public string GetValue(string name)
    {
        foreach (var v in values) if (v.Key == name) return v.Value;
        return null;
    }

    /// <summary>The first node named so, or null.</summary>
    public ConfigNode GetNode(string name) { return nodes.Find(n => n.name == name); }

    public ConfigNode[] GetNodes(string name) { return nodes.FindAll(n => n.name == name).ToArray(); }

    /// <summary>Writes this node's values and nodes, not its own name, with tabs for depth.</summary>
    public void Save(string path)
    {
        StringBuilder s = new StringBuilder();
        Write(s, "");
        File.WriteAllText(path, s.ToString());
    }

    void Write(StringBuilder s, string indent)
    {
        foreach (var v in values) s.Append(indent).Append(v.Key).Append(" = ").Append(v.Value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            s.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.Write(s, indent + "\t");
            s.Append(indent).Append("}\n");
        }
    }

    /// <summary>A nameless node holding the file's values and nodes; null when missing or unreadable.</summary>
    public static ConfigNode Load(string path)
    {
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception) { return null; }
        ConfigNode top = new ConfigNode();
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(top);
        // The last bare word seen: the name of the node that the next "{" opens.
        string pending = "";
        foreach (string raw in lines)
        {
            int cut = raw.IndexOf("//", StringComparison.Ordinal);
            string line = (cut >= 0 ? raw.Substring(0, cut) : raw).Trim();
            // Braces and names come before a value on a line, as in "LAYER", "{", "}" or "LAYER { x = 1".
            while (line != "")
            {
                int at = line.IndexOfAny(new[] { '{', '}', '=' });
                if (at < 0) { pending = line; break; }
                string word = line.Substring(0, at).Trim();
                if (line[at] == '=')
                {
                    open.Peek().AddValue(word, line.Substring(at + 1).Trim());
                    break;
                }
                if (word != "") pending = word;
                if (line[at] == '{')
                {
                    ConfigNode n = new ConfigNode(pending);
                    open.Peek().AddNode(n);
                    open.Push(n);
                }
                else if (open.Count > 1) open.Pop();
                pending = "";
                line = line.Substring(at + 1).Trim();
            }
        }
        return top;
    }
}
