/*
 * Converts a binary glTF (GLB) byte array into a Unity GameObject hierarchy, mirroring the Z axis
 * so that right-handed glTF data fits Unity's left-handed space. Load splits the container into
 * its JSON and binary chunks and hands them to a per-call Ctx, which walks the scene's nodes
 * recursively. Ctx builds meshes, materials and textures lazily from JSON indices and caches each
 * one by index, so nodes that share a mesh or material share one Unity object. All accessor reads
 * go through CheckRange against the single binary chunk, and malformed data surfaces as
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValhallaArsenal
{
    // GLB -> Unity with a coordinate flip (negate Z, mirror winding).
    internal static class GlbLoader
    {
        /// <summary>
        /// Returns a new root GameObject named by the caller, with one child GameObject for each
        /// scene root node.
        /// </summary>
        internal static GameObject Load(byte[] glb, string name)
        {
            // Twenty bytes is the smallest length this accepts: a 12-byte header plus one 8-byte
            // chunk header. The first uint32 must equal the fixed header magic.
            if (glb == null || glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67) throw new InvalidDataException("not a GLB file");
            // Chunks start right after the 12-byte header. The binary chunk stays null when the
            // file has none, and CheckRange then rejects any accessor read.
            int offset = 12; JObject json = null; byte[] bin = null;
            while (offset + 8 <= glb.Length)
            {
                // Each chunk header holds a little-endian length and then a type, followed by len
                // bytes of payload.
                int len = BitConverter.ToInt32(glb, offset); uint type = BitConverter.ToUInt32(glb, offset + 4);
                // Comparing against glb.Length - offset - 8 instead of adding to offset keeps the
                // bound check from overflowing int.
                if (len < 0 || len > glb.Length - offset - 8) throw new InvalidDataException("GLB chunk exceeds file length");
                // The payload of the chunk with the first type constant is parsed as JSON, and the
                // payload with the second is copied out as the binary buffer. Chunks of any other
                // type are skipped. If a type repeats, the later chunk wins.
                if (type == 0x4E4F534A) json = JObject.Parse(Encoding.UTF8.GetString(glb, offset + 8, len));
                else if (type == 0x004E4942) { bin = new byte[len]; Buffer.BlockCopy(glb, offset + 8, bin, 0, len); }
                offset += 8 + len;
            }
            if (json == null) throw new InvalidDataException("GLB has no JSON chunk");
            // A fresh Ctx per call means the caches never carry over between files.
            return new Ctx(json, bin).Build(name);
        }

        /// <summary>
        /// Holds the parsed JSON, the binary buffer and index-keyed caches for one load. Its
        /// methods call each other in a fixed chain: Build, BuildNode, GetMesh and GetMaterial,
        /// GetTexture, then the accessor readers.
        /// </summary>
        private sealed class Ctx
        {
            private readonly JObject _j; private readonly byte[] _bin;
            private readonly Dictionary<int, Texture2D> _textures = new Dictionary<int, Texture2D>();
            private readonly Dictionary<int, Material> _materials = new Dictionary<int, Material>();
            /// <summary>
            /// Each mesh index maps to its Unity mesh and the glTF material index of every submesh,
            /// where -1 means no material.
            /// </summary>
            private readonly Dictionary<int, (Mesh mesh, int[] mats)> _meshes = new Dictionary<int, (Mesh, int[])>();
            /// <summary>
            /// Holds only the node indices on the current recursion stack, not every node visited
            /// so far.
            /// </summary>
            private readonly HashSet<int> _path = new HashSet<int>();
            internal Ctx(JObject j, byte[] bin) { _j = j; _bin = bin; }

            internal GameObject Build(string name)
            {
                var root = new GameObject(name);
                var scenes = (JArray)_j["scenes"];
                // The scene index falls back to 0 when the file names no default scene.
                int s = (int?)_j["scene"] ?? 0;
                JArray roots = (JArray)scenes?[s]?["nodes"];
                // With no scene node list, every entry in "nodes" becomes a root, so child nodes
                // are also built a second time at the top level.
                if (roots == null) { roots = new JArray(); for (int i = 0; i < ((JArray)_j["nodes"]).Count; i++) roots.Add(i); }
                foreach (var n in roots) BuildNode((int)n, root.transform);
                return root;
            }

            private void BuildNode(int index, Transform parent)
            {
                var node = (JObject)_j["nodes"][index];
                // A node reached again while it is still on the stack is a cycle. Because the
                // index is removed on exit, a node listed under two parents is allowed and built
                // once under each.
                if (!_path.Add(index)) throw new InvalidDataException("node hierarchy contains a cycle at node " + index);
                var go = new GameObject((string)node["name"] ?? "node" + index);
                go.transform.SetParent(parent, false);
                // A matrix takes precedence, and any translation, rotation or scale fields are
                // then ignored.
                if (node["matrix"] is JArray m)
                {
                    var mtx = new Matrix4x4();
                    // glTF stores the matrix column-major, so element i goes to row i % 4, column
                    // i / 4. For example, element 12 lands in row 0, column 3, which holds the X
                    // translation.
                    for (int i = 0; i < 16; i++) mtx[i % 4, i / 4] = (float)m[i];
                    Vector3 pos = mtx.GetColumn(3);
                    // Rotation is rebuilt from the Z and Y basis columns. Each column's length is
                    // taken as the scale on that axis.
                    Quaternion rot = Quaternion.LookRotation(mtx.GetColumn(2), mtx.GetColumn(1));
                    Vector3 sc = new Vector3(mtx.GetColumn(0).magnitude, mtx.GetColumn(1).magnitude, mtx.GetColumn(2).magnitude);
                    go.transform.localPosition = new Vector3(pos.x, pos.y, -pos.z);
                    // Mirroring Z turns a quaternion (x, y, z, w) into (-x, -y, z, w). The
                    // translation Z is negated to match.
                    go.transform.localRotation = new Quaternion(-rot.x, -rot.y, rot.z, rot.w);
                    go.transform.localScale = sc;
                }
                else
                {
                    // Each TRS field is optional, and a missing one leaves Unity's identity
                    // default.
                    if (node["translation"] is JArray t) go.transform.localPosition = new Vector3((float)t[0], (float)t[1], -(float)t[2]);
                    if (node["rotation"] is JArray r) go.transform.localRotation = new Quaternion(-(float)r[0], -(float)r[1], (float)r[2], (float)r[3]);
                    if (node["scale"] is JArray sc) go.transform.localScale = new Vector3((float)sc[0], (float)sc[1], (float)sc[2]);
                }
                if (node["mesh"] != null)
                {
                    var (mesh, mats) = GetMesh((int)node["mesh"]);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = go.AddComponent<MeshRenderer>();
                    var materials = new Material[mats.Length];
                    // Materials are resolved per submesh, in the order the primitives were kept in
                    // GetMesh.
                    for (int i = 0; i < mats.Length; i++) materials[i] = GetMaterial(mats[i]);
                    renderer.sharedMaterials = materials;
                }
                if (node["children"] is JArray children)
                    foreach (var c in children) BuildNode((int)c, go.transform);
                // Removing the index after the children are built is what lets shared subtrees
                // pass the cycle check.
                _path.Remove(index);
            }

            /// <summary>
            /// Merges every kept primitive of one glTF mesh into a single vertex list, with one
            /// submesh per primitive.
            /// </summary>
            private (Mesh, int[]) GetMesh(int index)
            {
                if (_meshes.TryGetValue(index, out var cached)) return cached;
                var meshDef = (JObject)_j["meshes"][index];
                var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>();
                var submeshes = new List<int[]>(); var matIndices = new List<int>();
                foreach (JObject prim in (JArray)meshDef["primitives"])
                {
                    if (((int?)prim["mode"] ?? 4) != 4) continue; // triangles only
                    var attrs = (JObject)prim["attributes"];
                    if (attrs["POSITION"] == null) continue;
                    // Primitive indices are local, so they are offset by the number of vertices
                    // already merged. For example, after a 24-vertex primitive, index 0 of the
                    // next primitive becomes 24.
                    int baseIdx = verts.Count;
                    var positions = ReadFloats((int)attrs["POSITION"], out int pc);
                    // The component count comes from the accessor type, so VEC3 positions read
                    // three floats per vertex. Z is negated for the axis mirror.
                    for (int i = 0; i < positions.Length / pc; i++) verts.Add(new Vector3(positions[i * pc], positions[i * pc + 1], -positions[i * pc + 2]));
                    int n = positions.Length / pc;
                    if (attrs["NORMAL"] != null)
                    {
                        var ns = ReadFloats((int)attrs["NORMAL"], out int nc);
                        for (int i = 0; i < n; i++) normals.Add(new Vector3(ns[i * nc], ns[i * nc + 1], -ns[i * nc + 2]));
                    }
                    else for (int i = 0; i < n; i++) normals.Add(Vector3.zero);
                    if (attrs["TEXCOORD_0"] != null)
                    {
                        var uv = ReadFloats((int)attrs["TEXCOORD_0"], out int uc);
                        // V is flipped to match Unity's bottom-left texture origin, so v = 0.25
                        // becomes 0.75.
                        for (int i = 0; i < n; i++) uvs.Add(new Vector2(uv[i * uc], 1f - uv[i * uc + 1]));
                    }
                    else for (int i = 0; i < n; i++) uvs.Add(Vector2.zero);
                    int[] inds;
                    if (prim["indices"] != null) inds = ReadInts((int)prim["indices"]);
                    else { inds = new int[n]; for (int i = 0; i < n; i++) inds[i] = i; }
                    // A trailing partial triangle is dropped. Seven indices, for example, keep
                    // only the first six.
                    var flipped = new int[inds.Length - inds.Length % 3];
                    // Swapping the second and third corner of each triangle restores front-face
                    // winding after the Z mirror. For example, (0, 1, 2) becomes (0, 2, 1).
                    for (int i = 0; i < flipped.Length; i += 3) { flipped[i] = inds[i] + baseIdx; flipped[i + 1] = inds[i + 2] + baseIdx; flipped[i + 2] = inds[i + 1] + baseIdx; }
                    if (attrs["NORMAL"] == null)
                    {
                        // Without a NORMAL attribute each vertex gets the normalized sum of the face
                        // normals of the triangles that use it.
                        for (int i = 0; i < flipped.Length; i += 3)
                        {
                            // The cross product's length is twice the triangle's area, so larger
                            // faces weigh more in the summed normal.
                            Vector3 a = verts[flipped[i]], face = Vector3.Cross(verts[flipped[i + 1]] - a, verts[flipped[i + 2]] - a);
                            for (int k = 0; k < 3; k++) normals[flipped[i + k]] += face;
                        }
                        // Only this primitive's vertices are normalized. A vertex that no triangle
                        // uses keeps a zero vector.
                        for (int i = baseIdx; i < verts.Count; i++) normals[i] = normals[i].normalized;
                    }
                    submeshes.Add(flipped); matIndices.Add((int?)prim["material"] ?? -1);
                }
                var mesh = new Mesh { name = (string)meshDef["name"] ?? "mesh" + index };
                // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch
                // to 32-bit indices.
                if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetUVs(0, uvs);
                mesh.subMeshCount = submeshes.Count;
                for (int i = 0; i < submeshes.Count; i++) mesh.SetTriangles(submeshes[i], i);
                mesh.RecalculateBounds();
                var res = (mesh, matIndices.ToArray());
                _meshes[index] = res;
                return res;
            }

            /// <summary>
            /// Index -1 produces a default white material, and that material is cached under the
            /// key -1 like any other.
            /// </summary>
            private Material GetMaterial(int index)
            {
                if (_materials.TryGetValue(index, out var cached)) return cached;
                Color baseColor = Color.white;
                Texture2D baseTex = null;
                // These defaults apply only when the material has no pbrMetallicRoughness block.
                // With the block present, a missing factor becomes 1.
                float metallic = 0f, roughness = 0.7f;
                bool blend = false;
                if (index >= 0)
                {
                    var mat = (JObject)_j["materials"][index];
                    if (mat["pbrMetallicRoughness"] is JObject pbr)
                    {
                        if (pbr["baseColorFactor"] is JArray cf) baseColor = new Color((float)cf[0], (float)cf[1], (float)cf[2], (float)cf[3]);
                        if (pbr["baseColorTexture"] != null) baseTex = GetTexture((int)pbr["baseColorTexture"]["index"]);
                        metallic = (float?)pbr["metallicFactor"] ?? 1f;
                        roughness = (float?)pbr["roughnessFactor"] ?? 1f;
                        // Only the base color texture is sampled; with a packed metallicRoughness map present,
                        // damp the metallic factor and cap the roughness factor.
                        if (pbr["metallicRoughnessTexture"] != null)
                        {
                            metallic *= 0.35f;
                            roughness = Mathf.Min(roughness, 0.6f);
                        }
                    }
                    // Blending is turned on only when alphaMode is BLEND and the base color alpha
                    // is below 0.99. A texture's alpha does not affect this choice.
                    blend = (string)mat["alphaMode"] == "BLEND" && baseColor.a < 0.99f;
                }
                // The last value passed is the smoothness, 1 - roughness. For example, a roughness
                // of 0.6 gives 0.4.
                var unity = GunAssets.MakeMaterial(baseColor, baseTex, metallic, 1f - roughness, blend);
                _materials[index] = unity;
                return unity;
            }

            /// <summary>
            /// Only images stored in a bufferView are loaded. A texture with no source or with a
            /// URI image resolves to null.
            /// </summary>
            private Texture2D GetTexture(int index)
            {
                if (_textures.TryGetValue(index, out var cached)) return cached;
                var tex = (JObject)_j["textures"][index];
                Texture2D result = null;
                if (tex["source"] != null)
                {
                    var image = (JObject)_j["images"][(int)tex["source"]];
                    if (image["bufferView"] != null)
                    {
                        var bytes = ViewBytes((int)image["bufferView"]);
                        result = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        // When decoding fails, the placeholder 2x2 texture is destroyed and null
                        // is used instead.
                        if (!GunAssets.LoadImage(result, bytes)) { UnityEngine.Object.Destroy(result); result = null; }
                        else { result.wrapMode = TextureWrapMode.Repeat; result.anisoLevel = 4; result.Apply(true, true); }
                    }
                }
                // Null results are cached too, so a failed texture is not decoded again for each
                // material.
                _textures[index] = result;
                return result;
            }

            /// <summary>
            /// Copies a whole bufferView out of the binary chunk, for example embedded image bytes.
            /// </summary>
            private byte[] ViewBytes(int view)
            {
                var bv = (JObject)_j["bufferViews"][view];
                int off = (int?)bv["byteOffset"] ?? 0, len = (int)bv["byteLength"];
                // This is treated as a single element of len bytes starting at off.
                CheckRange(off, 0, 1, len);
                var data = new byte[len];
                Buffer.BlockCopy(_bin, off, data, 0, len);
                return data;
            }

            /// <summary>
            /// Maps the glTF accessor type to its number of components. An unknown type counts as
            /// one component.
            /// </summary>
            private static int Components(string type) => type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT4" => 16, _ => 1 };
            /// <summary>
            /// Gives the byte width of each component type: 4 bytes for 5126 and 5125, 2 bytes for
            /// 5123 and 5122, and 1 byte otherwise.
            /// </summary>
            private static int ComponentSize(int ct) => ct switch { 5126 or 5125 => 4, 5123 or 5122 => 2, _ => 1 };

            private void CheckRange(int offset, int stride, int count, int elemSize)
            {
                if (_bin == null || offset < 0 || stride < 0 || count < 0 || elemSize < 0) throw new InvalidDataException("accessor data out of range");
                // The last element must end inside the buffer, checked in long to avoid overflow.
                // For example, offset 100, stride 12, count 3 and element size 12 gives 100 + 24 +
                // 12 = 136, which must not exceed the buffer length.
                if (count > 0 && (long)offset + (long)(count - 1) * stride + elemSize > _bin.Length) throw new InvalidDataException("accessor data out of range");
            }

            /// <summary>
            /// Reads an accessor as floats, element by element, with the component count returned
            /// through comps.
            /// </summary>
            private float[] ReadFloats(int accessor, out int comps)
            {
                var acc = (JObject)_j["accessors"][accessor];
                comps = Components((string)acc["type"]);
                int count = (int)acc["count"]; int ct = (int)acc["componentType"]; bool norm = acc["normalized"] != null && (bool)acc["normalized"];
                // An accessor without a bufferView yields all zeros. Sparse accessors are not
                // read.
                if (acc["bufferView"] == null) return new float[count * comps];
                var bv = (JObject)_j["bufferViews"][(int)acc["bufferView"]];
                int offset = ((int?)bv["byteOffset"] ?? 0) + ((int?)acc["byteOffset"] ?? 0);
                int size = ComponentSize(ct);
                // Without byteStride, elements are tightly packed. A VEC3 of 4-byte floats, for
                // example, gets a stride of 12.
                int stride = (int?)bv["byteStride"] ?? size * comps;
                CheckRange(offset, stride, count, size * comps);
                var result = new float[count * comps];
                for (int i = 0; i < count; i++)
                    for (int c = 0; c < comps; c++)
                    {
                        int at = offset + i * stride + c * size;
                        // Normalized integers are scaled into 0..1 or -1..1. The signed minimum,
                        // for example -32768 / 32767, is clamped to -1.
                        float v = ct switch
                        {
                            5126 => BitConverter.ToSingle(_bin, at),
                            5123 => norm ? BitConverter.ToUInt16(_bin, at) / 65535f : BitConverter.ToUInt16(_bin, at),
                            5122 => norm ? Mathf.Max(BitConverter.ToInt16(_bin, at) / 32767f, -1f) : BitConverter.ToInt16(_bin, at),
                            5121 => norm ? _bin[at] / 255f : _bin[at],
                            5120 => norm ? Mathf.Max((sbyte)_bin[at] / 127f, -1f) : (sbyte)_bin[at],
                            _ => BitConverter.ToUInt32(_bin, at)
                        };
                        result[i * comps + c] = v;
                    }
                return result;
            }

            /// <summary>
            /// Reads a scalar index accessor. Any component type other than 5125 and 5123 is read
            /// as single bytes.
            /// </summary>
            private int[] ReadInts(int accessor)
            {
                var acc = (JObject)_j["accessors"][accessor];
                int count = (int)acc["count"]; int ct = (int)acc["componentType"];
                var bv = (JObject)_j["bufferViews"][(int)acc["bufferView"]];
                int offset = ((int?)bv["byteOffset"] ?? 0) + ((int?)acc["byteOffset"] ?? 0);
                int size = ComponentSize(ct);
                // Index data is scalar, so the packed stride is the width of one component.
                int stride = (int?)bv["byteStride"] ?? size;
                CheckRange(offset, stride, count, size);
                var result = new int[count];
                for (int i = 0; i < count; i++)
                {
                    int at = offset + i * stride;
                    // Unsigned 32-bit values are cast to int, so values above int.MaxValue come
                    // out negative.
                    result[i] = ct switch { 5125 => (int)BitConverter.ToUInt32(_bin, at), 5123 => BitConverter.ToUInt16(_bin, at), _ => _bin[at] };
                }
                return result;
            }
        }
    }
}
