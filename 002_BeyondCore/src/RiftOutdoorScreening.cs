/*
 * Builds, for each natural room of a rift plan, one closed stone ridge mesh around the room's
 * outline, tall enough to block sightlines from neighbouring built rooms. Build resamples the
 * socketed outline into at most 128 vertices. It offsets each vertex into a near front line and a
 * far back line, and raises each edge so that lines from the neighbours' ceiling-level corners
 * down to the room's canyon-height corners pass over it. Each vertex then gets a nine-point
 * cross-section, fractured above door and terrain level, and neighbouring sections are joined by
 * quads. The local functions Opening, StayAtSocket and AddQuad read the current blueprint and
 * append to the current mesh lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core;

public static class RiftOutdoorScreening
{
	public const string Revision = "rift-outdoor-screening-2-broad-fractured-upper-shoulders";
	public const float FrontOffset = .4f;
	public const float BackOffset = 3.1f;
	public const float SightMargin = 1.2f;
	public const float EyeAllowance = 4.5f;
	public const int MaximumEdges = 128;

	const float CoincidentEdgeTolerance = .00001f;

	public const float MaximumHeight = 70, MaximumHalfExtent = 31;

	static float Distance((float x, float z) a, (float x, float z) b)
	{
		float u=a.x-b.x, v=a.z-b.z;
		return (float)Math.Sqrt(u*u+v*v);
	}

	static float Clamp(float v, float lo, float hi) => Math.Max(lo, Math.Min(hi, v));

	/// <summary>
	/// Moves the point along the direction by the distance, then clamps each coordinate to ±31.
	/// </summary>
	static (float,float) Offset((float x, float z) p, float nx, float nz, float distance) =>
		(Clamp(p.x+nx*distance,-MaximumHalfExtent,MaximumHalfExtent), Clamp(p.z+nz*distance,-MaximumHalfExtent,MaximumHalfExtent));

	/// <summary>
	/// In the rotated frame the socket of that side sits at z=28. Side 0 needs no turn, and side 1
	/// uses three turns to give (-z,x), so a point with x=28 maps to z'=28.
	/// </summary>
	static (float,float) ToSide(int side, (float x, float z) p) => Rotate(p.x, p.z, (4-side)%4);

	static (float,float) Rotate(float x, float z, int turns) => turns switch
	{
		0 => (x,z), 1 => (z,-x), 2 => (-x,-z), 3 => (-z,x),
		_ => throw new ArgumentOutOfRangeException(nameof(turns)),
	};

	public static IReadOnlyList<RiftOutdoorScreen> Build(
		RiftPlan plan, IReadOnlyDictionary<int,RiftRoomBlueprint> blueprints, int onlyRoom=-1)
	{
		if(plan==null || blueprints==null) throw new ArgumentNullException();
		var result = new List<RiftOutdoorScreen>();
		foreach(RiftRoom room in plan.Rooms) {
			if(onlyRoom>=0 && room.Index!=onlyRoom) continue;
			if(!blueprints.TryGetValue(room.Index,out RiftRoomBlueprint bp)) throw new ArgumentException("Missing exact screen blueprint.");
			if(bp.Natural==null) continue;
			var outline = RiftNaturalOutline.For(bp.Template.NaturalIndex, bp.Template.Category==RiftRoomCategory.Guardian).WithSockets(bp.Openings, bp.DoorWidth);
			float perimeter=0; for(int v=0;v<outline.Vertices.Count;v++) perimeter+=Distance(outline.Vertices[v],outline.Vertices[(v+1)%outline.Vertices.Count]);
			// Spreads the perimeter over the budget left below 124, with a floor of 4. For
			// example, 20 vertices and a perimeter of 200 give 200/104≈1.9, which is raised to 4,
			// so a side 10 long splits into ceil(2.5)=3 pieces.
			float edge=Math.Max(4,perimeter/Math.Max(1,124-outline.Vertices.Count));
			var vertices=new List<(float x,float z)>();
			for(int edgeIndex=0;edgeIndex<outline.Vertices.Count;edgeIndex++) {
				(float x,float z) a=outline.Vertices[edgeIndex], b=outline.Vertices[(edgeIndex+1)%outline.Vertices.Count];
				int count=Math.Max(1,(int)Math.Ceiling(Distance(a,b)/edge));
				// Each side adds its start point and interior points only; its end point is the
				// next side's start, so corners appear once.
				for(int step=0;step<count;step++) vertices.Add((a.x+(b.x-a.x)*step/count,a.z+(b.z-a.z)*step/count));
			}
			// Rounding up on each side can still push the count past the budget.
			if(vertices.Count>MaximumEdges) throw new InvalidOperationException("Outdoor ridge exceeded its bounded edge budget.");
			var front=new (float,float)[vertices.Count]; var back=new (float,float)[vertices.Count];
			var support=new float[vertices.Count]; var top=new float[vertices.Count]; var depth=new float[vertices.Count];
			var gateway=RiftNaturalGateway.For(bp);
			float canyon=bp.Natural.Vertices.Max(point=>point.Item2)+EyeAllowance;
			var visible=new List<(float x,float height,float z)>();
			// Eye points come only from rooms with no natural terrain. Each is a corner of the
			// footprint widened by 1, turned by that room's quarter turns, shifted by the grid
			// offset times 72, and turned back into this room's frame, at ceiling height plus 1.5.
			foreach(RiftRoom other in plan.Rooms) if(other.Index!=room.Index) {
				if(!blueprints.TryGetValue(other.Index,out RiftRoomBlueprint otherBp)) throw new ArgumentException("Missing neighbouring screen blueprint.");
				if(otherBp.Natural!=null) continue;
				float h=otherBp.HalfExtent+1;
				foreach(float a in new[]{-h,h}) foreach(float b in new[]{-h,h}) {
					(float sideA,float sideB)=Rotate(a,b,other.QuarterTurns);
					(float lA,float lB)=Rotate(sideA+(other.X-room.X)*72,sideB+(other.Z-room.Z)*72,(4-room.QuarterTurns)%4);
					visible.Add((lA,otherBp.CeilingHeight+1.5f,lB));
				}
			}
			for(int i=0;i<vertices.Count;i++) {
				(float x,float z) p=vertices[i], previous=vertices[(i+vertices.Count-1)%vertices.Count], next=vertices[(i+1)%vertices.Count];
				float di=Distance(previous,p), dn=Distance(p,next);
				// Sums the perpendiculars of the two adjacent edges, so the normalised result
				// bisects the corner.
				float tx=-(p.z-previous.z)/di-(next.z-p.z)/dn, tz=(p.x-previous.x)/di+(next.x-p.x)/dn;
				float tangent=(float)Math.Sqrt(tx*tx+tz*tz); tx/=tangent; tz/=tangent;
				// A vertex in a doorway instead points straight along its socket's axis.
				int side=Opening(p); if(side>=0) { tx=side==3 ? -1 : side==1 ? 1 : 0; tz=side==2 ? -1 : side==0 ? 1 : 0; }
				front[i]=StayAtSocket(Offset(p,tx,tz,FrontOffset),p,FrontOffset);
				back[i]=StayAtSocket(Offset(p,tx,tz,BackOffset),p,BackOffset);
				// Base height is door height plus .45 in a doorway; elsewhere it is the terrain
				// height plus 3, sampled inside ±28.
				depth[i]=side>=0 ? bp.DoorHeight+.45f : bp.Natural.HeightAt(Math.Clamp(p.x,-28,28),Math.Clamp(p.z,-28,28))+3f;
			}
			for(int i=0;i<vertices.Count;i++) {
				int j=(i+1)%vertices.Count;
				(float x,float z) a=front[i], b=front[j];
				float dx=b.Item1-a.Item1, dz=b.Item2-a.Item2, length=(float)Math.Sqrt(dx*dx+dz*dz);
				// Consecutive front points can meet after clamping or socket pushing, which would
				// leave no edge normal.
				if(length<CoincidentEdgeTolerance) throw new InvalidOperationException(FormattableString.Invariant($"Collapsed outdoor screen edge: {bp.Template.Prefab}; sockets {bp.Openings}; edge {i}; front {a}/{b}; back {back[i]}/{back[j]}."));
				float nx=-dz/length, nz=dx/length;
				float required=8;
				foreach(var eye in visible) {
					// Signed distance of the eye from the edge line; eyes on or behind the line
					// cannot look across it.
					float normal=(eye.x-a.Item1)*nx+(eye.z-a.Item2)*nz;
					if(normal<=.01f) continue;
					foreach(float az in new[]{-28f,28f}) foreach(float ax in new[]{-28f,28f}) {
						// A corner with a negative sample lies across the line. t is the fraction
						// of the way from corner to eye where the sightline crosses it: for sample
						// -10 and normal 20, t=1/3. With canyon 10 and eye height 40 the line
						// crosses at 20, so 21.2 is required.
						float sample=(az-a.Item1)*nx+(ax-a.Item2)*nz, t=-sample/(normal-sample);
						if(sample>=0) continue;
						required=Math.Max(required,(canyon+(eye.height-canyon)*t)+SightMargin);
					}
				}
				support[i]=required;
			}
			for(int i=0;i<vertices.Count;i++) {
				(float x,float z) p=vertices[i];
				float wobble=1.7f+1.3f*(float)Math.Sin(p.x*.14f+p.z*.11f+bp.Template.NaturalIndex*.7f);
				// Each vertex takes the higher support of its two edges plus a wobble between .4
				// and 3, and sits at least 1.5 above its base.
				top[i]=Math.Max(depth[i]+1.5f, Math.Max(support[i],support[(i+vertices.Count-1)%vertices.Count])+wobble);
				if(top[i]>MaximumHeight) throw new InvalidOperationException("Outdoor screen escapes retained vertical support.");
			}
			for(int i=0;i<back.Length;i++) for(int j=0;j<i;j++) if(Distance(back[i],back[j])<CoincidentEdgeTolerance) {back[i]=back[j]; break;}
			var sections=new (float,float,float)[vertices.Count][];
			// Fracturing starts above the door or above the highest terrain plus the template's
			// headroom.
			float damageTop=Math.Max(bp.DoorHeight+.6f,bp.Natural.Vertices.Max(point=>point.Item2)+bp.Template.ReservedHeadroom+.5f);
			float[] profiles={0,.12f,.27f,.46f,.64f,.82f,1};
			for(int i=0;i<vertices.Count;i++) {
				// Points 0 to 6 run up the front from base to top, 7 is the back top and 8 the
				// back base, closing the loop.
				var section=new (float,float,float)[9]; sections[i]=section;
				for(int p=0;p<profiles.Length;p++) {
					float t=profiles[p]+(p>0 && p<6 ? .025f*(float)Math.Sin(vertices[i].x*.15f+vertices[i].z*.12f+p*1.7f) : 0);
					// Interior profile points sit 4 to 32 percent of the way toward the back; base
					// and top stay on the front line.
					float along=(p>0 && p<6 ? .18f+.14f*(float)Math.Sin(i*.53f+p*1.7f) : 0), x=front[i].Item1+(back[i].Item1-front[i].Item1)*along, z=front[i].Item2+(back[i].Item2-front[i].Item2)*along;
					float y=depth[i]+(top[i]-depth[i])*t, fracture=Clamp((y-damageTop)/5,0,1);
					// Smoothstep over the 5 units above the fracture start.
					fracture=fracture*fracture*(3-2*fracture);
					float depthSpan=fracture*(2.35f+.65f*(float)Math.Sin(vertices[i].x*.13f-vertices[i].z*.17f+p*1.4f+bp.Template.NaturalIndex));
					// The cut is limited to how far the front point lies outside a box of ±8 by
					// ±12, so points inside that box stay uncut.
					depthSpan=Math.Min(depthSpan,Math.Max(0,Math.Max(Math.Abs(front[i].Item1)-8,Math.Abs(front[i].Item2)-12)));
					float age=back[i].Item1-front[i].Item1, aim=back[i].Item2-front[i].Item2, old=(float)Math.Sqrt(age*age+aim*aim);
					// Pushes the point against the front-to-back direction by the cut depth.
					if(old>.001f) {x-=age/old*depthSpan; z-=aim/old*depthSpan;}
					section[p]=(x,y,z);
				}
				float brokenTop=top[i]-FrontOffset, underside=depth[i];
				// Merged back points share the highest top and lowest base, so their sections
				// meet.
				for(int j=0;j<vertices.Count;j++) if(Distance(back[i],back[j])<CoincidentEdgeTolerance) {brokenTop=Math.Max(brokenTop,top[j]-FrontOffset);underside=Math.Min(underside,depth[j]);}
				section[7]=(back[i].Item1,brokenTop,back[i].Item2); section[8]=(back[i].Item1,underside,back[i].Item2);
			}
			var meshVertices=new List<(float,float,float)>(); var triangles=new List<int>(); var uv=new List<(float,float)>();
			for(int i=0;i<vertices.Count;i++) {
				var va=sections[i]; var vb=sections[(i+1)%vertices.Count];
				for(int layer=0;layer<6;layer++) AddQuad(va[layer],va[layer+1],vb[layer+1],vb[layer]);
				// Six front bands, then the top cap, back face and bottom, closing each ring.
				AddQuad(va[6],va[7],vb[7],vb[6]); AddQuad(va[7],va[8],vb[8],vb[7]); AddQuad(va[8],va[0],vb[0],vb[8]);
			}
			var surface=new RiftStoneRoomSurface("Neighbour-screening substantial upper ridge",meshVertices,triangles,uv,true,false,true,true);
			result.Add(new RiftOutdoorScreen(room.Index,Array.AsReadOnly(new[]{surface}),top.Max()));

			int Opening((float x, float z) p)
			{
				for(int side=0;side<4;side++) if(bp.Openings.HasFlag((RiftSocket)(1<<side))) {
					(float x,float z)=ToSide(side,p);
					// A point counts as in an open doorway when it lies on z=28 within 7.5 of the
					// socket centre, with a .001 tolerance.
					if(Math.Abs(z-28)<.001f && Math.Abs(x)<=7.501f) return side;
				}
				return -1;
			}

			(float,float) StayAtSocket((float x, float z) p, (float x, float z) source, float distance)
			{
				for(int side=0;side<4;side++) if(bp.Openings.HasFlag((RiftSocket)(1<<side)) && Opening(source)!=side) {
					(float x,float z)q=ToSide(side,p), qs=ToSide(side,source);
					// The push-out distance grows with the offset: 7.65 for the front and 10.35
					// for the back.
					float sign=qs.x<0 ? -1 : 1, facade=7.65f+Math.Max(0,distance-FrontOffset);
					// Only points between the gateway depth and z=32 that fall inside the facade
					// are moved, to the facade edge on the source's side.
					if(q.z<Math.Min(12,gateway.FloorInnerEdge-4) || q.z>32 || Math.Abs(q.x)>=facade) continue;
					p=RiftNaturalGateway.Point(side,sign*facade,q.z);
				}
				return p;
			}

			void AddQuad((float,float,float) a, (float,float,float) b, (float,float,float) c, (float,float,float) d)
			{
				// Splits the quad into triangles abc and acd, skips any with near-zero cross
				// product, and gives each triangle its own vertices.
				foreach(var part in new[]{new[]{a,b,c},new[]{a,c,d}}) {
					var p=part[0];var q=part[1];var r=part[2];float ux=q.Item1-p.Item1,uy=q.Item2-p.Item2,uz=q.Item3-p.Item3,vx=r.Item1-p.Item1,vy=r.Item2-p.Item2,vz=r.Item3-p.Item3;
					float area=Math.Abs(uy*vz-uz*vy),side=Math.Abs(uz*vx-ux*vz),bottom=Math.Abs(ux*vy-uy*vx);
					if(area*area+side*side+bottom*bottom<1e-12f) continue;
					// UVs project onto the plane facing the cross product's largest component, one
					// tile per 3.5 units.
					foreach(var t in part){triangles.Add(meshVertices.Count);meshVertices.Add(t);if(side>=area&&side>=bottom)uv.Add((t.Item1/3.5f,t.Item3/3.5f));else if(area>=bottom)uv.Add((t.Item3/3.5f,t.Item2/3.5f));else uv.Add((t.Item1/3.5f,t.Item2/3.5f));}
				}
			}
		}
		return result.AsReadOnly();
	}

	/// <summary>
	/// Digests the revision and the listed public constants, so changing any of them changes the
	/// hash.
	/// </summary>
	public static string ContentHash { get; } = RiftDigest.Compute(w => {
		w.Write(Revision); w.Write(FrontOffset); w.Write(BackOffset); w.Write(SightMargin); w.Write(EyeAllowance);
		w.Write(MaximumEdges); w.Write(MaximumHeight); w.Write(MaximumHalfExtent);
	});
}
