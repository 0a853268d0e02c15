/*
 * Grows fur for a limb's mesh in three stages. BuildAsync starts a Job that requests async GPU
 * readbacks of the position, normal and index buffers. Once every readback has arrived without
 * error, it runs a coroutine that turns the bytes into a scaled Surface and feeds one LayerBuilder
 * per Layer. Each builder emits hairs only as fast as the shared per-frame budget allows, yielding
 * between steps. Every layer becomes a child mesh under one "HimFur" object, which goes to the
 * callback, and any failure hands the callback null instead.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace REPO.Him
{
    /// <summary>
    /// Grows a coat of bristles on a mesh's real surface.
    /// One hair per sample point, each with its own normal, lean, and ring - never deduplicated, so every hair keeps its own direction.
    ///
    /// Source mesh and output are both in the same local space, so a hair leans along the actual surface normal and stands perpendicular to *that* point.
    ///
    /// Vertices are read back from the mesh's GPU buffers (async readback), transform scale is baked into positions and normals, and geometry generation is spread over several frames against a global per-frame budget shared across every limb.
    /// </summary>
    internal static class SpiderBristles
    {
        /// <summary>sink each bristle this far into its body so the gap between strands cannot flash the sky through the coat</summary>
        private const float RootSink = 0.0012f;

        /// <summary>Everything above this lags the host, which can register as a game hang.</summary>
        private const int HairsPerFrame = 4000;

        /// <summary>
        /// Frame for which _budgetLeft was last refilled; -1 makes the first TakeBudget call of any
        /// frame refill it.
        /// </summary>
        private static int _budgetFrame = -1;
        /// <summary>
        /// Hairs still grantable this frame, shared by every Job running at once.
        /// </summary>
        private static int _budgetLeft;
        /// <summary>
        /// Static, so only the first failure of any limb is logged, and later failures stay silent.
        /// </summary>
        private static bool _loggedFailure;

        /// <summary>
        /// Settings for one coat of hair; each layer becomes its own mesh and renderer.
        /// </summary>
        internal readonly struct Layer
        {
            internal readonly Material Material;
            /// <summary>
            /// Target distance between hair roots; the hair count is surface area divided by
            /// Spacing squared.
            /// </summary>
            internal readonly float Spacing;
            /// <summary>
            /// Base hair length, randomised per hair to 0.6–1.2 times this value.
            /// </summary>
            internal readonly float Length;
            /// <summary>
            /// Hair diameter at the root as a fraction of its length.
            /// </summary>
            internal readonly float WidthRatio;
            /// <summary>
            /// How strongly hairs tilt toward the comb direction, randomised per hair to 0.6–1.3
            /// times this value.
            /// </summary>
            internal readonly float Lean;

            /// <summary>Density cap so a wide torso does not balloon the hair count.</summary>
            internal readonly int Max;

            internal Layer(Material material, float spacing, float length, float widthRatio, float lean, int max)
            {
                Material = material;
                Spacing = spacing;
                Length = length;
                WidthRatio = widthRatio;
                Lean = lean;
                Max = max;
            }
        }

        /// <summary>
        /// Grants up to wanted hairs from this frame's pool. For example, on a fresh frame one
        /// builder asking 3000 gets 3000, the next asking 2500 gets 1000, and any further caller
        /// gets 0 until Time.frameCount changes.
        /// </summary>
        private static int TakeBudget(int wanted)
        {
            if (_budgetFrame != Time.frameCount)
            {
                _budgetFrame = Time.frameCount;
                _budgetLeft = HairsPerFrame;
            }

            int granted = Mathf.Min(wanted, _budgetLeft);
            _budgetLeft -= granted;
            return granted;
        }

        /// <summary>Calls <paramref name="done"/> with the fur root (or null) and never throws.</summary>
        internal static void BuildAsync(Renderer limb, Layer[] layers, Action<GameObject> done)
        {
            // Only a MeshRenderer with a MeshFilter qualifies; any other renderer type gets null
            // straight away.
            Mesh mesh = limb is MeshRenderer && limb.TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
            if (mesh == null || layers.Length == 0)
            {
                done(null);
                return;
            }
            var job = new Job(limb, mesh, layers, done);
            job.Start();
        }

        /// <summary>
        /// Binary search for the first index whose cumulative area is at least value. With
        /// cumulative [1, 3, 6] and value 2.5: mid 1 (3 ≥ 2.5) sets high to 1, mid 0 (1 &lt; 2.5)
        /// sets low to 1, so triangle 1 is chosen. Zero-area triangles repeat the previous total
        /// and are effectively skipped. The array must be non-empty, which ReadSurface guarantees.
        /// </summary>
        private static int Pick(float[] cumulative, float value)
        {
            int low = 0;
            int high = cumulative.Length - 1;
            while (low < high)
            {
                int mid = (low + high) >> 1;
                if (cumulative[mid] < value) low = mid + 1;
                else high = mid;
            }
            return low;
        }

        /// <summary>
        /// One build for one limb: holds the readback results until all have arrived, then drives
        /// geometry generation; _done is called exactly once, either from Fail or from the success
        /// path.
        /// </summary>
        private sealed class Job
        {
            private readonly Renderer _limb;
            private readonly Mesh _mesh;
            private readonly Layer[] _layers;
            private readonly Action<GameObject> _done;

            /// <summary>
            /// Raw copies of the GPU buffers; _nrmBytes stays null when normals share the position
            /// stream.
            /// </summary>
            private byte[] _posBytes;
            private byte[] _nrmBytes;
            private byte[] _idxBytes;
            /// <summary>
            /// Readbacks not yet returned; the last one to come back starts Finish.
            /// </summary>
            private int _pending;
            private bool _failed;

            /// <summary>
            /// Layout needed to decode each vertex: element i starts at i * stride + offset in its
            /// stream's bytes.
            /// </summary>
            private int _posStream, _nrmStream;
            private int _posStride, _nrmStride;
            private int _posOffset, _nrmOffset;
            private VertexAttributeFormat _posFormat, _nrmFormat;

            internal Job(Renderer limb, Mesh mesh, Layer[] layers, Action<GameObject> done)
            {
                _limb = limb; _mesh = mesh; _layers = layers; _done = done;
            }

            /// <summary>
            /// Validates the mesh, records where positions and normals live in the vertex streams,
            /// and issues the readbacks. Only submesh 0 is checked and later sampled, and it must
            /// be triangles.
            /// </summary>
            internal void Start()
            {
                try
                {
                    if (!_mesh.HasVertexAttribute(VertexAttribute.Position) || !_mesh.HasVertexAttribute(VertexAttribute.Normal)
                        || _mesh.subMeshCount == 0 || _mesh.GetTopology(0) != MeshTopology.Triangles)
                    {
                        Fail("mesh has no positions/normals or is not triangles");
                        return;
                    }

                    _posStream = _mesh.GetVertexAttributeStream(VertexAttribute.Position);
                    _nrmStream = _mesh.GetVertexAttributeStream(VertexAttribute.Normal);
                    _posOffset = _mesh.GetVertexAttributeOffset(VertexAttribute.Position);
                    _nrmOffset = _mesh.GetVertexAttributeOffset(VertexAttribute.Normal);
                    _posFormat = _mesh.GetVertexAttributeFormat(VertexAttribute.Position);
                    _nrmFormat = _mesh.GetVertexAttributeFormat(VertexAttribute.Normal);
                    _posStride = _mesh.GetVertexBufferStride(_posStream);
                    _nrmStride = _mesh.GetVertexBufferStride(_nrmStream);
                    _pending = _posStream == _nrmStream ? 2 : 3;   // positions+normals (+optional separate normals stream), then indices

                    Read(_mesh.GetVertexBuffer(_posStream), b => _posBytes = b);
                    if (_posStream != _nrmStream) Read(_mesh.GetVertexBuffer(_nrmStream), b => _nrmBytes = b);
                    Read(_mesh.GetIndexBuffer(), b => _idxBytes = b);
                }
                catch (Exception ex) { Fail(ex.Message); }
            }

            /// <summary>
            /// Every readback callback disposes its buffer and decrements _pending, even on error,
            /// so the count still reaches zero. Finish runs only if no step failed, because Fail
            /// has already answered the callback.
            /// </summary>
            private void Read(GraphicsBuffer buffer, Action<byte[]> store)
            {
                if (buffer == null) { Fail("no GPU buffer"); return; }
                AsyncGPUReadback.Request(buffer, request =>
                {
                    try
                    {
                        if (request.hasError) { Fail("GPU readback error"); return; }
                        store(request.GetData<byte>().ToArray());
                    }
                    catch (Exception ex) { Fail(ex.Message); }
                    finally
                    {
                        buffer.Dispose();
                        if (--_pending == 0 && !_failed) Finish();
                    }
                });
            }

            /// <summary>
            /// Idempotent: the first call marks the job failed and answers null, and later calls
            /// from other readbacks or the coroutine do nothing.
            /// </summary>
            private void Fail(string why)
            {
                if (_failed) return;
                _failed = true;
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    HimPlugin.Log.Warning($"[Him] Bristles unavailable on '{_limb?.name}': {why}. He will have bare limbs.");
                }
                _done(null);
            }

            /// <summary>
            /// The limb may have been destroyed while the readbacks were in flight. A shared stream
            /// reuses the position bytes for normals, decoded with the normal's own offset and
            /// format.
            /// </summary>
            private void Finish()
            {
                if (_limb == null) { _done(null); return; }
                if (_nrmBytes == null) _nrmBytes = _posBytes;
                if (HimRunner.Run(Grow()) == null) _done(null);
            }

            /// <summary>
            /// Coroutine that builds every layer in order, yielding once per budget step and
            /// checking after each yield that the limb and the fur root still exist.
            /// </summary>
            private IEnumerator Grow()
            {
                Surface surface;
                try { surface = ReadSurface(); }
                catch (Exception ex) { Fail(ex.Message); yield break; }
                if (surface == null) { _done(null); yield break; }

                GameObject parent = new("HimFur")
                {
                    layer = _limb.gameObject.layer,
                };
                parent.transform.SetParent(_limb.transform, false);

                // One generator serves all layers in sequence, so output depends on the limb name,
                // the vertex count and the order of the layers.
                var rng = new System.Random(_limb.name.GetHashCode() ^ _mesh.vertexCount);
                foreach (Layer layer in _layers)
                {
                    var builder = new LayerBuilder(surface, layer, rng);
                    while (!builder.Done)
                    {
                        // A step that is granted 0 hairs still yields, so an exhausted budget
                        // waits for the next frame instead of spinning.
                        int granted = TakeBudget(builder.Remaining);
                        if (granted > 0)
                        {
                            builder.Step(granted);
                        }
                        yield return null;
                        if (_limb == null || parent == null) { _done(null); yield break; }
                    }
                    builder.Attach(parent, _limb.name);
                }

                _done(parent);
            }

            /// <summary>
            /// Decodes vertices into a space that includes the transform's scale, so hair lengths
            /// and widths are not stretched by a non-uniform scale. Returns null for a near-zero
            /// scale, no triangles, or a total area that is effectively zero.
            /// </summary>
            private Surface ReadSurface()
            {
                int vertexCount = _mesh.vertexCount;
                Vector3 scale = _limb.transform.lossyScale;
                scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                if (scale.x < 1e-5f || scale.y < 1e-5f || scale.z < 1e-5f) return null;  // a flattened limb has no usable surface

                var positions = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    Vector3 p = ReadVec3(_posBytes, i * _posStride + _posOffset, _posFormat);
                    Vector3 n = ReadVec3(_nrmBytes, i * _nrmStride + _nrmOffset, _nrmFormat);
                    positions[i] = Vector3.Scale(p, scale);                         // world is TRS(position, rotation, scale)
                    // Normals go through the inverse scale, as a diagonal inverse transpose would.
                    // For example, scale (2, 1, 1) turns normal (0.707, 0.707, 0) into (0.354,
                    // 0.707, 0), which renormalises to about (0.447, 0.894, 0).
                    Vector3 scaledNormal = new(n.x / scale.x, n.y / scale.y, n.z / scale.z);
                    normals[i] = scaledNormal.sqrMagnitude > 1e-12f ? scaledNormal.normalized : Vector3.up;
                }

                SubMeshDescriptor sub = _mesh.GetSubMesh(0);
                bool wide = _mesh.indexFormat == IndexFormat.UInt32;
                int triangleCount = sub.indexCount / 3;
                if (triangleCount == 0) return null;

                var tri = new int[triangleCount * 3];
                var cumulative = new float[triangleCount];
                float total = 0f;
                for (int t = 0; t < triangleCount; t++)
                {
                    for (int v = 0; v < 3; v++)
                    {
                        int src = sub.indexStart + t * 3 + v;
                        // UInt32 meshes store 4 bytes per index and UInt16 meshes 2; indexStart
                        // counts indices, not bytes.
                        int index = wide ? BitConverter.ToInt32(_idxBytes, src * 4) : BitConverter.ToUInt16(_idxBytes, src * 2);
                        // Clamping keeps any out-of-range index inside the vertex arrays instead
                        // of letting it throw.
                        tri[t * 3 + v] = Mathf.Clamp(index + sub.baseVertex, 0, vertexCount - 1);
                    }
                    Vector3 a = positions[tri[t * 3]], b = positions[tri[t * 3 + 1]], c = positions[tri[t * 3 + 2]];
                    // Each triangle's area is half the cross product's length; the running total
                    // lets Pick sample triangles in proportion to area.
                    total += Vector3.Cross(b - a, c - a).magnitude * 0.5f;
                    cumulative[t] = total;
                }
                if (total <= 1e-8f) return null;

                Bounds bounds = _mesh.bounds;
                Vector3 extents = Vector3.Scale(bounds.extents, scale);
                // The longest axis is picked from scaled extents. A bounds centre within 10% of
                // that half-extent from the origin combs toward +1; otherwise it combs toward the
                // side the centre sits on. For example, centre y = -0.3 with extent 0.5 gives -1.
                int longest = extents.x >= extents.y && extents.x >= extents.z ? 0 : extents.y >= extents.z ? 1 : 2;
                float side = Mathf.Abs(bounds.center[longest]) < bounds.extents[longest] * 0.1f ? 1f : Mathf.Sign(bounds.center[longest]);
                Vector3 comb = Vector3.zero;
                comb[longest] = side;
                return new Surface(positions, normals, tri, cumulative, total, comb, scale);
            }

            /// <summary>
            /// Decodes three components starting at byte at. SNorm values map to about -1..1 by
            /// dividing by their positive maximum, and any other format throws, which Grow turns
            /// into Fail.
            /// </summary>
            private static Vector3 ReadVec3(byte[] data, int at, VertexAttributeFormat format) => format switch
            {
                VertexAttributeFormat.Float32 => new Vector3(BitConverter.ToSingle(data, at), BitConverter.ToSingle(data, at + 4), BitConverter.ToSingle(data, at + 8)),
                VertexAttributeFormat.Float16 => new Vector3(Mathf.HalfToFloat(BitConverter.ToUInt16(data, at)), Mathf.HalfToFloat(BitConverter.ToUInt16(data, at + 2)), Mathf.HalfToFloat(BitConverter.ToUInt16(data, at + 4))),
                VertexAttributeFormat.SNorm16 => new Vector3(BitConverter.ToInt16(data, at) / 32767f, BitConverter.ToInt16(data, at + 2) / 32767f, BitConverter.ToInt16(data, at + 4) / 32767f),
                VertexAttributeFormat.SNorm8 => new Vector3((sbyte)data[at] / 127f, (sbyte)data[at + 1] / 127f, (sbyte)data[at + 2] / 127f),
                _ => throw new NotSupportedException($"vertex format {format}"),
            };
        }

        /// <summary>One limb's worth of surface data.</summary>
        private sealed class Surface
        {
            /// <summary>
            /// All in scaled space: positions, unit normals, three vertex indices per triangle,
            /// running area totals and their sum.
            /// </summary>
            internal readonly Vector3[] Pos, Nrm;
            internal readonly int[] Tri;
            internal readonly float[] Cumulative;
            internal readonly float Area;

            /// <summary>direction the coat is combed toward: along the limb's longest axis, on the side its bounds lie</summary>
            internal readonly Vector3 Comb;
            /// <summary>
            /// Absolute lossy scale used to build the surface; hair vertices and normals are mapped
            /// back to local space with it.
            /// </summary>
            internal readonly Vector3 Scale;

            internal Surface(Vector3[] pos, Vector3[] nrm, int[] tri, float[] cumulative, float area, Vector3 comb, Vector3 scale)
            {
                Pos = pos; Nrm = nrm; Tri = tri; Cumulative = cumulative; Area = area; Comb = comb; Scale = scale;
            }
        }

        /// <summary>
        /// Accumulates an unpublished mesh one step at a time: a few thousand hairs, then it
        /// hands the frame back. It owns no Unity objects until Attach, so it cannot outlive its usefulness.
        /// </summary>
        private sealed class LayerBuilder
        {
            private readonly Surface _surface;
            private readonly Layer _layer;
            private readonly System.Random _rng;
            /// <summary>
            /// Hair count fixed at construction; each hair uses 4 vertices and 3 triangles (9
            /// indices).
            /// </summary>
            private readonly int _count;
            private readonly Vector3[] _verts;
            private readonly Vector3[] _normals;
            private readonly int[] _indices;
            /// <summary>
            /// Hairs written so far; also the index of the next hair's slot.
            /// </summary>
            private int _grown;

            internal bool Done => _grown >= _count;
            internal int Remaining => _count - _grown;

            internal LayerBuilder(Surface surface, Layer layer, System.Random rng)
            {
                _surface = surface; _layer = layer; _rng = rng;
                // For example, area 0.5 with spacing 0.01 gives 5000 hairs, reduced to 3000 if Max
                // is 3000; tiny surfaces still get at least 10.
                _count = Mathf.Clamp(Mathf.RoundToInt(surface.Area / (layer.Spacing * layer.Spacing)), 10, layer.Max);
                _verts = new Vector3[_count * 4];
                _normals = new Vector3[_count * 4];
                _indices = new int[_count * 9];
            }

            /// <summary>
            /// Grows at most budget hairs, never past _count, so a generous grant on the last step
            /// is harmless.
            /// </summary>
            internal void Step(int budget)
            {
                int end = Mathf.Min(_count, _grown + budget);
                while (_grown < end)
                {
                    Grow(_grown);
                    _grown++;
                }
            }

            private float R() => (float)_rng.NextDouble();

            /// <summary>
            /// Writes hair i into its fixed slots: vertices 4i to 4i+3 and indices 9i to 9i+8.
            /// </summary>
            private void Grow(int i)
            {
                Surface s = _surface;

                // surface sampling: pick a triangle in proportion to its area, then a uniform point inside it
                int t = Pick(s.Cumulative, R() * s.Area);
                int ta = s.Tri[t * 3], tb = s.Tri[t * 3 + 1], tc = s.Tri[t * 3 + 2];
                float u = R(), v = R();
                // Points with u + v above 1 are reflected back into the triangle, keeping the
                // barycentric sample uniform instead of rejecting it.
                if (u + v > 1f) { u = 1f - u; v = 1f - v; }
                float w0 = 1f - u - v;

                Vector3 p = s.Pos[ta] * w0 + s.Pos[tb] * u + s.Pos[tc] * v;
                // The interpolated normal can cancel out where the vertex normals oppose, hence
                // the up fallback below.
                Vector3 surfaceNormal = s.Nrm[ta] * w0 + s.Nrm[tb] * u + s.Nrm[tc] * v;
                surfaceNormal = surfaceNormal.sqrMagnitude > 1e-8f ? surfaceNormal.normalized : Vector3.up;

                // direction: mostly along the surface normal, leaning toward the comb side, with enough spread that the result looks like fur rather than a comb's parallel teeth
                float length = _layer.Length * Mathf.Lerp(0.6f, 1.2f, R());
                float lean = _layer.Lean * Mathf.Lerp(0.6f, 1.3f, R());
                // If the comb axis is parallel to the normal, its projection is near zero and
                // stays unnormalised, so lean adds almost nothing there.
                Vector3 comb = s.Comb - surfaceNormal * Vector3.Dot(s.Comb, surfaceNormal);   // projected into the tangent plane
                if (comb.sqrMagnitude > 1e-6f) comb.Normalize();
                Vector3 chaos = new(R() * 2f - 1f, R() * 2f - 1f, R() * 2f - 1f);
                Vector3 dir = (surfaceNormal + comb * lean + chaos * 0.25f).normalized;
                // A single correction pulls strands that lie too flat back toward the normal; it
                // does not guarantee a dot product of 0.3 afterwards.
                if (Vector3.Dot(dir, surfaceNormal) < 0.3f) dir = (dir + surfaceNormal * 0.6f).normalized;

                Vector3 root = p - surfaceNormal * RootSink;
                // The tip adds RootSink back, so the visible part above the surface keeps the
                // chosen length.
                Vector3 tip = root + dir * (length + RootSink);
                // For example, length 0.02 and WidthRatio 0.1 give a root radius of 0.001.
                float radius = length * _layer.WidthRatio * 0.5f;

                // a stable frame around the strand: a and b span the cross-section, dir is the length axis
                Vector3 a = Vector3.Cross(dir, surfaceNormal);
                // Falls back to up, then right, when dir is parallel to the normal and the cross
                // product vanishes.
                if (a.sqrMagnitude < 1e-6f) a = Vector3.Cross(dir, Vector3.up);
                if (a.sqrMagnitude < 1e-6f) a = Vector3.Cross(dir, Vector3.right);
                a.Normalize();
                Vector3 b = Vector3.Cross(dir, a);
                // A random rotation of the three-point ring, so neighbouring strands don't show
                // aligned edges.
                float phase = R() * Mathf.PI * 2f;

                int baseVertex = i * 4;
                // Every vertex of a hair uses the surface normal, so a strand is lit like the skin
                // beneath it rather than like a cone.
                Vector3 localNormal = ToLocalNormal(surfaceNormal, s.Scale);
                for (int k = 0; k < 3; k++)
                {
                    float angle = phase + k * (Mathf.PI * 2f / 3f);
                    _verts[baseVertex + k] = root + (a * Mathf.Cos(angle) + b * Mathf.Sin(angle)) * radius;
                    _normals[baseVertex + k] = localNormal;
                }
                _verts[baseVertex + 3] = tip;
                _normals[baseVertex + 3] = localNormal;

                int ti = i * 9;
                for (int k = 0; k < 3; k++)
                {
                    int p0 = baseVertex + k, p1 = baseVertex + (k + 1) % 3, tipPoint = baseVertex + 3;
                    // orient every face outward, so culling can be left on and nobody renders from inside the hair
                    Vector3 e0 = _verts[p0], e1 = _verts[p1], apex = _verts[tipPoint];
                    Vector3 faceNormal = Vector3.Cross(e1 - e0, apex - e0);
                    Vector3 outward = (e0 + e1) * 0.5f - root;
                    // Winding is tested against the root centre: if a face's normal points toward
                    // the strand axis, two vertices are swapped.
                    if (Vector3.Dot(faceNormal, outward) < 0f) (p0, p1) = (p1, p0);
                    _indices[ti + k * 3] = p0; _indices[ti + k * 3 + 1] = p1; _indices[ti + k * 3 + 2] = tipPoint;
                }

                // Unscaled only after winding is decided; dividing by a positive scale keeps
                // orientation, and the fur's parent transform applies the scale again.
                for (int k = 0; k < 4; k++) _verts[baseVertex + k] = Unscale(_verts[baseVertex + k], s.Scale);
            }

            internal void Attach(GameObject parent, string limbName)
            {
                var mesh = new Mesh { name = $"HimFur ({limbName})" };
                // Switches to 32-bit indices once the vertex count nears the 65535 limit of 16-bit
                // indices.
                mesh.indexFormat = _verts.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.vertices = _verts;
                mesh.normals = _normals;
                mesh.triangles = _indices;
                mesh.RecalculateBounds();
                mesh.UploadMeshData(true);   // true drops our copy and turns read/write off

                var go = new GameObject("Layer") { layer = parent.layer };
                go.transform.SetParent(parent.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _layer.Material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.BlendProbes;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
        }

        /// <summary>
        /// Inverse of the position scaling in ReadSurface; the scale components are already checked
        /// to be non-zero.
        /// </summary>
        private static Vector3 Unscale(Vector3 p, Vector3 s) => new(p.x / s.x, p.y / s.y, p.z / s.z);

        /// <summary>
        /// Inverse of the normal transform in ReadSurface: multiplying by the scale and
        /// renormalising restores a local-space normal.
        /// </summary>
        private static Vector3 ToLocalNormal(Vector3 n, Vector3 s) => new Vector3(n.x * s.x, n.y * s.y, n.z * s.z).normalized;
    }
}
