using System;
using System.Collections.Generic;

namespace Beyond.Core;

/// <summary>Pure Basin rule constants for the valley summit.</summary>
public static class BasinSummitRewards
{
    public const string Summit="mellarel.beyond.basin6_40";
    public const string Heart="PT_Jewel_HeartOfFallenRunes";
    public const string Whisper="PT_Jewel_WhisperOfNiflheim";

    /// <summary>
    /// Only the Basin's own marked kill counts — never other pseudo-events,
    /// and never a different marked creature.
    /// </summary>
    public static bool IsKill(string?prefab,string?eventId) =>
        prefab==Summit && eventId!=null && eventId.StartsWith("kill:",StringComparison.Ordinal);
    public static bool Guaranteed(string?id)=>id==Heart || id==Whisper;

    /// <summary>
    /// Canonical table: every guaranteed jewel occurs once and last, preserving
    /// unrelated rows. Re-applying is therefore idempotent.
    /// </summary>
    public static void Normalize<T>(IList<T> rewards,Func<T,string> id,Func<string,T> create)
    {
        for(var i=rewards.Count-1;i>=0;i--)if(Guaranteed(id(rewards[i])))rewards.RemoveAt(i);
        rewards.Add(create(Heart));
        rewards.Add(create(Whisper));
    }

    /// <summary>
    /// Keep the first of each guaranteed id; all other rows stay.
    /// </summary>
    public static void TrimDuplicates<T>(IList<T> items,Func<T,string> id)
    {
        var heart=false;var whisper=false;
        for(var i=0;i<items.Count;i++)
        {
            var v=id(items[i]);
            // Both flags start false, so the first Heart and the first Whisper are kept and later
            // copies are removed. i-- re-examines the row that shifts into the freed slot.
            if(v==Heart?heart:v==Whisper&&whisper)items.RemoveAt(i--);
            else{if(v==Heart)heart=true;if(v==Whisper)whisper=true;}
        }
    }
}
