/*
 * Tracks spawned and defeated state for 1 to 10 hunt targets. Stop freezes both. Describe builds
 * display text listing the remaining targets.
 */
using System;
namespace Beyond.Core
{
 public sealed class HuntProgress
 {
  readonly bool[] _spawned,_defeated;
  public HuntProgress(int targets){if(targets<1||targets>10)throw new ArgumentOutOfRangeException(nameof(targets)); _spawned=new bool[targets];_defeated=new bool[targets];}
  public int Total=>_spawned.Length;
  public int Defeated{get;private set;}
  public bool Complete=>Defeated==Total;
  public bool Stopped{get;private set;}
  /// <summary>
  /// Indexes are not range-checked, so a bad index throws from the array access.
  /// </summary>
  public bool IsSpawned(int index)=>_spawned[index];
  public bool IsDefeated(int index)=>_defeated[index];
  public string Describe(Func<int,string> name)
  {
   if(Complete)return "FLOOR COMPLETE";
   // Undefeated names are joined with " · ". For three targets with B defeated, the text is "1 /
   // 3" followed by "A · C".
   string remaining=""; for(int i=0;i<Total;i++)if(!_defeated[i])remaining=remaining+(remaining.Length==0?"":" · ")+name(i);
   return "HUNT THE CHAMPIONS"+"\n"+Defeated+" / "+Total+"\n<size=24>"+remaining+"</size>";
  }
  public void Spawn(int index){if(!Stopped)_spawned[index]=true;}
  /// <summary>
  /// A defeat counts once, and only after the target has spawned.
  /// </summary>
  public void Defeat(int index){if(Stopped||!_spawned[index]||_defeated[index])return;_defeated[index]=true;Defeated++;}
  public void Stop()=>Stopped=true;
 }
}
