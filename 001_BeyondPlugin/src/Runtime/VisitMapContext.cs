using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    // What a visit map shows: its scope, the point it is centred on and its title.
    internal readonly struct VisitMapContext
    {
        public readonly VisitMapScope Scope;
        public readonly Vector3 Origin;      // the world point this map is centred on
        public readonly string Title;

        /// <summary>
        /// Title is stored as given, with no null check.
        /// </summary>
        public VisitMapContext(VisitMapScope scope, Vector3 origin, string title)
        {
            Scope = scope;
            Origin = origin;
            Title = title;
        }
    }
}
