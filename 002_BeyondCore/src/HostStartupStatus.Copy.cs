/*
 * Startup status sent from a host. Valid requires version 1, a non-zero world equal to the current
 * one, a positive sequence and a stage from 0 to 11. Message turns the stage into player-facing
 * text.
 */
namespace Beyond.Core
{
 public sealed class HostStartupStatus
 {
  public int version=1;
  public long world;
  public long sequence;
  public int stage;
  public bool Valid(long currentWorld)=>version==1&&world!=0&&world==currentWorld
   &&sequence>0&&stage>=0&&stage<=11;
  public string Message
  {
   // Stages without a case, including out-of-range integers, get the generic initializing text.
   get{switch((HostStartupStage)stage)
   {
    case HostStartupStage.WaitingForSpawn:return "Beyond is waiting for the starting stones to load.";
    case HostStartupStage.LoadingTerrain:return "Beyond is preparing terrain near the starting stones.";
    case HostStartupStage.FindingEntrance:return "Beyond needs clear, dry ground near the starting stones.";
    case HostStartupStage.WaitingForObjects:return "Beyond is waiting for starting-area world objects. Check the host log.";
    case HostStartupStage.BuildingSupport:return "Beyond is preparing world support.";
    case HostStartupStage.Recovering:return "Beyond is safely recovering the previous session.";
    case HostStartupStage.Ready:return "Beyond is synchronizing your character.";
    case HostStartupStage.PlayerLoading:return "Beyond is waiting for your character to finish loading.";
    case HostStartupStage.ContentBlocked:return "Beyond content is unavailable on the server. Check the host log.";
    case HostStartupStage.InitializationBlocked:return "Beyond could not initialize on the server. Check the host log.";
    case HostStartupStage.RequestRejected:return "Beyond could not accept your request. Check the host log.";
    default:return "Beyond is initializing on the server.";
   }}
  }
 }
}
