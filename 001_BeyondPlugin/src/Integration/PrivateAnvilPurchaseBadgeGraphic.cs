/*
 * Draws a round purchase badge as a UI mesh and limits clicks to its circle. OnPopulateMesh adds
 * three concentric disks from outer to inner, then two crossing bars, with Disk and Quad appending
 * vertices to the same VertexHelper. Raycast recomputes the same radius so the hit area matches
 * the drawn circle.
 */
using System.Reflection.Emit;
using Beyond.Core;
using Beyond.Plugin;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UserInterface = Valheiman.Api.Equipment;

namespace Beyond.Plugin.Integration
{
    /// Round purchase glyph for private anvils, drawn as a mesh.
    internal sealed class PrivateAnvilPurchaseBadgeGraphic : MaskableGraphic
    {
        private const int Segments = 32;
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = GetPixelAdjustedRect();
            var center = rect.center;
            // The radius is half the smaller side less half a pixel, so a 40 by 30 rect gives
            // 14.5. A rect too small for a positive radius produces an empty mesh.
            float radius = Mathf.Min(rect.width, rect.height) * .5f - .5f;
            if (radius <= 0f) return;
            Disk(mesh,center,radius,new Color(.40f,.25f,.065f));
            Disk(mesh,center,radius*.91f,new Color(1f,.88f,.48f));
            Disk(mesh,center,radius*.77f,new Color(.87f,.64f,.20f));
            var ink=new Color(.12f,.075f,.025f);
            // The two bars, 0.9r by 0.24r and 0.24r by 0.9r, cross at the centre to form a plus
            // sign.
            Quad(mesh,center,new Vector2(radius*.45f,radius*.12f),ink);
            Quad(mesh,center,new Vector2(radius*.12f,radius*.45f),ink);
        }
        private static void Disk(VertexHelper mesh,Vector2 center,float radius,Color shade)
        {
            // Indices are offset from the current vertex count so the fan stays correct after
            // earlier shapes in the same mesh.
            int start=mesh.currentVertCount;
            mesh.AddVert((Vector3)center,shade,Vector2.zero);
            for(int i=0;i<Segments;i++){
                float angle=i*Mathf.PI*2f/Segments;
                mesh.AddVert((Vector3)(center+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*radius),
                             shade,Vector2.zero);
            }
            // This builds a triangle fan around the centre vertex, and the modulo joins the last
            // rim vertex back to the first.
            for(int i=0;i<Segments;i++) mesh.AddTriangle(start,start+1+i,start+1+(i+1)%Segments);
        }
        private static void Quad(VertexHelper mesh,Vector2 center,Vector2 half,Color shade)
        {
            int start=mesh.currentVertCount;
            mesh.AddVert((Vector3)(center+new Vector2(-half.x,-half.y)),shade,Vector2.zero);
            mesh.AddVert((Vector3)(center+new Vector2(-half.x,half.y)),shade,Vector2.zero);
            mesh.AddVert((Vector3)(center+new Vector2(half.x,half.y)),shade,Vector2.zero);
            mesh.AddVert((Vector3)(center+new Vector2(half.x,-half.y)),shade,Vector2.zero);
            mesh.AddTriangle(start,start+1,start+2);mesh.AddTriangle(start,start+2,start+3);
        }
        public override bool Raycast(Vector2 screenPoint,Camera eventCamera)
        {
            if(!base.Raycast(screenPoint,eventCamera) ||
               !RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform,screenPoint,
                   eventCamera,out var local)) return false;
            var rect=GetPixelAdjustedRect();
            float radius=Mathf.Min(rect.width,rect.height)*.5f-.5f;
            // Points in the rect's corners, outside the circle, are rejected.
            return radius>0f&&(local-rect.center).sqrMagnitude<=radius*radius;
        }
    }
}
