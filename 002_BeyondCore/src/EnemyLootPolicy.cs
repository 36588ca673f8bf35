namespace Beyond.Core;
using System; public static class EnemyLootPolicy{public static bool Suppress(bool managedPrefab,bool namedTarget,string run)=>managedPrefab&&!namedTarget&&Guid.TryParseExact(run,"N",out _);}
