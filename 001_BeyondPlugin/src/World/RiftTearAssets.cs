/*
 * Builds and attaches a procedural vertical tear effect. Thirty-three rows of paired left and
 * right edge points are generated once and turned into ten meshes. Four generated textures feed
 * four of the five materials, and the fifth is a blacked-out copy of a loaded stone material; the
 * instance owns all of these and destroys them in Dispose. Attach gives the target transform a
 * mesh collider built from the opaque cut mesh. When a graphics device exists, it also adds an
 * inactive child hierarchy of renderers, a point light and a particle system, then hands them to
 * RiftTearMotion. Later Attach calls reuse the same shared meshes and materials.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World
{
  /// <summary>A non-uniform dimensional tear: two paired 3-D edges, recessed void volume, soft violet spill, and motion independent of collision.</summary>
  internal sealed class RiftTearAssets : System.IDisposable
  {
    /// <summary>
    /// Every mesh, texture and material created here is registered through Own, so Dispose can
    /// destroy exactly those assets. The GameObjects made in Attach are not registered.
    /// </summary>
    private readonly List<Object> _owned = new List<Object>();
    /// <summary>
    /// Edge polylines, one point per row, bottom (y = -1.64) to top (y = 1.64). Each later mesh is
    /// derived from these two arrays, and the same arrays are passed by reference to
    /// RiftTearMotion.
    /// </summary>
    private readonly Vector3[] _left = new Vector3[33]; private readonly Vector3[] _right = new Vector3[33];
    private Mesh _backing, _cavity, _nebulaNear, _nebulaDeep, _haze, _edge, _wisps, _splinters, _arcs, _spill;
    private Material _black, _veil, _nebula, _energy, _motes;
    private bool _ready;
    const int Rows = 33;
    /// <summary>
    /// BackingHalfDepth is the peak half-thickness of the opaque cut's side walls. LipDepth is how
    /// far the lip layers sit in front of and behind the z = 0 plane, so they stay clear of the
    /// backing.
    /// </summary>
    const float BackingHalfDepth = .025f, LipDepth = .039f;

    internal void Attach(Transform interaction, RiftPortalStyle style = RiftPortalStyle.Tear)
    {
      // With a null graphics device, only the edge arrays, the meshes and the collider are made.
      // No materials or renderers are created and _ready stays false, so a later Attach with a
      // device still runs Prepare, which then skips BuildGeometry because _backing exists.
      if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
      {
        if (_backing == null) BuildGeometry();
        AttachCoreCollision(interaction);
        return;
      }

      if (!_ready) Prepare();
      AttachCoreCollision(interaction);
      var root = new GameObject("Beyond slender irregular spatial tear");
      // The root starts inactive, so components added under it do not receive Awake or OnEnable
      // until the final SetActive(true). That happens after RiftTearMotion.Initialize has its
      // references.
      root.SetActive(false);
      root.transform.SetParent(interaction, worldPositionStays: false);
      var scale = interaction.localScale;
      // Dividing by the parent's local scale cancels it for the visual hierarchy. For example, a
      // parent scale of (2, 1, 0.5) gives the root (0.5, 1, 2), so mesh units render at their
      // authored size.
      root.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);

      var shell = Draw(root.transform, "Closed lightless reality cut", _backing, _black);
      Draw(root.transform, "Recessed front and rear void membranes", _cavity, _veil);
      var near = Draw(root.transform, "Near drifting dimensional cloud", _nebulaNear, _nebula);
      var deep = Draw(root.transform, "Deep counterflow dimensional cloud", _nebulaDeep, _nebula);
      var haze = Draw(root.transform, "Curled violet fracture haze", _haze, _energy);
      var edge = Draw(root.transform, "White-violet torn lips", _edge, _energy);
      var wisps = Draw(root.transform, "Depth-curled spatial tendrils", _wisps, _energy);
      var splinters = Draw(root.transform, "Suspended dimensional shards", _splinters, _energy);
      var arcs = Draw(root.transform, "Occasional internal fracture arcs", _arcs, _energy);
      var spill = Draw(root.transform, "Quiet violet ground spill", _spill, _motes);
      var lightObj = new GameObject("Rift violet spill");
      lightObj.transform.SetParent(root.transform, worldPositionStays: false);
      var light = lightObj.AddComponent<Light>();
      light.type = LightType.Point; light.range = 4.7f; light.color = TrialWorld.PortalColor;
      light.intensity = 1.5f; light.shadows = LightShadows.None;
      // The particle system reuses the mote material, which is the same material as the ground
      // spill.
      var motes = Particles(root.transform, _motes);
      root.AddComponent<RiftTearMotion>().Initialize(
          shell, near, deep, haze, edge, wisps, splinters, arcs, spill, light, motes,
          _left, _right, style);
      root.SetActive(true);
    }

    // One independent concave collider/raycast triangle for every face of the authored opaque cut.
    private void AttachCoreCollision(Transform interaction)
    {
      // Each Attach adds a new collider to the interaction object and shares the single cached
      // _backing mesh. Because that mesh is built two-sided, each face exists with both windings,
      // so raycasts hit it from the front and the back.
      var collider = interaction.gameObject.AddComponent<MeshCollider>();
      collider.sharedMesh = _backing; collider.convex = false; collider.contactOffset = .005f;
    }

    private void Prepare()
    {
      // Any exception leaves no half-built state: Dispose destroys whatever textures, materials or
      // meshes were already owned, and the exception is rethrown to Attach. NativeOpaqueStone
      // throws when no stone material is found.
      try
      {
        var alpha = CosmicPortalAssets.Native("Alpha Blended");
        var additive = CosmicPortalAssets.Native("Additive");
        _black = BlackBacking();
        // Render queues 3000 to 3003 fix the draw order of the transparent layers: veil, then
        // nebula, then energy, then motes. All of them draw after the opaque black backing at the
        // Geometry queue.
        _veil = Material(alpha, VeilTexture(), "recessed void folds", new Color(.5f, .5f, .5f, .5f), 3000);
        _nebula = Material(additive, NebulaTexture(), "dimensional cloud counterflow", new Color(.5f, .5f, .5f, .5f), 3001);
        _energy = Material(additive, FlowTexture(), "violet fracture flow", new Color(.5f, .5f, .5f, .5f), 3002);
        _motes = Material(additive, MoteTexture(), "tear glints and soft spill", new Color(.5f, .5f, .5f, .5f), 3003);
        if (_backing == null) BuildGeometry();
        _ready = true;
      }
      catch { Dispose(); throw; }
    }

    private void BuildGeometry()
    {
      for (int i = 0; i < Rows; i++)
      {
        float v = i / 32f;
        // dz tapers the opening to zero at both ends. Max guards against Sin(PI) returning a tiny
        // negative float at the top row, which Pow would turn into NaN. For example, row 0 gives v
        // = 0 and dz = 0, so both edges meet at the centre. Row 16 gives v = 0.5 and dz = 1, the
        // widest point.
        float dz = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(v * Mathf.PI)), 1.06f);
        float centre = .095f * Mathf.Sin(v * 11f) + .036f * Mathf.Sin(v * 29f);
        // Left and right half-widths use different hash seeds and waves so the two edges are not
        // mirror images. Hash returns values in [0, 1], so at dz = 1 the left base width ranges
        // from .25 to .325 before the sine term.
        float l = dz * (.25f + .075f * Hash(i * 7 + 3) + .045f * Mathf.Sin(v * 19f));
        float r = dz * (.24f + .08f * Hash(i * 13 + 9) + .04f * Mathf.Cos(v * 23f));
        _left[i] = new Vector3(centre - l, Mathf.Lerp(-1.64f, 1.64f, v), 0f);
        _right[i] = new Vector3(centre + r, Mathf.Lerp(-1.64f, 1.64f, v), 0f);
      }

      var shell = new Geometry(true); var cavity = new Geometry();
      var near = new Geometry(); var deep = new Geometry();
      var curledBack = new Geometry();
      var lips = new Geometry(); var wisps = new Geometry(); var splinters = new Geometry(); var arcs = new Geometry();
      var spill = new Geometry();
      // Thirty-two segments join the thirty-three rows. Each segment adds one flat backing quad
      // and two side walls, plus every layered surface once for the front face (s = -1) and once
      // for the back face (s = 1).
      for (int i = 0; i < 32; i++)
      {
        float b = i / 32f, t = (i + 1) / 32f;
        shell.Quad(_left[i], _right[i], _left[i + 1], _right[i + 1], new Vector2(0, b), new Vector2(1, b), new Vector2(0, t), new Vector2(1, t), Color.white, Color.white);
        for (int s = -1; s <= 1; s += 2)
        {
          Shell(cavity, i, s, 8, 1.00f, .003f, .029f, new Color(.72f, .62f, 1f, 1f));
          Shell(near, i, s, 6, .84f, .012f, .032f, new Color(.30f, .12f, .76f, .33f));
          Shell(deep, i, s, 6, .73f, .007f, .028f, new Color(.22f, .18f, .67f, .25f));
          CurledLip(curledBack, _left, i, -1f, s);
          CurledLip(curledBack, _right, i, 1f, s);
          BrightLip(lips, _left, i, -1f, s);
          BrightLip(lips, _right, i, 1f, s);
        }
        ClosedSide(shell, _left, i); ClosedSide(shell, _right, i);
      }

      // Branches sit inside the lip band and curl through their own width plus toward the camera, so
      // none of them crosses the recessed void plane.
      for (int n = 0; n < 12; n++)
      {
        // Branch n starts at row 3 + 2n, so rows 3 to 25. Sides alternate, starting on the left
        // for even n. Broad branches are n = 1, 4, 7 and 10: four of the twelve.
        int row = 3 + (n * 2); float side = (n % 2 == 0) ? -1 : 1;
        Vector3 root = (side < 0 ? _left : _right)[row]; bool broad = n % 3 == 1;
        float length = broad ? 1.02f : .48f + .12f * Hash(n + 31), width = broad ? .069f : .032f;
        Color hi = broad ? new Color(.49f, .19f, 1f, .48f) : new Color(.36f, .12f, .90f, .30f);
        for (int face = -1; face <= 1; face += 2)
        {
          Vector3 prior = root + new Vector3(0, 0, face * LipDepth);
          const int lipSegments = 5;
          for (int s = 1; s <= lipSegments; s++)
          {
            float prog = s / (float)lipSegments;
            Vector3 next = root + new Vector3(side * (length * prog + .06f * Mathf.Sin(prog * 9f + n) * prog),
                                               (.18f + (broad ? .18f : 0f)) * Mathf.Sin(prog * 2.9f + n * .4f) * prog,
                                               face * (LipDepth + .16f * Mathf.Sin(prog * 2.6f) * prog));
            // The width tapers linearly per segment. Segment s starts at width·(1-(s-1)/5) and
            // ends at width·(1-s/5). For a narrow .032 branch, the first segment goes from .032 to
            // .0256, and the last segment ends at zero.
            float first = width * (1f - (s - 1) / (float)lipSegments);
            Ribbon(wisps, prior, next, first, width * (1f - prog), hi, (s / 3f));
            prior = next;
          }
          // Two splinter triangles hang just past each branch tip. They share the upper point and
          // the back point, forming a small bent shard.
          Vector3 end = prior + new Vector3(side * .045f, .035f, face * .04f);
          splinters.Triangle(end + new Vector3(0, .10f, .018f), end + new Vector3(side * .040f, -.025f, .055f * face), end + new Vector3(-side * BackingHalfDepth, -.055f, -.025f * face), new Color(.44f, .25f, .83f, .19f));
          splinters.Triangle(end + new Vector3(0, .10f, .018f), end + new Vector3(-side * BackingHalfDepth, -.055f, -.025f * face), end + new Vector3(-side * .040f, .008f, .070f * face), new Color(.23f, .10f, .60f, .12f));
        }
      }

      // Three faint internal dimensional entanglements, not full-width scars crossing the interior.
      for (int n = 0; n < 3; n++)
      {
        for (int side = -1; side <= 1; side += 2)
        {
          // The fibres join left row p to right row p + 3, with p taking the values 8, 14 and 20.
          // Scaling the whole point by .87 or .86 also pulls y toward the origin. Setting z to
          // ±.041 places each fibre just outside LipDepth on its face.
          int p = 8 + n * 6;
          Vector3 start = _left[p] * .87f, stop = _right[p + 3] * .86f;
          start.z = side * .041f; stop.z = side * .041f;
          const int fibreSegments = 7;
          Vector3 prior = start;
          for (int s = 1; s <= fibreSegments; s++)
          {
            float pr = s / (float)fibreSegments;
            Vector3 next = Vector3.Lerp(start, stop, pr);
            // The Sin(pr·π) envelope is zero at both ends, so the vertical wobble never moves a
            // fibre's endpoints.
            next.y += Mathf.Sin(pr * Mathf.PI) * (.070f * Mathf.Sin(s * 7f + n));
            next.z += side * .005f * Mathf.Sin(s * 3f + n);
            Ribbon(arcs, prior, next, .007f, .005f, new Color(.67f, .44f, 1f, .76f), s / 4f);
            prior = next;
          }
        }
      }

      // Almost absent contact glow: no pale central illumination and no glow particle stream.
      spill.Quad(new Vector3(-.76f, -1.615f, -.56f), new Vector3(.76f, -1.615f, -.56f), new Vector3(-.76f, -1.615f, .56f), new Vector3(.76f, -1.615f, .56f), Vector2.zero, Vector2.right, Vector2.up, Vector2.one, new Color(.26f, .06f, .62f, .19f), new Color(.26f, .06f, .62f, .19f));

      // The meshes are created and owned only here. After Dispose, Unity reports destroyed meshes
      // as null, so the null checks in Attach and Prepare trigger a rebuild.
      _backing = Own(shell.Mesh("Beyond closed dimensional cut"));
      _cavity = Own(cavity.Mesh("Beyond two-sided recessed void cavity"));
      _nebulaNear = Own(near.Mesh("Beyond near dimensional flow membrane"));
      _nebulaDeep = Own(deep.Mesh("Beyond deep dimensional flow membrane"));
      _haze = Own(curledBack.Mesh("Beyond curled translucent tear lips"));
      _edge = Own(lips.Mesh("Beyond bright torn lips"));
      _wisps = Own(wisps.Mesh("Beyond tapered depth wisps"));
      _splinters = Own(splinters.Mesh("Beyond dimensional splinters"));
      _arcs = Own(arcs.Mesh("Beyond infrequent fracture arcs"));
      _spill = Own(spill.Mesh("Beyond small violet contact spill"));
    }

    /// <summary>
    /// Builds one face of a curved membrane spanning the opening as a strip of columns per row. The
    /// UV u runs across the opening, and the UV v is the row fraction.
    /// </summary>
    private void Shell(Geometry mesh, int row, float side, int columns, float inset,
        float centreDepth, float edgeDepth, Color color)
    {
      for (int c = 0; c < columns; c++)
      {
        float a = c / (float)columns, b = (c + 1) / (float)columns;
        mesh.Quad(Surface(row, a, side, inset, centreDepth, edgeDepth), Surface(row, b, side, inset, centreDepth, edgeDepth),
                  Surface(row + 1, a, side, inset, centreDepth, edgeDepth), Surface(row + 1, b, side, inset, centreDepth, edgeDepth),
                  new Vector2(a, row / 32f), new Vector2(b, row / 32f), new Vector2(a, (row + 1) / 32f), new Vector2(b, (row + 1) / 32f), color, color);
      }
    }

    private Vector3 Surface(int row, float u, float side, float inset, float centreDepth, float edgeDepth)
    {
      Vector3 centre = (_left[row] + _right[row]) * .5f, p = Vector3.Lerp(_left[row], _right[row], u);
      // inset shrinks the span toward the row's midpoint. For example, .84 keeps 84% of the
      // distance from the centre to each edge.
      p.x = centre.x + (p.x - centre.x) * inset;
      float ends = Mathf.Sin(row / 32f * Mathf.PI), across = Mathf.Pow(Mathf.Abs(u * 2f - 1f), 1.65f);
      // Depth blends from centreDepth in the middle to edgeDepth at the sides, scaled by the Sin
      // envelope so the membrane flattens to z = 0 at the top and bottom. Example for the cavity
      // at the widest row: u = .5 gives z = side·.003, and u = 0 gives across = 1 and z =
      // side·.029.
      p.z = side * (centreDepth + (edgeDepth - centreDepth) * across) * ends;
      return p;
    }

    private static void ClosedSide(Geometry mesh, Vector3[] lip, int i)
    {
      // The side-wall thickness follows the same Sin envelope. It peaks at ±.025 mid-height and
      // closes to zero at both tips, so the cut is sealed.
      float a = Mathf.Sin(i / 32f * Mathf.PI) * BackingHalfDepth, b = Mathf.Sin((i + 1) / 32f * Mathf.PI) * BackingHalfDepth;
      mesh.Quad(lip[i] + new Vector3(0, 0, -a), lip[i] + new Vector3(0, 0, a),
                lip[i + 1] + new Vector3(0, 0, -b), lip[i + 1] + new Vector3(0, 0, b), Vector2.zero, Vector2.right, Vector2.up, Vector2.one, Color.white, Color.white);
    }

    private static void CurledLip(Geometry mesh, Vector3[] lip, int i, float sign, float face)
    {
      const int curlSlices = 3;
      for (int slice = 0; slice < curlSlices; slice++)
      {
        // Three slices fade alpha outward: inner alphas are .56, .373 and .187, and outer alphas
        // are .373, .187 and 0, so the curl's far edge is fully transparent. With u = i/4, the
        // repeating flow texture tiles eight times along the thirty-two rows.
        float a = slice / (float)curlSlices, b = (slice + 1) / (float)curlSlices;
        Color inner = new Color(.48f, .12f, 1f, .56f * (1f - a)), outer = new Color(.32f, .06f, .84f, .56f * (1f - b));
        mesh.Quad(Curl(lip, i, sign, face, a), Curl(lip, i, sign, face, b),
                  Curl(lip, i + 1, sign, face, a), Curl(lip, i + 1, sign, face, b),
                  new Vector2(i / 4f, .2f + a * .65f), new Vector2(i / 4f, .2f + b * .65f),
                  new Vector2((i + 1) / 4f, .2f + a * .65f), new Vector2((i + 1) / 4f, .2f + b * .65f), inner, outer);
      }
    }
    private static Vector3 Curl(Vector3[] lip, int row, float sign, float face, float across)
    {
      float ends = Mathf.Sin(row / 32f * Mathf.PI);
      // across = 0 sits .006 inside the edge at depth LipDepth. across = 1 reaches .154 outward.
      // The Sin(across·π) term bulges the curl a further .027 toward its face halfway out. Every
      // offset is scaled by the end envelope.
      return lip[row] + new Vector3(sign * (across * .16f - .006f) * ends,
          .014f * Mathf.Sin(row * 1.7f) * across, face * (LipDepth + .027f * Mathf.Sin(across * Mathf.PI) - across * .006f) * ends);
    }

    // A separate hot polished membrane, not simply a wider violet band or a straight dark crease.
    private static void BrightLip(Geometry mesh, Vector3[] lip, int i, float sign, float face)
    {
      Vector3 a = Curl(lip, i, sign, face, 0), b = Curl(lip, i + 1, sign, face, 0);
      float oa = .048f * Mathf.Sin(i / 32f * Mathf.PI), ob = .048f * Mathf.Sin((i + 1) / 32f * Mathf.PI);
      // The first quad is the wide band, reaching .048 outward at mid-height. The second is a
      // brighter core 28% as wide, pushed .006 further toward the viewer on that face so it draws
      // over the band without z-fighting.
      mesh.Quad(a, b, a + new Vector3(sign * oa, 0, face * .004f), b + new Vector3(sign * ob, 0, face * .004f),
                new Vector2(i / 4f, .30f), new Vector2((i + 1) / 4f, .30f), new Vector2(i / 4f, .70f), new Vector2((i + 1) / 4f, .70f),
                new Color(.76f, .30f, 1f, .96f), new Color(.64f, .20f, 1f, .88f));
      a.z += face * .006f; b.z += face * .006f;
      mesh.Quad(a, b, a + new Vector3(sign * oa * .28f, 0, 0), b + new Vector3(sign * ob * .28f, 0, 0),
                new Vector2(i / 4f, .4f), new Vector2((i + 1) / 4f, .4f), new Vector2(i / 4f, .6f), new Vector2((i + 1) / 4f, .6f),
                new Color(.94f, .68f, 1f, 1f), new Color(.86f, .53f, 1f, .95f));
    }

    private static void Ribbon(Geometry mesh, Vector3 a, Vector3 b, float first, float last, Color color, float uv)
    {
      // across is perpendicular to the segment in the xy plane. The .05 z component tilts it
      // slightly before normalising, and a zero-length segment yields a zero vector.
      Vector3 along = b - a, across = new Vector3(-along.y, along.x, .05f).normalized;
      mesh.Quad(a - across * first, a + across * first, b - across * last, b + across * last,
                // Narrow UVs keep the animated additive flow thin.
                new Vector2(uv, .15f), new Vector2(uv, .85f), new Vector2(uv + .4f, .15f), new Vector2(uv + .4f, .85f), color, color);
    }

    private Texture2D VeilTexture()
    {
      // Texels are written row by row from y = 0. SetPixels expects this order, with index y·w +
      // x.
      int w = 128, h = 256; var pixels = new Color[w * h];
      for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
          float u = x / (float)(w - 1), v = y / (float)(h - 1);
          // core rises steeply toward the left and right texture edges, so the veil is darkest in
          // the middle of the opening.
          float core = Mathf.Pow(Mathf.Abs(u * 2f - 1f), 3f);
          // Folds stay on membranes; there is no pale highlight or torn empty patch at the centreline.
          float folds = .5f + .5f * Mathf.Sin(u * 21f + v * 21f + 2f * Mathf.Sin(v * 17f));
          // Only hash values above .9992 produce a gap, roughly 0.08% of texels. That places a
          // sparse scatter of brighter specks.
          float gaps = Hash(x + y * w) > .9992f ? (.15f + .3f * Hash(x * 13 + y * 17)) : 0f;
          pixels[y * w + x] = new Color(.008f + .035f * core + .008f * folds + gaps * .6f,
                                        .003f + .011f * core + gaps * .4f,
                                        .018f + .100f * core + .020f * folds + gaps, 1f);
        }
      return Texture("Beyond original lightless folds", w, h, pixels, TextureWrapMode.Clamp);
    }
    private Texture2D NebulaTexture()
    {
      int size = 128; var pixels = new Color[size * size];
      for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
        {
          // Dividing by size rather than size - 1, together with whole-number frequencies in every
          // term, makes the pattern periodic over the texture. It therefore tiles seamlessly under
          // Repeat wrapping.
          float u = x / (float)size * Mathf.PI * 2f, v = y / (float)size * Mathf.PI * 2f;
          float swirl = 1.8f * Mathf.Sin(v) + .7f * Mathf.Sin(v * 3f - u * 2f);
          float filament = Mathf.Pow(.5f + .5f * Mathf.Sin(u * 3f + swirl), 5f);
          float pocket = .55f + .25f * Mathf.Sin(u * 7f - v * 5f) + .2f * Mathf.Cos(u * 13f + v * 9f);
          // pocket ranges from .1 to 1, so alpha ranges from about .007 in empty areas to .72 on
          // the brightest filaments.
          float a = (.07f + .65f * filament) * pocket;
          pixels[y * size + x] = new Color(.44f + .24f * filament, .18f + .16f * filament, .86f, a);
        }
      return Texture("Beyond original periodic dimensional nebula", size, size, pixels, TextureWrapMode.Repeat);
    }
    private Texture2D FlowTexture()
    {
      int w = 128, h = 32; var pixels = new Color[w * h];
      for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
          float u = x / (float)w * Mathf.PI * 2f, v = y / (float)(h - 1);
          float flame = .64f + .22f * Mathf.Sin(u * 7f + v * 13f) + .14f * Mathf.Sin(u * 17f - v * 9f);
          // The colour is white so vertex colours supply the hue. Sin(v·π) fades alpha to zero on
          // the top and bottom texel rows, giving every ribbon and lip soft edges across its
          // width.
          pixels[y * w + x] = new Color(1f, 1f, 1f, Mathf.Sin(v * Mathf.PI) * flame);
        }
      return Texture("Beyond original flowing fracture", w, h, pixels, TextureWrapMode.Repeat);
    }
    private Texture2D MoteTexture()
    {
      int size = 32; var pixels = new Color[size * size];
      for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
        {
          float u = (x - (size - 1) / 2f) / ((size - 1) / 2f), v = (y - (size - 1) / 2f) / ((size - 1) / 2f);
          float r2 = u * u + v * v;
          // u and v map the texel grid onto [-1, 1]. Alpha is 1 at the centre and falls to exactly
          // 0 at radius 1, and the Clamp01 term cuts off the corners.
          pixels[y * size + x] = new Color(1, 1, 1, Mathf.Exp(-r2 * 7f) * Mathf.Clamp01(1 - r2));
        }
      return Texture("Beyond original soft tear glints", size, size, pixels, TextureWrapMode.Clamp);
    }
    private Texture2D Texture(string name, int w, int h, Color[] pixels, TextureWrapMode wrap)
    {
      var texture = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name, wrapMode = wrap, filterMode = FilterMode.Bilinear };
      // Apply(true, true) rebuilds the mip chain and releases the CPU-side pixel copy, so the
      // texture cannot be read or edited afterwards.
      var owned = Own(texture); owned.SetPixels(pixels); owned.Apply(true, true); return owned;
    }
    private Material Material(Material basis, Texture texture, string name, Color tint, int queue)
    {
      var material = Own(new Material(basis) { name = "Beyond " + name, mainTexture = texture, mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero, renderQueue = queue });
      // The tint is written only to the colour properties the basis shader exposes, so the same
      // call suits either native shader.
      if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", tint);
      if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
      return material;
    }
    // Opaque depth-writing engine material; no Beyond stone/bark texture and no unlit overdraw.
    private Material BlackBacking()
    {
      var source = NativeOpaqueStone();
      var material = Own(new Material(source) { name = "Beyond closed depth-writing Rift interior", mainTexture = Texture2D.whiteTexture, mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero, renderQueue = (int)RenderQueue.Geometry });
      // The copied stone material has its transparency, weather, normal-map and triplanar variants
      // switched off. Each property below is set only if the source shader has it, which
      // neutralises colour, moss, gloss and emission into a flat black, depth-writing, opaque
      // surface.
      foreach (string keyword in new[] { "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON", "_ADDSNOW_ON", "_ADDRAIN_ON", "_NORMALMAP", "_TRIPLANARMAP_ON" })
        material.DisableKeyword(keyword);
      if (material.HasProperty("_Color")) material.SetColor("_Color", Color.black);
      if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
      if (material.HasProperty("_MossColor")) material.SetColor("_MossColor", Color.black);
      if (material.HasProperty("_MossAlpha")) material.SetFloat("_MossAlpha", 0f);
      if (material.HasProperty("_MossBlend")) material.SetFloat("_MossBlend", 0f);
      if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
      if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0f);
      if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 0f);
      if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)BlendMode.One);
      if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)BlendMode.Zero);
      if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
      material.SetOverrideTag("RenderType", "Opaque");
      return material;
    }

    internal static Material NativeOpaqueStone()
    {
      Material nativeStone = null;
      // Prefabs are tried in order. The first prefab that yields a material with a supported
      // shader, a _MainTex and a render queue below GeometryLast ends the search.
      foreach (string prefabName in new[] { "Rock_4", "stone_floor_2x2", "stone_floor" })
      {
        var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
        if (prefab == null) continue;
        foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
          foreach (var material in renderer.sharedMaterials)
            if (material != null && material.shader != null && material.shader.isSupported && material.HasProperty("_MainTex") && material.renderQueue < (int)RenderQueue.GeometryLast)
            { nativeStone = material; break; }
        if (nativeStone != null) break;
      }
      // The fallback scans every loaded material and accepts only the three listed shader or
      // material names that pass the same checks.
      if (nativeStone == null)
        foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
          if (material != null && material.shader != null && material.shader.isSupported && material.HasProperty("_MainTex") && material.renderQueue < (int)RenderQueue.GeometryLast)
          {
            if (material.shader.name == "Custom/StaticRock" || material.name == "Curvedrock_mat" || material.name == "Pillar_mat")
            { nativeStone = material; break; }
          }
      if (nativeStone == null) throw new System.InvalidOperationException("No loaded native opaque stone material for the closed Rift interior.");
      return nativeStone;
    }

    private static MeshRenderer Draw(Transform root, string name, Mesh mesh, Material material)
    {
      var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
      go.transform.SetParent(root, worldPositionStays: false);
      go.GetComponent<MeshFilter>().sharedMesh = mesh;
      var renderer = go.GetComponent<MeshRenderer>();
      renderer.sharedMaterial = material;
      renderer.shadowCastingMode = ShadowCastingMode.Off;
      renderer.receiveShadows = false;
      return renderer;
    }

    private static ParticleSystem Particles(Transform root, Material material)
    {
      var go = new GameObject("Bounded torn-edge glints");
      go.transform.SetParent(root, worldPositionStays: false);
      var ps = go.AddComponent<ParticleSystem>();
      var main = ps.main;
      // The system never plays or emits by itself. It only holds particles that are placed from
      // script, capped at 32, and pauses when it is off screen.
      main.playOnAwake = false; main.loop = true; main.maxParticles = 32;
      main.duration = 4f; main.simulationSpace = ParticleSystemSimulationSpace.Local;
      main.cullingMode = ParticleSystemCullingMode.Pause;
      main.startLifetime = 1.4f; main.startSize = .035f; main.startSpeed = 0f;
      var emission = ps.emission; emission.enabled = false; // particles are scripted in 3-D over the two edges
      var shape = ps.shape; shape.enabled = false;
      var fade = ps.colorOverLifetime; fade.enabled = true;
      var gradient = new Gradient();
      // Glints start invisible, reach .8 alpha at 15% of their life while shifting from white to
      // violet, and fade out completely by the end.
      gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(.4f, .16f, 1f), 1f) },
          new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.8f, .15f), new GradientAlphaKey(0f, 1f) });
      fade.color = gradient;
      var renderer = go.GetComponent<ParticleSystemRenderer>();
      renderer.sharedMaterial = material; renderer.renderMode = ParticleSystemRenderMode.Billboard;
      renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
      renderer.maxParticleSize = .035f;
      return ps;
    }

    private static float Hash(int value)
    {
      unchecked
      {
        // The unchecked block lets the multiply and add wrap around without throwing. The cast
        // then reinterprets the bits as unsigned for the shifts.
        uint v = (uint)(value * 747796405 + 2891336453);
        v = ((v >> ((int)(v >> 28) + 4)) ^ v) * 277803737u;
        v = (v >> 22) ^ v;
        // Keeping the low 24 bits and dividing by 16777215 maps the result onto [0, 1], both ends
        // included. The same input always gives the same output.
        return (v & 0xFFFFFF) / 16777215f;
      }
    }
    private T Own<T>(T item) where T : Object { _owned.Add(item); return item; }
    /// <summary>
    /// Destroyed entries come back as null and are skipped. Clearing the list and resetting _ready
    /// make the next Attach rebuild the materials.
    /// </summary>
    public void Dispose() { foreach (var item in _owned) if (item != null) Object.Destroy(item); _owned.Clear(); _ready = false; }

    private sealed class Geometry
    {
      private readonly bool _twoSided;
      public Geometry(bool twoSided = false) { _twoSided = twoSided; }
      private readonly List<Vector3> _vertices = new List<Vector3>();
      private readonly List<Vector2> _uv = new List<Vector2>();
      private readonly List<Color> _colors = new List<Color>();
      private readonly List<int> _triangles = new List<int>();
      public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 au, Vector2 bu, Vector2 cu, Vector2 du, Color inner, Color outer)
      {
        // The quad corners are laid out a bottom-left, b bottom-right, c top-left and d top-right.
        // a and c get the inner colour, b and d the outer. Corners are not shared, so every quad
        // adds four vertices.
        int n = _vertices.Count;
        Add(a, au, inner); Add(b, bu, outer); Add(c, cu, inner); Add(d, du, outer);
        Face(n, n + 2, n + 1); Face(n + 1, n + 2, n + 3);
      }
      public void Triangle(Vector3 a, Vector3 b, Vector3 c, Color color)
      { int n = _vertices.Count; Add(a, new Vector2(0f, .5f), color); Add(b, new Vector2(1f, .25f), color); Add(c, new Vector2(1f, .75f), color); Face(n, n + 1, n + 2); }
      private void Add(Vector3 v, Vector2 uv, Color color) { _vertices.Add(v); _uv.Add(uv); _colors.Add(color); }
      /// <summary>
      /// Two-sided geometry repeats each triangle with reversed winding. This doubles the triangle
      /// count so both faces render and collide.
      /// </summary>
      private void Face(int a, int b, int c) { _triangles.Add(a); _triangles.Add(b); _triangles.Add(c); if (_twoSided) { _triangles.Add(c); _triangles.Add(b); _triangles.Add(a); } }
      public Mesh Mesh(string name)
      {
        var mesh = new Mesh { name = name, vertices = _vertices.ToArray(), uv = _uv.ToArray(), colors = _colors.ToArray(), triangles = _triangles.ToArray() };
        // Normals are never computed, and bounds are recalculated so culling matches the generated
        // vertices.
        mesh.RecalculateBounds(); return mesh;
      }
    }
  }
}
