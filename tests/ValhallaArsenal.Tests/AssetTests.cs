/*
 * Tests the plugin's asset code: GLB models mirrored into Unity space, WAV clips decoded, mixed
 * and cut, synthesized sounds, icons and shader fallbacks. A Harmony prefix on GunAssets.Resource
 * serves byte arrays from the Files table in place of embedded resources and counts each read in
 * Reads. That lets a test feed hand-built bytes by name and tell whether a result came from a
 * cache; names not in the table fall through to the real resource. Glb and Wav assemble small
 * containers in memory, malformed ones included. Shared state that a test changes, such as shader
 * support or the volume setting, is put back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValhallaArsenal.Tests;

public class AssetTests
{
    // Files served in place of the plugin's embedded resources, and how often each was read.
    private static readonly Dictionary<string, byte[]> Files = new();
    private static readonly Dictionary<string, int> Reads = new();

    /// <summary>
    /// The static constructor applies the patch once, the first time the class is used, and it
    /// stays in place for the rest of the run.
    /// </summary>
    static AssetTests() => new Harmony("tests.resources").Patch(AccessTools.Method(typeof(GunAssets), "Resource"),
        prefix: new HarmonyMethod(typeof(AssetTests), nameof(Serve)));

    /// <summary>
    /// A Harmony prefix that returns false skips GunAssets.Resource and hands back __result.
    /// Returning true lets the original run, which happens for any name not in Files.
    /// </summary>
    private static bool Serve(string name, ref byte[] __result)
    {
        if (!Files.TryGetValue(name, out __result)) return true;
        Reads[name] = Reads.GetValueOrDefault(name) + 1;
        return false;
    }

    /// <summary>
    /// Lays out a binary glTF container: a 12-byte header (magic, version 2, and a total length
    /// left at 0), then a JSON chunk with its length and type, then a binary chunk when bin is
    /// given. Single quotes in json become double quotes, so the literals below need no escaping.
    /// </summary>
    private static byte[] Glb(string json, byte[] bin)
    {
        var js = Encoding.UTF8.GetBytes(json.Replace('\'', '"'));
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0x46546C67u);
        w.Write(2);
        w.Write(0);
        w.Write(js.Length);
        w.Write(0x4E4F534Au);
        w.Write(js);
        if (bin != null)
        {
            w.Write(bin.Length);
            w.Write(0x004E4942u);
            w.Write(bin);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Each float becomes the 4 bytes BitConverter gives for it, in argument order.
    /// </summary>
    private static byte[] Floats(params float[] f) => f.SelectMany(BitConverter.GetBytes).ToArray();

    /// <summary>
    /// One triangle in the plane z = 1, with normals along +z, one material and a node tree. A
    /// carries translation, rotation, scale, the mesh and child C, while M is placed by a
    /// column-major matrix. The accessors use component types 5126 (float) and 5123 (unsigned
    /// short), and the four buffer views cover bytes 0–36, 36–72, 72–96 and 96–102.
    /// </summary>
    private const string Triangle =
        "{'scenes':[{'nodes':[0,1]}],'nodes':[{'name':'A','mesh':0,'translation':[1,2,3],'rotation':[0.1,0.2,0.3,0.927],'scale':[2,2,2],'children':[2]}," +
        "{'name':'M','matrix':[0,0,-1,0, 0,1,0,0, 1,0,0,0, 4,5,6,1]},{'name':'C'}]," +
        "'meshes':[{'primitives':[{'attributes':{'POSITION':0,'NORMAL':1,'TEXCOORD_0':2},'indices':3,'material':0}]}]," +
        "'materials':[{'pbrMetallicRoughness':{'baseColorFactor':[1,0,0,0.5],'metallicFactor':0.2,'roughnessFactor':0.4},'alphaMode':'BLEND'}]," +
        "'accessors':[{'bufferView':0,'componentType':5126,'count':3,'type':'VEC3'},{'bufferView':1,'componentType':5126,'count':3,'type':'VEC3'}," +
        "{'bufferView':2,'componentType':5126,'count':3,'type':'VEC2'},{'bufferView':3,'componentType':5123,'count':3,'type':'SCALAR'}]," +
        "'bufferViews':[{'byteOffset':0,'byteLength':36},{'byteOffset':36,'byteLength':36},{'byteOffset':72,'byteLength':24},{'byteOffset':96,'byteLength':6}]}";

    /// <summary>
    /// 24 floats give 96 bytes: three positions, three normals, then the UVs (0,0), (1,0) and
    /// (0,0.25). The index bytes follow as the shorts 0, 1, 2 plus two bytes of padding.
    /// </summary>
    private static readonly byte[] TriangleBin = Floats(0, 0, 1, 1, 0, 1, 0, 1, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 0.25f)
        .Concat(new byte[] { 0, 0, 1, 0, 2, 0, 0, 0 }).ToArray();

    [Fact]
    public void Started_game_has_loaded_its_models_sounds_and_icons()
    {
        using var g = new Game();
        // Each gun's model is the first child of its prefab's attach node, and the listed node
        // names must be found somewhere below it.
        foreach (var (gun, nodes) in new[] { ("GunAK74M", "Muzzle GripL Stock Mag"), ("GunM4", "Muzzle GripL Stock Mag"), ("GunRPG7", "Muzzle GripL Shoulder Warhead") })
        {
            var model = GunItems.Prefabs[gun].transform.Find("attach").GetChild(0);
            foreach (var n in nodes.Split(' ')) Assert.True(GunAssets.FindDeep(model, n), gun + " " + n);
            Assert.True(model.GetComponentsInChildren<MeshFilter>(true).All(f => f.sharedMesh.vertices.Length > 0));
            Assert.Equal(64, GunItems.Prefabs[gun].GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture.width);
        }
        // The RPG's Warhead is searched from the prefab root and must carry a mesh of its own.
        Assert.True(GunAssets.FindDeep(GunItems.Prefabs["GunRPG7"].transform, "Warhead").GetComponent<MeshFilter>());
        // Without a length the clip keeps its full one second; with 0.38 it is cut to that length.
        Assert.Equal(1f, GunAssets.Clip("ak74_fire").length, 2);
        Assert.Equal(0.38f, GunAssets.Clip("ak74_fire", 0.38f).length, 2);
        Assert.Equal(3f, GunAssets.Boom.length, 2);
        Assert.DoesNotContain("Failed to load", Game.LoadLog);
    }

    [Fact]
    public void Glb_is_mirrored_into_unity_space_with_its_nodes_meshes_and_materials()
    {
        using var g = new Game();
        // Mirroring negates z. Translation (1,2,3) becomes (1,2,-3), the rotation's x and y change
        // sign, and vertices at z = 1 end at z = -1. The index order 0,1,2 becomes 0,2,1,
        // reversing the winding that the mirror flips.
        var root = GlbLoader.Load(Glb(Triangle, TriangleBin), "tri");
        var a = root.transform.Find("A");
        Assert.Equal(new Vector3(1, 2, -3), a.localPosition);
        Assert.Equal(new Quaternion(-0.1f, -0.2f, 0.3f, 0.927f).ToString(), a.localRotation.ToString());
        Assert.Equal(Vector3.one * 2, a.localScale);
        Assert.True(a.Find("C"));
        var mesh = a.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(new[] { 0, 2, 1 }, mesh.GetTriangles(0));
        Assert.All(mesh.vertices, v => Assert.Equal(-1f, v.z));
        Assert.All(mesh.normals, n => Assert.Equal(-1f, n.z));
        // With NORMAL removed the loader computes normals, and they come out as the flat face
        // normal (0,0,-1).
        var computed = GlbLoader.Load(Glb(Triangle.Replace("'NORMAL':1,", ""), TriangleBin), "flat").transform.Find("A").GetComponent<MeshFilter>().sharedMesh;
        Assert.All(computed.normals, n => Assert.Equal(new Vector3(0, 0, -1), n));
        // The UV v coordinate is flipped: 1 - 0.25 = 0.75.
        Assert.Equal(0.75f, mesh.uv[2].y);
        var m = root.transform.Find("M");
        // The matrix's last column holds the translation (4,5,6), which is mirrored to (4,5,-6).
        // Its rotation, mirrored too, turns forward into left.
        Assert.Equal(new Vector3(4, 5, -6), m.localPosition);
        Assert.True(Vector3.Distance(m.localRotation * Vector3.forward, Vector3.left) < 1e-5f);
        var mat = a.GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal(new Color(1, 0, 0, 0.5f), mat.color);
        // The BLEND alpha mode puts the material in Unity's transparent queue, 3000.
        Assert.Equal(3000, mat.renderQueue);
        Assert.Equal(0.2f, mat.GetFloat("_Metallic"));
        // Glossiness is 1 - roughness: 1 - 0.4 = 0.6. Metallic passes through unchanged as 0.2.
        Assert.Equal(0.6f, mat.GetFloat("_Glossiness"), 5);
    }

    [Fact]
    public void Broken_glb_throws_invalid_data_and_the_model_falls_back_to_a_box()
    {
        using var g = new Game();
        // Five malformed inputs: 40 zero bytes with no valid header; a trailing chunk header
        // claiming 99 bytes that are not there; a header followed straight by a binary chunk, so
        // the first chunk is not JSON; a binary chunk cut at 90 bytes, short of the UV and index
        // views that end at 96 and 102; and two nodes that are each other's child.
        var cases = new Dictionary<string, byte[]>
        {
            ["not a GLB"] = new byte[40],
            ["chunk past the end"] = Glb("{}", null).Concat(BitConverter.GetBytes(99)).Concat(BitConverter.GetBytes(0x004E4942u)).ToArray(),
            ["no JSON chunk"] = Glb("{}", null).Take(12).Concat(BitConverter.GetBytes(4)).Concat(BitConverter.GetBytes(0x004E4942u)).Concat(new byte[4]).ToArray(),
            ["accessor past the binary chunk"] = Glb(Triangle, TriangleBin.Take(90).ToArray()),
            ["own ancestor"] = Glb("{'nodes':[{'children':[1]},{'children':[0]}],'scenes':[{'nodes':[0]}]}", null),
        };
        foreach (var (name, bytes) in cases)
            Assert.True(Assert.ThrowsAny<Exception>(() => GlbLoader.Load(bytes, name)) is InvalidDataException, name);
        Files["broken.glb"] = cases["accessor past the binary chunk"];
        // NewModel reads broken.glb through the patched Resource, prints the failure and returns a
        // plain box instead.
        var box = GunAssets.NewModel("broken", null);
        Assert.True(Reads.ContainsKey("broken.glb"), "not served");
        Assert.Contains("Failed to load broken.glb", g.Output);
        Assert.Equal(new Vector3(0.06f, 0.1f, 0.8f), box.transform.localScale);
    }


    /// <summary>
    /// Builds a PCM WAV at 1000 samples a second: a RIFF header with its size left at 0, a 16-byte
    /// format chunk, the padded LIST chunk, and then, if data is set, a data chunk. The byte rate
    /// and block align follow channels and bits, while the samples are always written as 16-bit
    /// shorts.
    /// </summary>
    private static byte[] Wav(short channels, short bits, bool data, params short[] samples)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(0);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write(channels);
        w.Write(1000);
        w.Write(1000 * channels * bits / 8);
        w.Write((short)(channels * bits / 8));
        w.Write(bits);
        // A chunk of odd size, padded, before the data.
        w.Write(Encoding.ASCII.GetBytes("LIST"));
        w.Write(3);
        w.Write(new byte[4]);
        if (data)
        {
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(samples.Length * 2);
            foreach (var x in samples) w.Write(x);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Reads a clip's samples back through AudioClip.GetData.
    /// </summary>
    private static float[] Samples(AudioClip c)
    {
        var d = new float[c.samples];
        c.GetData(d, 0);
        return d;
    }

    [Fact]
    public void Wav_is_mixed_to_mono_cut_with_a_fade_and_cached_with_its_failures()
    {
        using var g = new Game();
        Files["stereo.wav"] = Wav(2, 16, true, 16384, 0, -16384, -16384);
        // Stereo frames are averaged to mono and 16-bit values are scaled by 1/32768. (16384 + 0)
        // / 2 gives 0.25, and (-16384 - 16384) / 2 gives -0.5.
        Assert.Equal(new[] { 0.25f, -0.5f }, Samples(GunAssets.Clip("stereo")));
        Files["long.wav"] = Wav(1, 16, true, Enumerable.Repeat((short)16384, 1000).ToArray());
        // At 1000 samples a second, 0.38 s keeps 380 of the 1000 samples. Sample 259 is still at
        // the full 0.5, and the tail fades to exactly 0 at the last sample, 379.
        var cut = GunAssets.Clip("long", 0.38f);
        Assert.Equal(380, cut.samples);
        var d = Samples(cut);
        Assert.Equal(0.5f, d[259]);
        Assert.True(d[320] < d[300] && d[300] < 0.5f && d[379] == 0f);
        // Cut and uncut clips are cached apart. Asking without a length still gives all 1000
        // samples, and asking again with 0.38 returns the same object.
        Assert.Equal(1000, GunAssets.Clip("long").samples);
        Assert.Same(cut, GunAssets.Clip("long", 0.38f));
        // Three bad files: an 8-bit file, a file without a data chunk, and one cut off 30 bytes
        // in, inside its format chunk. Each must give null.
        Files["eight.wav"] = Wav(1, 8, true, 1, 2);
        Files["nodata.wav"] = Wav(1, 16, false);
        Files["torn.wav"] = Wav(1, 16, true, 1).Take(30).ToArray();
        // Each bad name is asked for twice, yet each file was read only once and the torn file's
        // error printed once, so failures are cached too.
        foreach (var name in new[] { "eight", "nodata", "torn", "eight", "nodata", "torn" }) Assert.Null(GunAssets.Clip(name));
        Assert.Equal(new[] { 1, 1, 1 }, new[] { "eight.wav", "nodata.wav", "torn.wav" }.Select(n => Reads[n]));
        Assert.Single(g.Output.Split('\n'), l => l.Contains("torn.wav:"));
        // Playing what an unknown name gives returns no source.
        Assert.Null(GunAssets.Play(GunAssets.Clip("nosuch"), Vector3.zero, null, 1f, 10f));
    }

    [Fact]
    public void Synthesized_sounds_peak_where_set_and_a_played_sound_lives_for_its_length()
    {
        using var g = new Game();
        foreach (var (clip, peak) in new[] { (GunAssets.Boom, 0.95f), (GunAssets.Click, 0.7f), (GunAssets.Whoosh, 0.6f) })
            Assert.Equal(peak, Samples(clip).Max(Mathf.Abs), 3);
        try
        {
            Cfg.Volume.Value = 0.5f;
            // The volume setting multiplies the call's volume: 0.5 × 0.8 = 0.4.
            var src = GunAssets.Play(GunAssets.Click, Vector3.zero, null, 0.8f, 10f, 0f);
            Assert.Equal(0.4f, src.volume, 5);
            // The source still exists after 16 frames and is gone by 18, once the click has run
            // its length.
            g.Run("wait 16");
            Assert.True(src);
            g.Run("wait 2");
            Assert.False(src);
        }
        finally { Cfg.Volume.Value = 1f; }
    }

    [Fact]
    public void Icons_fall_back_to_a_flat_silhouette_and_are_made_again_only_once_destroyed()
    {
        using var g = new Game();
        int made = 0;
        GameObject Make()
        {
            made++;
            return GunAssets.NewModel("ak74", null);
        }
        var red = new Color(1f, 0f, 0f);
        var icon = GunAssets.Icon("test", Make, Vector3.zero, red);
        // Pixel (30, 32) of the 64-wide icon lies on the model's silhouette, which is filled with
        // the given flat colour.
        Assert.Equal((Color32)red, icon.texture.GetPixels32()[32 * 64 + 30]);
        // A second request returns the cached icon without calling Make again.
        Assert.Same(icon, GunAssets.Icon("test", Make, Vector3.zero, red));
        UnityEngine.Object.DestroyImmediate(icon);
        // Once the icon is destroyed the cache builds a new one, so Make has run twice.
        Assert.NotSame(icon, GunAssets.Icon("test", Make, Vector3.zero, red));
        Assert.Equal(2, made);
    }

    [Fact]
    public void Materials_fall_back_from_standard_to_legacy_diffuse_to_the_games_own_shader()
    {
        using var g = new Game();
        var standard = Shader.Find("Standard");
        var diffuse = Shader.Find("Legacy Shaders/Diffuse");
        try
        {
            // Marking Standard unsupported forces the first fallback, and removing Legacy
            // Shaders/Diffuse from the built-in table forces the second, to Custom/Piece. The
            // finally block restores both because every later test uses the same shader table.
            standard.isSupported = false;
            Assert.Same(diffuse, GunAssets.MakeMaterial(Color.white, null, 1f, 1f, false).shader);
            Shader.Builtin.Remove("Legacy Shaders/Diffuse");
            Assert.Equal("Custom/Piece", GunAssets.MakeMaterial(Color.white, null, 1f, 1f, true).shader.name);
        }
        finally
        {
            standard.isSupported = true;
            Shader.Builtin[diffuse.name] = diffuse;
        }
    }
}
