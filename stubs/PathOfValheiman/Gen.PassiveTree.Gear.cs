// Plain stand-in for the mod "Path of Valheiman" (treextr.pathofvalheiman 6.0.16), written from this project's calls.
// Members as the project calls them; values set are the values read back.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace PassiveTree.Gear
{
    public partial class Module
    {
        public static PassiveTree.Gear.Sheet CurrentSheet { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }
    }
}
