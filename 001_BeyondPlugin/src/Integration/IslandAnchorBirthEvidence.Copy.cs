/*
 * Guards a write-once island anchor receipt. Census and OnlyBirthFields check that a birth record
 * is a single complete epoch-67 record with exactly the expected fields. StoreAbsent decides
 * whether the legacy receipt store is effectively empty, and WriteOnce either creates the receipt
 * or proves that an existing one is byte-identical. Each path is validated and link-checked before
 * it is probed, and a leftover .tmp or .bak sibling blocks progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace Beyond.Plugin.Integration;
static class IslandAnchorBirthEvidence
{
    internal static bool Census(int epoch,int found,bool complete,bool unboundGambler)=>epoch==67&&found==1&&complete&&!unboundGambler;
    internal static bool OnlyBirthFields(IEnumerable<int> integers,IEnumerable<int> vectors,IEnumerable<int> strings,
        int otherFields,int schema,int epoch,int level,int origin,int service)
    {var ints=integers.ToArray();var vecs=vectors.ToArray();var strs=strings.ToArray();
        // The integers must be exactly schema, epoch and level, each once. For example, {schema,
        // epoch, epoch} has three entries but only two distinct values, so it fails.
        return otherFields==0&&ints.Length==3&&ints.Distinct().Count()==3&&ints.Contains(schema)&&ints.Contains(epoch)
            &&ints.Contains(level)&&vecs.Length==1&&vecs[0]==origin&&strs.Length==1&&strs[0]==service;
    }
    internal static bool StoreAbsent(string legacy)
    {
        // The chain legacy, epochs, pov67 counts as absent when every level is missing, empty, or
        // holds only the next level.
        string[] paths={legacy,Path.Combine(legacy,"epochs"),Path.Combine(legacy,"epochs","pov67")};
        for(int i=0;i<paths.Length;i++){string p=paths[i];foreach(string suffix in new[]{"",".tmp",".bak"})
            {RecoveryFilePaths.Validate(p+suffix);StoragePathGuard.RejectLinks(p+suffix);if(suffix.Length>0&&Exists(p+suffix))return false;}
        // A missing level means nothing deeper can exist, so the store is absent.
        FileAttributes attributes;try{attributes=File.GetAttributes(p);}catch(FileNotFoundException){return true;}catch(DirectoryNotFoundException){return true;}
        if((attributes&FileAttributes.Directory)==0)throw new IOException("Island receipt storage is not a directory; existing evidence retained: "+p);
        using var entries=Directory.EnumerateFileSystemEntries(p).GetEnumerator();if(!entries.MoveNext())return true;
        // A non-empty level passes only when its single entry is the next path in the chain,
        // compared case-insensitively when the separator is a backslash. Any entry in the deepest
        // level means the store exists.
        string child=entries.Current;if(i==paths.Length-1||!string.Equals(Path.GetFullPath(child),Path.GetFullPath(paths[i+1]),
            Path.DirectorySeparatorChar=='\\'?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal)||entries.MoveNext())return false;}
        return false;
    }
    static bool Exists(string path){try{File.GetAttributes(path);return true;}catch(FileNotFoundException){return false;}
        catch(DirectoryNotFoundException){return false;}}
    internal static void WriteOnce(string path,string json)
    {
        foreach(string suffix in new[]{"",".tmp",".bak"}){RecoveryFilePaths.Validate(path+suffix);
            StoragePathGuard.RejectLinks(path+suffix);if(suffix.Length>0&&Exists(path+suffix))throw new IOException("Interrupted island anchor evidence retained: "+path+suffix);}
        // Strict UTF-8 throws on invalid surrogates, and the encoded receipt must be between 1
        // byte and 512 KiB.
        byte[] bytes=new UTF8Encoding(false,true).GetBytes(json);if(bytes.Length is<1 or>512*1024)
            throw new InvalidDataException("Island anchor receipt exceeds its supported bound.");
        // A new receipt is written in full to a temporary sibling, flushed to disk, and then moved
        // into place, so the final name never holds a partial file.
        if(!Exists(path)){string temporary=RecoveryFilePaths.TemporarySibling(path);StoragePathGuard.RejectLinks(temporary);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using(FileStream stream=new(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
            File.Move(temporary,path);}
        using FileStream existing=new(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        if(existing.Length!=bytes.Length)throw new IOException("Island anchor receipt differs from its exact creation; original retained: "+path);
        for(int i=0;i<bytes.Length;i++)if(existing.ReadByte()!=bytes[i])
            throw new IOException("Island anchor receipt differs from its exact creation; original retained: "+path);
        // An extra byte means the file grew after its length was checked.
        if(existing.ReadByte()!=-1)throw new IOException("Island anchor receipt changed during verification; original retained: "+path);
    }
}
