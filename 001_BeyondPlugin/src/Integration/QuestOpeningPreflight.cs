/*
 * Decides whether a quest may open: 0 always passes, 1 to 3 must pass the health check, quests 1
 * and 2 also need no modifier block, and exceptions become the reason.
 */
using System;

namespace Beyond.Plugin.Integration {
 internal static class QuestOpeningPreflight {
  internal static bool Allows(int quest,Action validateHealth,Func<string> modifierBlock,out string reason) {
   reason="";if(quest==0)return true;
   if(!Beyond.Core.QuestPreviewPlan.ValidQuest(quest)){reason="Choose a quest from 1 to 3.";return false;}
   try{validateHealth();if(quest is 1 or 2)reason=modifierBlock();return reason.Length==0;}
   catch(Exception error){reason=error.GetBaseException().Message;return false;}
  }
 }
}
