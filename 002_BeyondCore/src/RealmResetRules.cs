/*
 * Maps an object's flags to the action taken when an area retires or a basin resets.
 */
namespace Beyond.Core;
public static class RealmResetRules{
 public static RealmResetAction RetirementAction(bool ownedActor,bool retiredArea,bool container,bool grave){if(grave)return retiredArea?RealmResetAction.MoveGrave:RealmResetAction.Keep;if(container)return RealmResetAction.Keep;if(!ownedActor)return RealmResetAction.Keep;return RealmResetAction.RetireActor;}
 /// <summary>
 /// Graves and containers are checked first, so their flags win; only unowned loose items in the
 /// current basin are cleared.
 /// </summary>
 public static RealmResetAction Action(bool ownedActor,bool currentBasin,bool looseItem,bool container,bool grave){if(grave)return currentBasin?RealmResetAction.MoveGrave:RealmResetAction.Keep;if(container)return RealmResetAction.Keep;if(ownedActor)return RealmResetAction.RetireActor;return currentBasin&&looseItem?RealmResetAction.ClearLooseItem:RealmResetAction.Keep;}
}
