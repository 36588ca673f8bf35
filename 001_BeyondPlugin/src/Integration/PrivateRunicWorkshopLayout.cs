/*
 * Pure layout arithmetic for workshop panels, which returns false instead of a layout when any
 * input is NaN, infinite or out of range.
 */
using System;

namespace Beyond.Plugin.Integration {
    internal readonly struct PrivateRunicWorkshopLayout {
        internal readonly float X;
        internal readonly float Top;
        internal readonly float Width;
        /// <summary>
        /// Compact whenever the toolbar is narrower than its 190-unit maximum width.
        /// </summary>
        internal bool Compact => Width<190;
        private PrivateRunicWorkshopLayout(float x,float top,float width){X=x;Top=top;Width=width;}
        private static bool Finite(float value)=>!float.IsNaN(value) && !float.IsInfinity(value);

        internal static bool TryToolbar(float nativeWidth,float targetRight,float targetTop,
            out PrivateRunicWorkshopLayout layout) {
            layout=default(PrivateRunicWorkshopLayout);
            if(!Finite(nativeWidth)||!Finite(targetRight)||!Finite(targetTop)) return false;
            // Space right of targetRight, less a 12-unit margin: nativeWidth 400 and targetRight
            // 150 leave 238, so width is 190 and X is 400-190-6=204.
            float available=nativeWidth-targetRight-12f;
            if(nativeWidth<=0||targetRight<0||available<80||targetTop<0) return false;
            float width=Math.Min(190,available);
            layout=new PrivateRunicWorkshopLayout(nativeWidth-width-6,Math.Max(6,targetTop),width);
            return true;
        }

        internal static bool TryPlacePanel(float viewLeft,float viewBottom,float viewRight,
            float viewTop,float playerLeft,float playerBottom,float playerWidth,float paneWidth,
            float paneHeight,out float left,out float top,out float fit) {
            left=top=fit=0;
            if(!Finite(viewLeft)||!Finite(viewBottom)||!Finite(viewRight)||!Finite(viewTop)
               ||!Finite(playerLeft)||!Finite(playerBottom)||!Finite(playerWidth)
               ||!Finite(paneWidth)||!Finite(paneHeight))
                return false;
            if(viewRight<=viewLeft||viewTop<=viewBottom||playerWidth<=0||paneWidth<=0||paneHeight<=0)
                return false;
            // Coordinates run upward: the panel's top sits 12 units below the player's bottom edge
            // and its left aligns with the player, each kept 12 units inside the view.
            float idealLeft=Math.Max(playerLeft,viewLeft+12);
            float idealTop=Math.Min(playerBottom-12,viewTop-12);
            float availableWidth=Math.Min(playerLeft+playerWidth,viewRight-12)-idealLeft;
            float availableHeight=idealTop-viewBottom-12;
            // Never scales up; 300 units available for a 400-wide pane gives 0.75, which is below
            // 0.8, so placement fails.
            float scale=Math.Min(1,Math.Min(availableWidth/paneWidth,availableHeight/paneHeight));
            if(!Finite(scale)||scale<0.8f) return false;
            left=idealLeft;top=idealTop;fit=scale;
            return true;
        }
    }
}
