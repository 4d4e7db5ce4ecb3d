/*
 * Stands in for the game's database of pictures. The host's call loads it as the game does at
 * start: every PNG and JPG under GameData (PluginData folders left out) becomes a Texture2D named by
 * its url, the path below GameData with forward slashes and no extension, so
 * GameData/Squad/Flags/default.png is "Squad/Flags/default". UrlDir is the tree of those folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class GameDatabase
{
    /// <summary>Null until the host loads it.</summary>
    public static GameDatabase Instance { get; private set; }

    public List<TextureInfo> databaseTexture = new List<TextureInfo>();
    public UrlDir root;
    bool ready;

    public bool IsReady() { return ready; }

    /// <summary>The host's call: reads every picture under KSPUtil.ApplicationRootPath's GameData.</summary>
    public static void Load()
    {
        GameDatabase db = new GameDatabase();
        Instance = db;
        db.root = db.Read(new DirectoryInfo(Path.Combine(KSPUtil.ApplicationRootPath, "GameData")), null);
        db.ready = true;
    }

    // Reads one folder's pictures, then its folders, each in name order so the list is the same on every run.
    UrlDir Read(DirectoryInfo folder, UrlDir parent)
    {
        UrlDir dir = new UrlDir(parent == null ? "" : folder.Name, parent);
        if (!folder.Exists) return dir;
        FileInfo[] files = folder.GetFiles();
        Array.Sort(files, (a, b) => string.CompareOrdinal(a.Name, b.Name));
        foreach (FileInfo f in files)
        {
            string ext = f.Extension.ToLowerInvariant();
            if (ext != ".png" && ext != ".jpg") continue;
            UrlDir.UrlFile file = new UrlDir.UrlFile(dir, f);
            Texture2D tex = new Texture2D(2, 2, TextureFormat.ARGB32, true) { name = file.url };
            bool read;
            try { read = ImageConversion.LoadImage(tex, File.ReadAllBytes(f.FullName), false); }
            catch (Exception) { read = false; }
            if (!read)
            {
                Debug.Log("GameDatabase: could not read " + f.FullName);
                continue;
            }
            databaseTexture.Add(new TextureInfo(file, tex, false, true, false));
        }
        DirectoryInfo[] folders = folder.GetDirectories();
        Array.Sort(folders, (a, b) => string.CompareOrdinal(a.Name, b.Name));
        foreach (DirectoryInfo d in folders)
            if (!d.Name.Equals("PluginData", StringComparison.OrdinalIgnoreCase)) dir.children.Add(Read(d, dir));
        return dir;
    }

    /// <summary>The first picture named url, or null.</summary>
    public TextureInfo GetTextureInfo(string url)
    {
        foreach (TextureInfo info in databaseTexture) if (info != null && info.name == url) return info;
        return null;
    }

    /// <summary>The stand-in makes no normal maps, so asNormalMap changes nothing.</summary>
    public Texture2D GetTexture(string url, bool asNormalMap) { return GetTextureInfo(url)?.texture; }

    /// <summary>A picture of the database and the file it came from.</summary>
    public class TextureInfo
    {
        public UrlDir.UrlFile file;
        public string name;
        public Texture2D texture;
        public bool isNormalMap, isReadable, isCompressed;

        /// <summary>Named by the file's url; a null file leaves the name for the maker to set.</summary>
        public TextureInfo(UrlDir.UrlFile file, Texture2D texture, bool isNormalMap, bool isReadable, bool isCompressed)
        {
            this.file = file;
            name = file?.url;
            this.texture = texture;
            this.isNormalMap = isNormalMap;
            this.isReadable = isReadable;
            this.isCompressed = isCompressed;
        }
    }
}

/// <summary>A folder under GameData; the root is GameData itself, with the url "".</summary>
public class UrlDir
{
    public readonly string name, url;
    public readonly UrlDir parent;
    public readonly List<UrlDir> children = new List<UrlDir>();

    internal UrlDir(string name, UrlDir parent)
    {
        this.name = name;
        this.parent = parent;
        url = parent == null || parent.url == "" ? name : parent.url + "/" + name;
    }

    /// <summary>The folder at a path below this one, as "Pack/Flags", or null.</summary>
    public UrlDir GetDirectory(string path)
    {
        UrlDir at = this;
        foreach (string part in path.Split('/'))
        {
            at = at.children.Find(c => c.name == part);
            if (at == null) return null;
        }
        return at;
    }

    /// <summary>A file in a folder: Pack/Flags with Red.png gives the url "Pack/Flags/Red".</summary>
    public class UrlFile
    {
        public readonly UrlDir parent;
        public readonly string name, fullPath, url;

        public UrlFile(UrlDir parent, FileInfo file)
        {
            this.parent = parent;
            name = Path.GetFileNameWithoutExtension(file.Name);
            fullPath = file.FullName;
            url = parent.url == "" ? name : parent.url + "/" + name;
        }
    }
}
