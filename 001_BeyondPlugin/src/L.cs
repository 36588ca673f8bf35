/*
 * Routes Beyond's player-visible text through one LocalizationCatalog and falls back to the
 * English source whenever that catalog is missing. Initialize builds the catalog from the embedded
 * English resource plus JSON overlays found beside the DLL. PollLanguage then follows the game's
 * selected language. Bind registers Unity Text and TextMeshPro labels so that PollLanguage can
 * rewrite them in place. Arg wraps nested arguments for Format, and BoundWire caps a message to a
 * length, preferring its English form.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using Beyond.Core;
using TMPro;

namespace Beyond.Plugin;

/// Nearly every player-visible string emitted by Beyond should pass through here.  The class
/// owns three collision-free senses of a value: English catalog key, current language
/// translation, and optional live Unity component for display-only refresh.  Durable state and
/// wire eligibility deliberately stay on English source text.
internal static class L {
    /// <summary>
    /// Revision rises by one on each language change, which gives a cheap counter for spotting
    /// stale text.
    /// </summary>
    internal static int Revision { get; private set; }
    internal static string Language => _language;
    internal static string Text(string english) => _catalog?.Text(english, _language) ?? english;
    internal static bool KnownTranslation(string english,System.Func<string,bool> known) => known(english)||(_catalog?.KnownTranslation(english,known)??false);
    /// <summary>
    /// Fallback expands these wrapped arguments recursively in English when no catalog exists.
    /// </summary>
    internal static object Arg(string english,params object[] args)=>new LocalizationCatalog.Argument(english,args);
    internal static string Format(string english, params object[] args) => _catalog?.Format(english, _language, args) ?? Fallback(english, args);
    internal static string Wire(string english, params object[] args) => _catalog?.Wire(english, args) ?? Fallback(english, args);
    internal static string Resolve(string message) => _catalog?.Resolve(message, _language) ?? message;
    internal static string English(string message) => _catalog?.Resolve(message, "") ?? message;
    /// <summary>
    /// A message already within limit is returned as given. Otherwise its English form is tried,
    /// and if that is still too long it keeps limit-1 chars plus an ellipsis, so limit 5 and
    /// "abcdefg" give "abcd…". A high surrogate at the cut is also dropped so a surrogate pair is
    /// never split.
    /// </summary>
    internal static string BoundWire(string message, int limit) {
        if (limit <= 0) return "";
        if (message.Length <= limit) return message;
        var source = English(message);
        if (source.Length <= limit) return source;
        var cut = limit - 1;
        if (cut > 0 && char.IsHighSurrogate(source[cut - 1])) cut--;
        return source[..cut] + "…";
    }
    private static string Fallback(string english,object[]args){
        // A malformed format string or too few arguments returns the English text unformatted.
        try{return string.Format(english,args.Select(arg=>arg is LocalizationCatalog.Argument translated?Fallback(translated.English,translated.Values):arg).ToArray());}
        catch(System.FormatException){return english;}
    }

    internal static void Initialize(ManualLogSource logger) {
        try {
            var assembly=typeof(L).Assembly;
            // A missing resource throws into the catch below before _catalog is assigned, so every
            // method keeps falling back to English.
            using var resource=assembly.GetManifestResourceStream("Beyond.Localization.English.json") ?? throw new System.IO.InvalidDataException("Built-in English catalogue missing.");
            using var reader=new System.IO.StreamReader(resource); _catalog=new LocalizationCatalog(LocalizationCatalog.Read(reader.ReadToEnd()));
            var root=Path.Combine(Path.GetDirectoryName(assembly.Location),"Localization");
            // The Custom folder is loaded after the main Localization folder.
            Load(root,logger); Load(Path.Combine(root,"Custom"),logger);
            logger.LogInfo("Beyond localization ready; language files stay beside the plugin, outside config.");
        } catch(System.Exception error){ logger.LogWarning("Beyond localization unavailable; English text retained: "+error.Message); }
    }
    private static void Load(string folder,ManualLogSource logger){
        if(!Directory.Exists(folder))return;
        // Languages are mutable local overlays; never let the DLL location cascade into a
        // linked/reparse ancestor that could smuggle an outside catalogue into a core language.
        var pluginRoot=Path.GetDirectoryName(typeof(L).Assembly.Location);
        // The walk stops at the plugin folder, or at the filesystem root if the folder lies
        // outside it.
        for(var node=new DirectoryInfo(folder);node!=null && !string.Equals(node.FullName,pluginRoot,System.StringComparison.OrdinalIgnoreCase);node=node.Parent)
            if((node.Attributes&FileAttributes.ReparsePoint)!=0){logger.LogWarning("Beyond skipped linked translation directory: "+node.Name);return;}
        // Ordinal sorting fixes the load order across machines. Skipped files still count, and the
        // 65th file stops the scan.
        var loaded=0; foreach(var file in Directory.EnumerateFiles(folder,"*.json",SearchOption.TopDirectoryOnly).OrderBy(p=>p,System.StringComparer.Ordinal)) {
            if(++loaded>64){logger.LogWarning("Beyond translation file limit reached in "+folder);return;}
            // Linked files and files over 2 MiB are rejected. The file name without extension is
            // the language, and English.json is only read from Custom.
            try{var info=new FileInfo(file); if((info.Attributes&FileAttributes.ReparsePoint)!=0||info.Length>2*1024*1024)throw new System.IO.InvalidDataException("Linked or oversized translation file."); var language=Path.GetFileNameWithoutExtension(file); if(language=="English"&&Path.GetFileName(folder)!="Custom")continue; _catalog.Add(language,LocalizationCatalog.Read(File.ReadAllText(file)),message=>logger.LogWarning("Beyond translations: "+message)); }
            catch(System.Exception error){ logger.LogWarning("Beyond skipped translation "+Path.GetFileName(file)+": "+error.Message); }
        }
    }
    internal static void PollLanguage(){
        // When no Localization instance exists, the language is treated as English.
        var next = Localization.instance?.GetSelectedLanguage()??"English";
        if(string.Equals(next,_language,System.StringComparison.Ordinal))return;
        _language=next; Revision++;
        // Walking backwards keeps indices valid across RemoveAt, and destroyed components compare
        // equal to null and are dropped. A label whose text no longer matches the last written
        // value has been changed elsewhere, so it is left alone.
        for(var i=Labels.Count-1;i>=0;i--){var label=Labels[i]; if(label.Target==null)Labels.RemoveAt(i); else if(label.Target.text==label.Last)label.Target.text=label.Last=Text(label.Source);}
        for(var i=TmpLabels.Count-1;i>=0;i--){var label=TmpLabels[i]; if(label.Target==null)TmpLabels.RemoveAt(i); else if(label.Target.text==label.Last)label.Target.text=label.Last=Text(label.Source);}
    }
    private static LocalizationCatalog _catalog; private static string _language="English";
    private sealed class Label {
        internal readonly Text Target; internal readonly string Source; internal string Last;
        internal Label(Text target,string source,string last){Target=target;Source=source;Last=last;}
    }
    private sealed class TmpLabel {
        internal readonly TMP_Text Target; internal readonly string Source; internal string Last;
        internal TmpLabel(TMP_Text target,string source,string last){Target=target;Source=source;Last=last;}
    }
    private static readonly List<Label> Labels = new();
    private static readonly List<TmpLabel> TmpLabels = new();
    internal static void Bind(Text target,string displayed){
        // Only text the catalog maps back to a source string is tracked. At 2048 entries dead
        // labels are pruned first, and if none were dead the label still displays but is never
        // refreshed.
        target.text=displayed; var source=_catalog?.Source(displayed,_language);
        if(source==null)return; if(Labels.Count>=2048)Labels.RemoveAll(label=>label.Target==null); if(Labels.Count<2048)Labels.Add(new Label(target,source,displayed));
    }
    internal static void Bind(TMP_Text target,string displayed){
        target.text=displayed; var source=_catalog?.Source(displayed,_language);
        if(source==null)return; if(TmpLabels.Count>=2048)TmpLabels.RemoveAll(label=>label.Target==null); if(TmpLabels.Count<2048)TmpLabels.Add(new TmpLabel(target,source,displayed));
    }
}
