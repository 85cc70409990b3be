using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using UnityEngine;

namespace PortalGun;

/// <summary>Territory's look: the ground over Enemy land glows red and the No man's land patch glows violet, and
/// along the Border there are bright strips: orange before the closing starts, lavender along the inner band's edge
/// once it does. Purely visual: it changes no rules at all.
/// <para>The tint follows the walkable ground: first the ground surfaces are found (a downward raycast sweep on a
/// 0.5 m grid), then that ground is sliced at every 0.5 m of distance from the Border and grouped into 8 m pieces,
/// so the red and the violet follow the line exactly. The pieces are built once per Border position and only
/// recoloured afterwards.</para>
/// <para>Runs on the local client's main thread: the building takes at most 5 ms of each frame.</para></summary>
internal static class TerritoryLook
{
    const float BandWidth = 0.5f;        // the slicing's step, and the width of the blend at the No man's land edge
    const float Cell = 0.5f;             // the ground sweep's grid cell
    const float MaxRise = 0.4f;          // how far neighbouring columns' heights may differ and still be joined
    const int MaxLevels = 6;             // ground levels kept per sweep column

    const float MapReach = 120f;         // the sweep covers at most this far from the player's spot in each direction
    /// <summary>
    /// ChunkDepth must equal BandsPerChunk × BandWidth (16 × 0.5 = 8): ChunkOf groups by band count
    /// but sets Near and Far from ChunkDepth.
    /// </summary>
    const int BandsPerChunk = 16;        // bands a ground piece spans: a piece is 8 m deep on either side
    const float ChunkDepth = 8f;         // distance from the Border one piece covers
    const float Lift = 0.03f;            // how far the ground look floats above the ground, against flicker
    const float StripHeight = 0.5f;      // the fading strip's height
    const float StripCoreHeight = 0.1f;  // the opaque core under the fade
    const int MaxVertices = 3000000;     // safety cap
    const double FrameBudgetMs = 5d;     // never more than this of one frame's time on this

    static readonly Color32 EnemyTint = new(225, 60, 35, 75);    // red, over the Enemy land
    static readonly Color32 NoMansTint = new(45, 35, 125, 175);  // violet, over the No man's land patch
    static readonly Color32 HomeTint = new(45, 35, 125, 0);      // the home side: invisible, only the blend into violet shows
    static readonly Color32 BorderGlow = new(255, 105, 55, 255); // the Border strip's colour
    static readonly Color32 ClosingGlow = new(150, 130, 255, 255);

    static readonly List<Vector3> Ground = new();      // found by Gather: triangles, three vertices each, lifted by Lift
    static readonly List<Chunk> Chunks = new();

    static readonly List<Vector3> StripVertices = new();
    static readonly List<Color32> StripColours = new();
    static readonly List<int> StripIndices = new();
    static readonly Stopwatch Clock = new();

    static ConfigEntry<bool> _tint;
    static string _groundKey;            // the last scene found and walked ("" for none usable — never rewalk it)
    static string _builtKey;             // the last look built
    static GameObject _root;
    static Material _material;
    static GameObject _borderStrip;      // shown only until the band starts closing
    static Mesh _closingMesh;            // the inner band's strip, refilled whenever the No man's land reach changes
    static GameObject _closingStrip;
    static IEnumerator _job;
    static string _jobKey;
    static string _failedKey;            // a build that threw, until the key changes
    static float _shownReach;
    static bool _shownTint;
    static int _shownEnemy = int.MinValue;
    static int _shownStage = -1;

    /// <summary>Reads the local "TerritoryGroundTint" setting (the default tints; off leaves only the strips).</summary>
    public static void Init(ConfigFile config)
    {
        _tint = config.Bind(
            "Portal modes", "TerritoryGroundTint", true,
            "Territory: tint Enemy ground red and No man's land violet. Off leaves only the glowing strips along the Border and the Closing edges.");
    }

    /// <summary>Keeps the look in step with the mode: gathers the ground once per scene, slices it and builds the strips
    /// once per Border position, shows exactly what is wanted; takes one time-slice of the build on this frame.</summary>
    public static void Tick()
    {
        var state = ModeClient.State;
        // This leaves only when the mode is not Territory and no Border is set; a set Border keeps
        // the look in any mode.
        if (state.Mode != PortalModeKind.Territory && !state.BorderSet)
        {
            if (_root != null || _job != null || _builtKey != null) Clear();
            // The ground outlives the mode and is dropped only once the loaded scenes change.
            if (_groundKey != null && _groundKey != SceneKey()) DropGround();
            return;
        }

        string scene = SceneKey();
        // The key holds the scene, the Border point to 2 decimals and its normal to 3, so a move
        // smaller than that keeps the built look. It is null while no Border is set, which clears
        // any built look.
        string key = state.BorderSet ? scene + "|" + state.BorderPoint.ToString("F2") + state.BorderNormal.ToString("F3") : null;

        // A changed key, or a root destroyed with its scene, drops the built look before anything
        // new starts.
        if (_builtKey != null && (_builtKey != key || _root == null)) Clear();
        if (_groundKey != scene)
        {
            // Gathered over several frames, at most FrameBudgetMs of each
            if (GameAccess.LocalPlayer() != null && _jobKey != "ground:" + scene && _failedKey != "ground:" + scene)
                Start("ground:" + scene, Gather(scene));
        }
        else if (key != null && _builtKey != key && _jobKey != key && _failedKey != key)
            Start(key, Slice(key, state.BorderPoint, state.BorderNormal));
        Step();
        if (_builtKey != null && _builtKey == key) Show(state);
    }

    /// <summary>Console triage: the ground's triangle count, whether a build is running, the number of pieces and how
    /// many are shown, and the Border strip's segments and whether it is on.</summary>
    public static string Describe()
    {
        int shown = 0;
        foreach (var chunk in Chunks) if (chunk.Renderer != null && chunk.Renderer.enabled) shown++;
        int borderSegments = 0;
        if (_borderStrip != null)
        {
            var filter = _borderStrip.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) borderSegments = filter.sharedMesh.vertexCount / 8;
        }
        return $"look: ground {Ground.Count / 3} triangles, {(_job != null ? "building " + _jobKey : "idle")}, "
             + $"{Chunks.Count} pieces ({shown} shown), Border strip {borderSegments} segments "
             + $"{(_borderStrip != null && _borderStrip.activeInHierarchy ? "on" : "off")}";
    }

    // ===== time-slicing =====

    static void Start(string key, IEnumerator job) { if (_job != null) Clear(); _job = job; _jobKey = key; }

    static void Step()
    {
        if (_job == null) return;
        Clock.Restart();
        try
        {
            while (_job.MoveNext())
            {
                // The budget is checked only after each step, so one step between yields can
                // overrun it. The yields every 64 columns, 256 cells or 1024 triangles keep those
                // steps short.
                if (Clock.Elapsed.TotalMilliseconds >= FrameBudgetMs) return;
            }
            _job = null; _jobKey = null;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Territory: the ground look could not be built (the ground rule still applies): " + e);
            // This must be recorded before Clear, which nulls _jobKey.
            _failedKey = _jobKey;
            Clear();
        }
    }

    static string SceneKey()
    {
        string key = "";
        for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
            key += UnityEngine.SceneManagement.SceneManager.GetSceneAt(i).handle + ",";
        return key;
    }

    static void Clear()
    {
        _job = null;
        _jobKey = null;
        _builtKey = null;
        // Meshes are separate from their GameObjects, so they are destroyed one by one; destroying
        // the root takes its child objects with it.
        foreach (var chunk in Chunks)
            if (chunk.Mesh != null) Object.Destroy(chunk.Mesh);
        Chunks.Clear();
        if (_borderStrip != null)
        {
            var filter = _borderStrip.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) Object.Destroy(filter.sharedMesh);
        }
        if (_closingMesh != null) Object.Destroy(_closingMesh);
        _closingMesh = null;
        if (_root != null) Object.Destroy(_root);
        _root = null;
        _borderStrip = null;
        _closingStrip = null;
        // Reset so that the next Show after a build recolours everything.
        _shownEnemy = int.MinValue;
        _shownStage = -1;
    }

    static void DropGround()
    {
        Ground.Clear();
        Ground.TrimExcess();
        _groundKey = null;
        _failedKey = null;
    }

    // ===== ground gathering (per scene) =====

    // Finds the map's ground surfaces by a downward raycast sweep and triangulates them, once per scene.

    static IEnumerator Gather(string scene)
    {
        Ground.Clear();
        // Null while gathering keeps Tick from slicing a partial ground; _jobKey keeps the gather
        // from restarting.
        _groundKey = null;   // only once the whole gather completes, so never a half-found ground is kept for the scene

        var body = GameAccess.LocalPlayer();
        int mask = GroundMask(body);

        // The colliders' own bounds, to know where to sweep
        var isMap = new Dictionary<int, bool>();
        bool any = false;
        Bounds bounds = default;
        int seen = 0;
        foreach (var collider in Object.FindObjectsOfType<Collider>())
        {
            if (++seen % 64 == 0) yield return null;
            // A collider destroyed across a yield reads as null and is skipped.
            if (collider == null || (mask & (1 << collider.gameObject.layer)) == 0) continue;
            if (!IsMapCollider(collider, isMap)) continue;
            if (any) bounds.Encapsulate(collider.bounds); else bounds = collider.bounds;
            any = true;
        }
        if (!any)
        {
            _groundKey = scene;   // never rewalked: nothing in this scene holds ground to stand on
            Plugin.Log.LogWarning("Territory: no map colliders to stand on were found, so there is no tint and no strips; the ground rule still applies");
            yield break;
        }
        var center = body != null ? body.transform.position : bounds.center;
        // The sweep box is the map colliders' bounds cut to 120 m around the player: at most 240 m
        // square, which gives 481 × 481 columns of 6 levels, about 1.39 million heights.
        var min = Vector3.Max(bounds.min, center - new Vector3(MapReach, MapReach, MapReach));
        var max = Vector3.Min(bounds.max, center + new Vector3(MapReach, MapReach, MapReach));
        // The +1 makes the last column land on or past max: 10 m wide gives 21 columns. There is
        // always at least one column.
        int nx = Mathf.Max(1, Mathf.CeilToInt((max.x - min.x) / Cell) + 1);
        int nz = Mathf.Max(1, Mathf.CeilToInt((max.z - min.z) / Cell) + 1);
        float top = max.y + 1f;
        float depth = max.y - min.y + 2f;
        // each grid column's ground heights, top down, up to MaxLevels of them
        var heights = new float[nx * nz * MaxLevels];
        // NaN marks an empty level. Levels fill from index 0 downward, so Match and the loops
        // below stop at the first NaN.
        for (int i = 0; i < heights.Length; i++) heights[i] = float.NaN;
        var took = Stopwatch.StartNew();
        int columns = 0, samples = 0;
        // For each column, cast downward again and again, each time from just under the last hit
        for (int iz = 0; iz < nz; iz++)
        {
            for (int ix = 0; ix < nx; ix++)
            {
                if (++columns % 64 == 0) yield return null;
                var from = new Vector3(min.x + ix * Cell, top, min.z + iz * Cell);
                int at = (iz * nx + ix) * MaxLevels;
                // At most 18 casts per column, counting hits rejected as too steep or not map, so
                // a column under many rejected surfaces stays bounded.
                for (int level = 0, scan = 0; scan < MaxLevels * 3 && level < MaxLevels; scan++)
                {
                    // The sweep's floor is top - depth, 1 m under the lowest bounds. remaining
                    // turns non-negative once the cast origin reaches it, and that ends the
                    // column.
                    float remaining = top - depth - from.y;
                    if (remaining >= 0) break;
                    if (!Physics.Raycast(from, Vector3.down, out var hit, -remaining, mask, QueryTriggerInteraction.Ignore)) break;
                    // 0.17365 is cos 80°: surfaces steeper than 80 degrees are passed through, not
                    // kept as ground.
                    if (hit.normal.y >= 0.17365f && IsMapCollider(hit.collider, isMap))
                    {
                        heights[at + level++] = hit.point.y;
                        samples++;
                    }
                    // Restarting 5 cm under the hit keeps the next cast from landing on the same
                    // surface again.
                    from.y = hit.point.y - 0.05f;
                }
            }
        }
        // Cell by cell: each height joined with the neighbouring columns' matching heights into up to two triangles
        int cells = 0;
        for (int iz = 0; iz + 1 < nz; iz++)
        {
            for (int ix = 0; ix + 1 < nx; ix++)
            {
                if (++cells % 256 == 0) yield return null;
                int at = (iz * nx + ix) * MaxLevels;
                int ex = at + MaxLevels;
                int ez = at + nx * MaxLevels;
                int exz = ez + MaxLevels;
                var c00 = new Vector3(min.x + ix * Cell, 0, min.z + iz * Cell);
                var c10 = c00 + new Vector3(Cell, 0, 0);
                var c11 = c00 + new Vector3(Cell, 0, Cell);
                var c01 = c00 + new Vector3(0, 0, Cell);
                for (int l = 0; l < MaxLevels && !float.IsNaN(heights[at + l]); l++)
                {
                    float y = heights[at + l];
                    float hx = Match(heights, ex, y);
                    float hxz = Match(heights, exz, y);
                    float hz = Match(heights, ez, y);
                    bool wx = !float.IsNaN(hx), wxz = !float.IsNaN(hxz), wz = !float.IsNaN(hz);
                    // The cell's two triangles share the c00–c11 diagonal. When the diagonal
                    // corner has no match, the single triangle c00, c10, c01 stands in, provided
                    // both side corners match.
                    if (wx && wxz) AddGround(At(c00, y), At(c10, hx), At(c11, hxz));
                    if (wxz && wz) AddGround(At(c00, y), At(c11, hxz), At(c01, hz));
                    else if (!wxz && wx && wz) AddGround(At(c00, y), At(c10, hx), At(c01, hz));
                }
                // The second triangle alone, where it found ground the first one's corners did not
                for (int l = 0; l < MaxLevels && !float.IsNaN(heights[exz + l]); l++)
                {
                    float y = heights[exz + l];
                    // Heights that c00 already matched were covered above; only the rest get the
                    // c10, c11, c01 triangle here.
                    if (float.IsNaN(Match(heights, at, y)))
                    {
                        float hx = Match(heights, ex, y), hz = Match(heights, ez, y);
                        if (!float.IsNaN(hx) && !float.IsNaN(hz)) AddGround(At(c10, hx), At(c11, y), At(c01, hz));
                    }
                }
            }
        }
        _groundKey = scene;
        Plugin.Log.LogInfo($"Territory: map ground sampled: {Ground.Count / 3} triangles from {samples} ground points on a {nx}x{nz} grid of {Cell} m "
            + $"(x {min.x:0}..{max.x:0}, z {min.z:0}..{max.z:0}, y {min.y:0}..{max.y:0}) in {took.Elapsed.TotalSeconds:0.0} s");
        if (Ground.Count == 0)
            Plugin.Log.LogWarning("Territory: no ground was found on this map, so there is no tint and no strips; the ground rule still applies");
    }

    /// <summary>The layers the sweep's raycasts can land on: the player's land layers, minus those its own layer ignores.</summary>
    static int GroundMask(FirstPersonController body)
    {
        if (body == null) return Physics.DefaultRaycastLayers;
        int mask = body.landLayer.value != 0 ? body.landLayer.value : Physics.DefaultRaycastLayers;
        int self = body.gameObject.layer;
        // Layers the player's layer does not collide with cannot be stood on, so the sweep passes
        // through them.
        for (int i = 0; i < 32; i++) if (Physics.GetIgnoreLayerCollision(self, i)) mask &= ~(1 << i);
        return mask;
    }

    /// <summary>The column's ground height matching y, within MaxRise: NaN if none.</summary>
    static float Match(float[] heights, int at, float y)
    {
        // Starting the gap at MaxRise accepts only heights within 0.4 m. Among several, the
        // closest wins, with a later (lower) level winning a tie.
        float best = float.NaN, bestGap = MaxRise;
        for (int l = 0; l < MaxLevels; l++)
        {
            float other = heights[at + l];
            if (float.IsNaN(other)) break;
            if (Mathf.Abs(other - y) <= bestGap) { bestGap = Mathf.Abs(other - y); best = other; }
        }
        return best;
    }

    static Vector3 At(Vector3 column, float y) => new(column.x, y, column.z);

    /// <summary>Adds a found ground triangle to <see cref="Ground"/>, lifted a little off the ground along its normal.</summary>
    static void AddGround(Vector3 a, Vector3 b, Vector3 c)
    {
        var n = Vector3.Cross(b - a, c - a).normalized;
        // The winding depends on which corners met, so the normal is turned upwards before the
        // steepness test and the lift.
        if (n.y < 0) n = -n;
        // skip near-vertical faces (steeper than 80 degrees)
        if (n.y < 0.17365f) return;
        var lift = n * Lift;
        Ground.Add(a + lift);
        Ground.Add(b + lift);
        Ground.Add(c + lift);
    }

    static bool IsMapCollider(Collider collider, Dictionary<int, bool> known)
    {
        if (collider == null) return false;
        int id = collider.GetInstanceID();
        // Results are cached by instance id for the gather, since many casts meet the same
        // collider.
        if (known.TryGetValue(id, out bool yes)) return yes;
        var rigidbody = collider.attachedRigidbody;
        yes = !collider.isTrigger && collider.enabled
           && (rigidbody == null || rigidbody.isKinematic)
           && (_root == null || !collider.transform.IsChildOf(_root.transform))
           && collider.GetComponentInParent<FirstPersonController>() == null
           && collider.GetComponentInParent<PlayerHealth>() == null
           && collider.GetComponentInParent<FishNet.Component.Transforming.NetworkTransform>() == null
           && collider.GetComponentInParent<MovingPlatform>() == null
           && collider.GetComponentInParent<MovingPlatformParent>() == null
           && collider.GetComponentInParent<MovingPlatformAnimation>() == null
           && collider.GetComponentInParent<Door>() == null
           && collider.GetComponentInParent<PhysicsProp>() == null
           && collider.GetComponentInParent<ShatterableGlass>() == null
           && collider.GetComponentInParent<DetachableObject>() == null
           && collider.GetComponentInParent<ItemBehaviour>() == null;
        known[id] = yes;
        return yes;
    }

    // ===== slicing by the Border =====

    static IEnumerator Slice(string key, Vector3 borderPoint, Vector3 borderNormal)
    {
        var chunks = new Dictionary<int, Chunk>();
        StripVertices.Clear(); StripColours.Clear(); StripIndices.Clear();
        int total = 0;
        bool full = false;
        for (int at = 0; at + 2 < Ground.Count && !full; at += 3)
        {
            // at steps by 3, so this yields once every 1024 triangles.
            if ((at & 1023) == 0 && at > 0) yield return null;
            Vector3 a = Ground[at], b = Ground[at + 1], c = Ground[at + 2];
            float da = Vector3.Dot(a - borderPoint, borderNormal);
            float db = Vector3.Dot(b - borderPoint, borderNormal);
            float dc = Vector3.Dot(c - borderPoint, borderNormal);
            // the Border strip, where the triangle crosses the Border
            AddStrip(a, da, b, db, c, dc, 0f, BorderGlow);
            // Bands are 0.5 m wide and floor downwards: d = -0.2 is band -1, and d = 1.3 is band
            // 2.
            int lo = Mathf.FloorToInt(Mathf.Min(da, Mathf.Min(db, dc)) / BandWidth);
            int hi = Mathf.FloorToInt(Mathf.Max(da, Mathf.Max(db, dc)) / BandWidth);
            // The whole triangle lies in one band, so it goes in uncut.
            if (lo == hi)
            {
                var chunk = ChunkOf(chunks, lo);
                Emit(chunk, a, da); Emit(chunk, b, db); Emit(chunk, c, dc);
                total += 3;
                continue;
            }
            for (int band = lo; band <= hi; band++)
            {
                ClipA[0] = a; ClipADistance[0] = da;
                ClipA[1] = b; ClipADistance[1] = db;
                ClipA[2] = c; ClipADistance[2] = dc;
                // Two passes keep the part between band × 0.5 and (band + 1) × 0.5 m. They bounce
                // between the scratch buffers, so the result ends up in ClipA.
                int count = Clip(ClipA, ClipADistance, 3, ClipB, ClipBDistance, band * BandWidth, true);
                count = Clip(ClipB, ClipBDistance, count, ClipA, ClipADistance, (band + 1) * BandWidth, false);
                if (count < 3) continue;
                var chunk = ChunkOf(chunks, band);
                // The clipped convex polygon is fanned from its first vertex: a 5-gon gives 3
                // triangles.
                for (int i = 1; i + 1 < count; i++)
                {
                    Emit(chunk, ClipA[0], ClipADistance[0]);
                    Emit(chunk, ClipA[i], ClipADistance[i]);
                    Emit(chunk, ClipA[i + 1], ClipADistance[i + 1]);
                    total += 3;
                }
            }
            // This is checked after each triangle, so total can pass the cap by one triangle's
            // pieces. Ground not yet sliced stays untinted.
            if (total > MaxVertices)
            {
                full = true;
                Plugin.Log.LogWarning($"Territory: the map's ground is too detailed to tint all of it; stopped at {total} vertices");
            }
        }
        // Object creation starts on a fresh frame's budget.
        yield return null;

        _root = new GameObject("TerritoryLook");
        if (_material == null)
        {
            // Queue 2990 draws just before Unity's transparent queue at 3000.
            _material = new Material(PortalVisuals.Shader) { name = "TerritoryLook", renderQueue = 2990, hideFlags = HideFlags.HideAndDontSave };
        }
        var borderMesh = NewMesh("TerritoryBorder");
        FillStripMesh(borderMesh);
        _borderStrip = NewObject("Border", borderMesh).gameObject;
        _closingMesh = NewMesh("TerritoryClosingEdges");
        _closingMesh.MarkDynamic();
        _closingStrip = NewObject("ClosingEdges", _closingMesh).gameObject;
        _closingStrip.SetActive(false);
        // Each segment is two quads of four vertices.
        int borderSegments = StripVertices.Count / 8;
        foreach (var chunk in chunks.Values)
        {
            // Arrays are kept for recolouring and the closing edges; the build lists are trimmed
            // to free their memory.
            chunk.Vertices = chunk.BuildVertices.ToArray();
            chunk.Distances = chunk.BuildDistances.ToArray();
            chunk.BuildVertices.Clear(); chunk.BuildVertices.TrimExcess();
            chunk.BuildDistances.Clear(); chunk.BuildDistances.TrimExcess();
            chunk.Colours = new Color32[chunk.Vertices.Length];
            // Vertices already come in triangle triples, so the indices are 0, 1, 2, and so on.
            // The UInt32 format from NewMesh allows pieces past 65535 vertices.
            var indices = new int[chunk.Vertices.Length];
            for (int at = 0; at < indices.Length; at++) indices[at] = at;
            chunk.Mesh = NewMesh("TerritoryGround");
            chunk.Mesh.MarkDynamic();
            chunk.Mesh.vertices = chunk.Vertices;
            chunk.Mesh.colors32 = chunk.Colours;
            chunk.Mesh.SetIndices(indices, MeshTopology.Triangles, 0, true);
            chunk.Renderer = NewObject("Ground", chunk.Mesh);
            // Hidden until Show has coloured it.
            chunk.Renderer.enabled = false;
            Chunks.Add(chunk);
            yield return null;
        }
        _shownEnemy = int.MinValue;
        _shownStage = -1;
        // Set last, so Tick shows only a finished build.
        _builtKey = key;
        Plugin.Log.LogInfo($"Territory: look built: {total / 3} ground triangles in {Chunks.Count} pieces, Border strip of {borderSegments} segments");
    }

    static Chunk ChunkOf(Dictionary<int, Chunk> chunks, int band)
    {
        // Floor division for negative bands, so each piece holds 16 bands: bands 0..15 give piece
        // 0, bands -1..-16 give piece -1, band -17 gives piece -2. Near and Far are unsigned, so
        // pieces 0 and -1 both cover 0..8 m, one on each side.
        int index = band >= 0 ? band / BandsPerChunk : -((-band + BandsPerChunk - 1) / BandsPerChunk);
        if (chunks.TryGetValue(index, out var found)) return found;
        found = new Chunk { Side = index >= 0 ? 1 : -1 };
        found.Near = index >= 0 ? index * ChunkDepth : (-index - 1) * ChunkDepth;
        found.Far = found.Near + ChunkDepth;
        chunks[index] = found;
        return found;
    }

    static void Emit(Chunk chunk, Vector3 vertex, float distance)
    {
        chunk.BuildVertices.Add(vertex);
        chunk.BuildDistances.Add(distance);
    }

    /// <summary>Sutherland-Hodgman against the half-plane distance(point) >= limit (keepAbove) or <= limit; the vertex
    /// list in and out are the scratch buffers' own.</summary>
    static int Clip(Vector3[] from, float[] fromDistance, int count, Vector3[] to, float[] toDistance, float limit, bool keepAbove)
    {
        int n = 0;
        for (int i = 0; i < count; i++)
        {
            int j = i + 1 == count ? 0 : i + 1;
            float a = fromDistance[i], b = fromDistance[j];
            bool ain = keepAbove ? a >= limit : a <= limit;
            bool bin = keepAbove ? b >= limit : b <= limit;
            if (ain) { to[n] = from[i]; toDistance[n++] = a; }
            if (ain != bin)
            {
                // ain != bin puts a and b on opposite sides of the limit, so b - a is not zero
                // here.
                float u = (limit - a) / (b - a);
                to[n] = Vector3.LerpUnclamped(from[i], from[j], u);
                // The new vertex's distance is the limit itself, not an interpolated value, so the
                // next band starts exactly where this one ends.
                toDistance[n++] = limit;
            }
        }
        return n;
    }

    /// <summary>Where a triangle crosses the distance <paramref name="at"/>: an opaque core quad StripCoreHeight high
    /// and a fading quad StripHeight high along that segment.</summary>
    static void AddStrip(Vector3 a, float da, Vector3 b, float db, Vector3 c, float dc, float at, Color32 glow)
    {
        // A vertex is inside when its distance is below at. A triangle with all three vertices on
        // one side has no crossing.
        bool inA = da < at, inB = db < at, inC = dc < at;
        if (inA == inB && inB == inC) return;
        Vector3 p, q;
        if (inA != inB)
        {
            p = Vector3.LerpUnclamped(a, b, (at - da) / (db - da));
            q = inB != inC ? Vector3.LerpUnclamped(b, c, (at - db) / (dc - db)) : Vector3.LerpUnclamped(c, a, (at - dc) / (da - dc));
        }
        else
        {
            p = Vector3.LerpUnclamped(b, c, (at - db) / (dc - db));
            q = Vector3.LerpUnclamped(c, a, (at - dc) / (da - dc));
        }
        // Segments shorter than 0.1 mm (1e-8 squared) are dropped.
        if ((p - q).sqrMagnitude < 1e-8f) return;
        var groundColour = glow;
        var fadedColour = glow;
        groundColour.a = 200;
        fadedColour.a = 0;
        Quad(p, q, StripCoreHeight, glow, glow);
        // Quad takes the bottom colour first, so the fade has alpha 200 at the ground and 0 at
        // StripHeight. The core quad is opaque throughout.
        Quad(p, q, StripHeight, groundColour, fadedColour);
    }

    /// <summary>One quad of the strip, between p and q rising by height, coloured one way at the bottom and the other
    /// at the top; four vertices and six indices.</summary>
    static void Quad(Vector3 p, Vector3 q, float height, Color32 bottom, Color32 top)
    {
        int at = StripVertices.Count;
        var lift = Vector3.up * height;
        StripVertices.Add(p);
        StripVertices.Add(q);
        StripVertices.Add(q + lift);
        StripVertices.Add(p + lift);
        StripColours.Add(bottom);
        StripColours.Add(bottom);
        StripColours.Add(top);
        StripColours.Add(top);
        StripIndices.Add(at);
        StripIndices.Add(at + 1);
        StripIndices.Add(at + 2);
        StripIndices.Add(at);
        StripIndices.Add(at + 2);
        StripIndices.Add(at + 3);
    }

    static void FillStripMesh(Mesh mesh)
    {
        mesh.Clear();
        mesh.SetVertices(StripVertices);
        mesh.SetColors(StripColours);
        mesh.SetTriangles(StripIndices, 0, true);
    }

    // ===== building and showing =====

    static Mesh NewMesh(string name) => new() { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, hideFlags = HideFlags.HideAndDontSave };

    static MeshRenderer NewObject(string name, Mesh mesh)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        var filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        return renderer;
    }

    static void Show(ModeState state)
    {
        // The enemy side is the sign opposite the local player's, and is compared with Chunk.Side.
        int enemy = -TerritoryClient.LocalSide();
        int stage = state.Closing;
        // -1 tells Recolour there is no violet before the closing starts.
        float reach = stage == 0 ? -1f : TerritoryClient.NoMansLandReach();
        // Before Init runs, the tint counts as on.
        bool tint = _tint == null || _tint.Value;
        if (enemy != _shownEnemy || stage != _shownStage || tint != _shownTint)
        {
            foreach (var chunk in Chunks) Recolour(chunk, enemy, reach, tint);
        }
        else if (stage == 1 && reach != _shownReach)
        {
            // Only the pieces between the old and the new reach change colour
            foreach (var chunk in Chunks)
                if (chunk.Near <= reach + BandWidth && chunk.Far >= _shownReach)
                    Recolour(chunk, enemy, reach, tint);
        }
        if (_borderStrip != null && _borderStrip.activeSelf != (stage == 0)) _borderStrip.SetActive(stage == 0);
        if (_closingStrip != null)
        {
            // An infinite reach tints everything violet and leaves no edge, so the closing strip
            // stays hidden.
            bool closing = stage == 1 && !float.IsInfinity(reach);
            if (_closingStrip.activeSelf != closing) _closingStrip.SetActive(closing);
            if (closing && (reach != _shownReach || stage != _shownStage)) BuildClosingEdges(reach);
        }
        _shownEnemy = enemy;
        _shownStage = stage;
        _shownReach = reach;
        _shownTint = tint;
    }

    /// <summary>Colours one chunk: its side's tint, blended towards violet within BandWidth outside the No man's land
    /// reach and violet inside it; the chunk is drawn only while something visible is on it.</summary>
    static void Recolour(Chunk chunk, int enemySide, float reach, bool tint)
    {
        bool drawn = false;
        if (tint)
        {
            var tintOf = chunk.Side == enemySide ? EnemyTint : HomeTint;
            // HomeTint has alpha 0, so a home piece is drawn only where some vertex blends into
            // violet.
            drawn = tintOf.a > 0;
            float[] distances = chunk.Distances;
            var colours = chunk.Colours;
            for (int i = 0; i < colours.Length; i++)
            {
                // off is 1 at the reach and falls to 0 one BandWidth beyond it. With reach 4, a
                // vertex at |d| 4 is fully violet, one at 4.25 is half blended, and one at 4.5 or
                // beyond keeps its side's tint. A negative reach (stage 0) gives no violet; an
                // infinite reach makes every vertex violet.
                float off = reach < 0 ? 0 : float.IsInfinity(reach) ? 1 : (reach - Mathf.Abs(distances[i])) / BandWidth + 1;
                if (off <= 0) colours[i] = tintOf;
                else
                {
                    colours[i] = off >= 1 ? NoMansTint : Color32.Lerp(tintOf, NoMansTint, off);
                    drawn = true;
                }
            }
            // Colours are uploaded only for drawn pieces; a hidden piece's mesh keeps its old
            // colours until it is drawn again.
            if (drawn) chunk.Mesh.colors32 = colours;
        }
        // With the tint off, drawn stays false, so every ground piece is hidden and only the
        // strips show.
        if (chunk.Renderer.enabled != drawn) chunk.Renderer.enabled = drawn;
    }

    /// <summary>The inner band's edge strip: along every ground triangle that crosses the
    /// <see cref="TerritoryClient.NoMansLandReach"/> distance on either side of the Border.</summary>
    static void BuildClosingEdges(float reach)
    {
        StripVertices.Clear(); StripColours.Clear(); StripIndices.Clear();
        foreach (var chunk in Chunks)
        {
            if (reach < chunk.Near || reach > chunk.Far) continue;
            // Near and Far are unsigned, so the signed crossing is the reach times the side. A
            // reach of 4 gives strips at +4 and -4 m, from the pieces covering 0..8 m on each
            // side.
            float at = chunk.Side * reach;
            var vertices = chunk.Vertices;
            var distances = chunk.Distances;
            for (int i = 0; i + 2 < vertices.Length; i += 3)
                AddStrip(vertices[i], distances[i], vertices[i + 1], distances[i + 1], vertices[i + 2], distances[i + 2], at, ClosingGlow);
        }
        FillStripMesh(_closingMesh);
    }

    /// <summary>
    /// A triangle clipped by two parallel planes has at most 5 vertices, so 8 suffices.
    /// </summary>
    static readonly Vector3[] ClipA = new Vector3[8];
    static readonly float[] ClipADistance = new float[8];
    static readonly Vector3[] ClipB = new Vector3[8];
    static readonly float[] ClipBDistance = new float[8];

    /// <summary>The map's ground between two distances from the Border, ChunkDepth apart, on one side of it.</summary>
    sealed class Chunk
    {
        public int Side;      // +1 on the Border normal's side, -1 behind it
        public float Near, Far;
        public Vector3[] Vertices;
        public float[] Distances;
        public Color32[] Colours;
        public Mesh Mesh;
        public MeshRenderer Renderer;
        public readonly List<Vector3> BuildVertices = new();
        public readonly List<float> BuildDistances = new();
    }
}
