/*
 * Supplies the mod's shared runtime assets, caching each one in a static field or dictionary on
 * first request. Gun models are parsed from embedded glTF bytes into templates under a hidden
 * holder, and callers get clones through NewModel. Sounds come from embedded 16-bit WAVs or are
 * synthesized in code, and both paths end in MakeClip. Icons are rendered from a throwaway model
 * by a one-shot orthographic camera, with a drawn silhouette used when rendering fails. Materials,
 * particle textures and the SFX mixer group are also built or looked up once and then reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace ValhallaArsenal
{
    /// Runtime asset library: the glTF gun models are loaded once from embedded bytes and cloned
    /// per use (kept in an inactive template holder so clones don't Awake until parented into a
    /// weapon model). Audio clips are read from embedded WAVs or synthesized; icons are rendered
    /// through a temporary camera.
    static class GunAssets
    {
        /// <summary>
        /// Parsed models keyed by model name, each parented under Holder; a destroyed entry is
        /// detected and reloaded by Template.
        /// </summary>
        static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keyed by name, or by "name@maxLen" for trimmed clips, so the same WAV can be cached at
        /// several lengths; failed loads are stored as null and are not retried.
        /// </summary>
        static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Rendered or fallback icons keyed by the caller's key.
        /// </summary>
        static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        static Material _particleAdd, _particleAlpha, _brass;
        static Transform _holder;
        static AudioClip _boom, _click, _whoosh;
        /// <summary>
        /// The synthesized clips are built on first access and then reused.
        /// </summary>
        internal static AudioClip Boom { get { return _boom ? _boom : _boom = SynthBoom(); } }
        internal static AudioClip Click { get { return _click ? _click : _click = SynthClick(); } }
        internal static AudioClip Whoosh { get { return _whoosh ? _whoosh : _whoosh = SynthWhoosh(); } }
        static Texture2D _dot;
        static MethodInfo _loadImage;
        static AudioMixerGroup _sfxGroup;
        /// <summary>
        /// Set once a search has run, so a failed lookup is not repeated on every AudioSource.
        /// </summary>
        static bool _sfxSearched;

        /// <summary>
        /// Lazily creates the inactive, scene-persistent parent for all templates, and recreates it
        /// if it has been destroyed.
        /// </summary>
        internal static Transform Holder
        {
            get
            {
                if (_holder) return _holder;
                var go = new GameObject("ValhallaArsenalTemplates");
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                _holder = go.transform;
                return _holder;
            }
        }

        /// <summary>
        /// Reads a whole embedded manifest resource into a byte array, or returns null when no
        /// resource has that name.
        /// </summary>
        static byte[] Resource(string name)
        {
            var asm = typeof(GunAssets).Assembly;
            using (var s = asm.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The `&amp;&amp; go` test treats a destroyed template as missing. A load exception gives
        /// a thin collider-less cube instead (0.06 by 0.1 by 0.8), so callers always get some
        /// object.
        /// </summary>
        static GameObject Template(string model)
        {
            GameObject go;
            if (Templates.TryGetValue(model, out go) && go) return go;
            try
            {
                go = GlbLoader.Load(Resource(model + ".glb"), model);
            }
            catch (Exception e)
            {
                GunsPlugin.Error("Failed to load " + model + ".glb: " + e);
                go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
                go.transform.localScale = new Vector3(0.06f, 0.1f, 0.8f);
            }
            go.name = model;
            // Parenting under the inactive holder keeps the template itself from running or
            // rendering.
            go.transform.SetParent(Holder, false);
            Templates[model] = go;
            return go;
        }

        /// Clone the named template and parent it (nullable parent for detached world-space clones).
        internal static GameObject NewModel(string model, Transform parent)
        {
            // Cloning with worldPositionStays false keeps the template's local pose relative to
            // the new parent, and SetActive(true) makes the clone live even if the template is not
            // active itself.
            var clone = UnityEngine.Object.Instantiate(Template(model), parent, false);
            clone.name = model;
            clone.SetActive(true);
            return clone;
        }

        /// <summary>
        /// Depth-first search in pre-order, including t itself; returns the first transform with
        /// that exact name, or null.
        /// </summary>
        internal static Transform FindDeep(Transform t, string name)
        {
            if (!t) return null;
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = FindDeep(t.GetChild(i), name);
                if (r) return r;
            }
            return null;
        }

        /// Ammo visual: a rocket's warhead taken from the launcher model, or a handful of brass rounds.
        internal static GameObject NewAmmoModel(AmmoDef a, Transform parent)
        {
            // A rocket takes the "Warhead" subtree from a temporary launcher clone. If the
            // launcher has no such node, a capsule stands in, and the launcher clone is destroyed
            // afterwards.
            if (a.Rocket)
            {
                var g = NewModel("rpg7", null);
                var w = FindDeep(g.transform, "Warhead");
                var fin = w ? UnityEngine.Object.Instantiate(w.gameObject) : GameObject.CreatePrimitive(PrimitiveType.Capsule);
                UnityEngine.Object.Destroy(g);
                fin.name = "PG7V";
                fin.transform.SetParent(parent, false);
                fin.transform.localPosition = Vector3.zero;
                fin.transform.localRotation = Quaternion.identity;
                // All colliders are stripped so the visual cannot interact physically with the
                // world.
                foreach (var c in fin.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(c);
                return fin;
            }
            var t = new GameObject("Rounds");
            t.transform.SetParent(parent, false);
            // Six casings in two rows of three. i%3-1 gives x offsets of -0.014, 0 and 0.014, and
            // the integer i/3 gives z offsets of -0.007 and 0.007.
            for (int i = 0; i < 6; i++) // handful of brass
            {
                var c = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                UnityEngine.Object.DestroyImmediate(c.GetComponent<Collider>());
                c.transform.SetParent(t.transform, false);
                // The cylinder primitive is 2 units tall, so a y scale of 0.028 makes it 0.056
                // tall, and a local y of 0.028 sets its base on the parent's origin.
                c.transform.localScale = new Vector3(0.012f, 0.028f, 0.012f);
                c.transform.localPosition = new Vector3((i % 3 - 1) * 0.014f, 0.028f, (i / 3 - 0.5f) * 0.014f);
                c.GetComponent<Renderer>().sharedMaterial = Brass;
            }
            return t;
        }

        internal static Material Brass
        {
            // The gloss of 0.9 is clamped to 0.85 inside MakeMaterial.
            get { return _brass ? _brass : _brass = MakeMaterial(new Color(0.85f, 0.65f, 0.3f), null, 0.9f, 0.6f, false); }
        }

        /// Bounds of every renderer under `model`, in `space` coordinates (scales/rotations baked in).
        internal static Bounds LocalBounds(Transform space, GameObject model)
        {
            // With no meshes the result stays a zero-size Bounds at the origin.
            Bounds b = new Bounds();
            bool any = false;
            foreach (var f in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!f.sharedMesh) continue;
                var mb = f.sharedMesh.bounds;
                // Maps mesh-local points into `space`, so the parent's rotation and scale are
                // reflected in the result.
                var m = space.worldToLocalMatrix * f.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i choose the min or max side on each axis. For
                    // example, i=5 gives (1,0,1)*2-1 = (1,-1,1), the corner center + (ex, -ey,
                    // ez).
                    var corner = mb.center + Vector3.Scale(mb.extents, new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1) * 2 - Vector3.one);
                    var p = m.MultiplyPoint3x4(corner);
                    if (!any) b = new Bounds(p, Vector3.zero); else b.Encapsulate(p);
                    any = true;
                }
            }
            return b;
        }

        /// Material on the Standard shader, falling back to Legacy Diffuse or the shader the game's
        /// own items use.
        internal static Material MakeMaterial(Color color, Texture2D tex, float metallic, float gloss, bool blend)
        {
            var sh = Shader.Find("Standard");
            // Falls back when Standard is missing or unsupported, and then to the shader of an
            // in-game item.
            if (!sh || !sh.isSupported) sh = Shader.Find("Legacy Shaders/Diffuse");
            if (!sh) sh = GameShader();
            var mat = new Material(sh) { color = color };
            if (tex) mat.mainTexture = tex;
            // The metallic, gloss and blend properties exist only on Standard, so other shaders
            // just get color and texture.
            if (sh.name == "Standard")
            {
                mat.SetFloat("_Metallic", Mathf.Clamp01(metallic));
                mat.SetFloat("_Glossiness", Mathf.Clamp(gloss, 0.05f, 0.85f));
                // Uses the Standard shader's Transparent mode with One / OneMinusSrcAlpha
                // (premultiplied) blending and no depth writes, drawn in the transparent render
                // queue.
                if (blend) { mat.SetFloat("_Mode", 3); mat.SetInt("_SrcBlend", 1); mat.SetInt("_DstBlend", 10); mat.SetInt("_ZWrite", 0); mat.EnableKeyword("_ALPHAPREMULTIPLY_ON"); mat.renderQueue = 3000; }
            }
            return mat;
        }

        static Shader GameShader()
        {
            // Uses the shader of the first renderer on the "Club" item prefab, or Sprites/Default
            // when the object database or that prefab isn't loaded.
            var club = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Club") : null;
            var r = club ? club.GetComponentInChildren<Renderer>(true) : null;
            return r && r.sharedMaterial ? r.sharedMaterial.shader : Shader.Find("Sprites/Default");
        }

        /// <summary>
        /// A 64x64 white texture whose alpha falls off as the square of distance from the center.
        /// Pixel (32,32) is about 0.022 from center, so its alpha is about 0.978² × 255 ≈ 243,
        /// while the corners are past radius 1 and get alpha 0.
        /// </summary>
        static Texture2D SoftDot()
        {
            if (_dot) return _dot;
            const int N = 64;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false); t.wrapMode = TextureWrapMode.Clamp; _dot = t;
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
            {
                var dx = (x + .5f) / N * 2f - 1f; var dy = (y + .5f) / N * 2f - 1f;
                var r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                px[y * N + x] = new Color32(255, 255, 255, (byte)(r * r * 255));
            }
            _dot.SetPixels32(px); _dot.Apply();
            return _dot;
        }

        /// Soft round particle on the additive or the alpha-blended particle shader, made once each.
        internal static Material ParticleMaterial(bool additive)
        {
            // Additive and alpha-blended versions are cached separately, and both share the one
            // SoftDot texture.
            var cached = additive ? _particleAdd : _particleAlpha;
            if (cached) return cached;
            var sh = Shader.Find(additive ? "Legacy Shaders/Particles/Additive" : "Legacy Shaders/Particles/Alpha Blended");
            var mat = new Material(sh ? sh : Shader.Find("Sprites/Default")) { mainTexture = SoftDot() };
            if (additive) _particleAdd = mat; else _particleAlpha = mat;
            return mat;
        }

        internal static AudioClip Clip(string name) { return Clip(name, 0); }

        /// `maxLen` > 0 keeps only the first `maxLen` seconds (with a small fade).
        internal static AudioClip Clip(string name, float maxLen)
        {
            string key = maxLen > 0 ? name + "@" + maxLen : name;
            AudioClip c;
            if (Clips.TryGetValue(key, out c)) return c;
            try { c = LoadWav(Resource(name + ".wav"), key, maxLen); }
            catch (Exception e) { GunsPlugin.Warn(name + ".wav: " + e.Message); }
            Clips[key] = c;
            return c;
        }

        /// Minimal RIFF/WAVE reader: 16-bit PCM, all channels mixed down to a mono AudioClip.
        static AudioClip LoadWav(byte[] wav, string name, float maxLen)
        {
            if (wav == null) return null;
            // Chunk scanning starts at byte 12, past the RIFF header. Missing fmt values default
            // to mono, 44100 Hz, 16-bit.
            int channels = 1, rate = 44100, bits = 16, p = 12, dataPos = -1, dataLen = 0;
            while (p + 8 <= wav.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(wav, p, 4);
                int size = BitConverter.ToInt32(wav, p + 4);
                // Inside fmt, channels are at chunk offset 10, sample rate at 12 and bits per
                // sample at 22, each counting the 8-byte chunk header.
                if (id == "fmt ") { channels = BitConverter.ToInt16(wav, p + 10); rate = BitConverter.ToInt32(wav, p + 12); bits = BitConverter.ToInt16(wav, p + 22); }
                else if (id == "data") { dataPos = p + 8; dataLen = Math.Min(size, wav.Length - dataPos); break; }
                // Chunks are padded to even size, so a 5-byte chunk advances p by 8 + 5 + 1 = 14.
                p += 8 + size + (size & 1);
            }
            if (dataPos < 0 || bits != 16) return null;
            // Frames = bytes / (2 bytes × channels). Each frame's channels are averaged into one
            // mono sample in the -1..1 range.
            int total = dataLen / (2 * channels);
            var samples = new float[total];
            for (int i = 0; i < total; i++)
            {
                float sum = 0;
                for (int c = 0; c < channels; c++) sum += BitConverter.ToInt16(wav, dataPos + (i * channels + c) * 2) / 32768f;
                samples[i] = sum / channels;
            }
            if (maxLen > 0 && total > maxLen * rate)
            {
                // With maxLen 0.5 at 44100 Hz, keep = 22050 and fade = min(11025, 5292) = 5292, so
                // the last 5292 samples ramp down linearly and the final one reaches 0.
                int keep = (int)(maxLen * rate), fade = Math.Min(keep / 2, (int)(0.12f * rate));
                var trimmed = new float[keep]; Array.Copy(samples, trimmed, keep);
                for (int i = 0; i < fade; i++) trimmed[keep - 1 - i] *= (float)i / fade;
                samples = trimmed;
            }
            return MakeClip(name, samples, rate);
        }

        static AudioClip MakeClip(string name, float[] samples, int rate)
        {
            int pos = 0;
            // Each reader callback copies the next block starting at the captured pos and
            // zero-fills whatever the samples can't cover. pos then advances, so successive calls
            // walk through the array once.
            var clip = AudioClip.Create(name, samples.Length, 1, rate, false, buffer =>
            {
                int n = Mathf.Min(buffer.Length, samples.Length - pos);
                if (n > 0) Array.Copy(samples, pos, buffer, 0, n);
                for (int i = Mathf.Max(n, 0); i < buffer.Length; i++) buffer[i] = 0;
                pos += Mathf.Max(n, 0);
            });
            return clip;
        }

        /// Decode via ImageConversion.LoadImage, looked up through reflection.
        internal static bool LoadImage(Texture2D tex, byte[] data)
        {
            // The MethodInfo is looked up once. If that overload isn't found, the method returns
            // false without touching the texture.
            if (_loadImage == null)
                _loadImage = typeof(ImageConversion).GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            // The third argument false is markNonReadable, so the texture stays readable after
            // decoding.
            return _loadImage != null && (bool)_loadImage.Invoke(null, new object[] { tex, data, false });
        }

        // ---------------------------------------------------------------- synthesis

        static void Normalize(float[] d, float peak)
        {
            // The 0.0001 floor keeps an all-zero buffer from dividing by zero. Otherwise k = peak
            // / max|v|, so a max of 2 with peak 0.95 scales everything by 0.475.
            float m = 0.0001f;
            foreach (var v in d) m = Mathf.Max(m, Mathf.Abs(v));
            float k = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }

        /// Short noise crack + a falling low sine + a long low-passed noise rumble.
        static AudioClip SynthBoom()
        {
            // Three seconds at 44100 Hz. The fixed seed makes the noise, and therefore the clip,
            // the same every run.
            int n = 44100 * 3;
            var d = new float[n];
            var rng = new System.Random(11);
            float lp = 0f, lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float noise = (float)rng.NextDouble() * 2f - 1f;
                // Two cascaded one-pole low-pass filters with coefficients 0.08 and 0.04.
                lp += (noise - lp) * 0.08f;
                lp2 += (lp - lp2) * 0.04f;            // low-passed noise → the boom body
                // The noise crack decays by e^-60t (about 5% left at 0.05 s). The sine phase
                // (55-25t)·t gives an instantaneous frequency of 55-50t Hz, falling under an e^-4t
                // envelope. The rumble fades slowest, at e^-1.3t.
                d[i] = noise * Mathf.Exp(-t * 60f) * 0.9f
                     + Mathf.Sin(2 * Mathf.PI * (55f - 25f * t) * t) * Mathf.Exp(-t * 4f) * 0.9f
                     + lp2 * 6f * Mathf.Exp(-t * 1.3f);
            }
            Normalize(d, 0.95f);
            return MakeClip("guns_boom", d, 44100);
        }

        static AudioClip SynthClick()
        {
            // 3675 samples is 1/12 of a second at 44100 Hz: a noise burst decaying at e^-300t plus
            // a 2400 Hz tone decaying at e^-120t.
            int n = 3675;
            var d = new float[n];
            var rng = new System.Random(4);
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                d[i] = ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-t * 300f)
                     + Mathf.Sin(2 * Mathf.PI * 2400f * t) * Mathf.Exp(-t * 120f) * 0.5f;
            }
            Normalize(d, 0.7f);
            return MakeClip("guns_click", d, 44100);
        }

        static AudioClip SynthWhoosh()
        {
            int n = 44100;
            var d = new float[n];
            var rng = new System.Random(8);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float noise = (float)rng.NextDouble() * 2f - 1f;
                // A one-pole low-pass with coefficient 0.25 dulls the white noise.
                lp += (noise - lp) * 0.25f;
                // Slow amplitude wobble between 0.6 and 1.0; the sine repeats about every 2992
                // samples, roughly 0.068 s.
                d[i] = lp * (0.8f + 0.2f * Mathf.Sin(i * 0.0021f));
            }
            Normalize(d, 0.6f);
            return MakeClip("guns_whoosh", d, 44100);
        }

        /// SFX bus taken from the audio sources of the game's own sound prefabs.
        internal static AudioMixerGroup SfxGroup
        {
            get
            {
                // No search runs before the scene's prefab registry exists. After one search, a
                // null result stays null.
                if (_sfxSearched || !ZNetScene.instance) return _sfxGroup;
                _sfxSearched = true;
                // Takes the mixer group of the first listed prefab whose AudioSource has one.
                foreach (var n in new[] { "sfx_wood_destroyed", "sfx_rock_hit", "sfx_build_hammer_wood", "sfx_arrow_hit" })
                {
                    var pf = ZNetScene.instance.GetPrefab(n);
                    var au = pf ? pf.GetComponentInChildren<AudioSource>(true) : null;
                    if (au && au.outputAudioMixerGroup) { _sfxGroup = au.outputAudioMixerGroup; break; }
                }
                return _sfxGroup;
            }
        }

        internal static AudioSource AddSource(GameObject go, AudioClip clip, bool loop, float minDist, float maxDist)
        {
            var a = go.AddComponent<AudioSource>();
            a.clip = clip; a.loop = loop;
            // Fully 3D sound, with volume falling linearly from minDist to silence at maxDist.
            a.spatialBlend = 1f; a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = minDist; a.maxDistance = maxDist;
            a.dopplerLevel = 0.3f;
            // Callers start playback explicitly.
            a.playOnAwake = false;
            if (SfxGroup) a.outputAudioMixerGroup = SfxGroup;
            return a;
        }

        /// Fire-and-forget sound at a point (own temporary GO so it outlives weapon deactivation).
        internal static AudioSource Play(AudioClip clip, Vector3 pos, Transform follow, float volume, float maxDist, float pitchJitter = 0.04f)
        {
            if (!clip) return null;
            var go = new GameObject("GunSfx");
            go.transform.position = pos;
            if (follow) go.transform.SetParent(follow, true);
            var a = AddSource(go, clip, false, 2f, maxDist);
            // Per-call volume is scaled by the configured master volume and clamped to 0..1.
            a.volume = Mathf.Clamp01(volume * Cfg.Volume.Value);
            a.pitch = 1f + UnityEngine.Random.Range(-pitchJitter, pitchJitter);
            a.Play();
            // Playback time stretches as pitch drops, so the lifetime is length/pitch plus 0.2 s.
            // A 1 s clip at pitch 0.96 lives about 1.24 s.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(a.pitch, 0.5f) + 0.2f);
            return a;
        }

        // ---------------------------------------------------------------- icons

        internal static Sprite Icon(string key, Func<GameObject> make, Vector3 euler, Color fallback)
        {
            Sprite s;
            if (Icons.TryGetValue(key, out s) && s) return s;
            // make() runs only on a cache miss, and the object it returns is always destroyed by
            // RenderIcon, so it must be a throwaway instance.
            s = RenderIcon(make(), euler) ?? FlatIcon(fallback);
            Icons[key] = s;
            return s;
        }

        static Sprite RenderIcon(GameObject model, Vector3 euler)
        {
            const int S = 128;
            GameObject camGo = null, lightGo = null;
            RenderTexture rt = null;
            try
            {
                // Placing the model 5000 units below the origin keeps it away from scene geometry
                // while it renders.
                var pos = new Vector3(0, -5000f, 0);
                model.transform.position = pos;
                model.transform.rotation = Quaternion.Euler(euler);
                Bounds b = new Bounds(pos, Vector3.zero);
                bool any = false;
                // Bounds are taken after rotation, so the framing matches the view angle.
                foreach (var r in model.GetComponentsInChildren<Renderer>()) { if (!any) b = r.bounds; else b.Encapsulate(r.bounds); any = true; }
                // layer 31 keeps the model visible to the icon camera only
                foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 31;

                camGo = new GameObject("GunIconCam");
                var cam = camGo.AddComponent<Camera>();
                // The camera is disabled so it renders only on the explicit Render call.
                cam.enabled = false;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0, 0, 0, 0);
                cam.cullingMask = 1 << 31; // layer 31 only
                cam.orthographic = true;
                // Half of the larger on-screen extent, plus an 8% margin. Extents (0.4, 0.1, 0.05)
                // give a size of 0.432.
                cam.orthographicSize = Mathf.Max(b.extents.x, b.extents.y) * 1.08f;
                // The camera sits on the -Z side, farther than the bounds' half-diagonal, looking
                // along +Z, and the far plane reaches past the whole model.
                cam.transform.position = b.center - Vector3.forward * (b.extents.magnitude + 1f);
                cam.nearClipPlane = 0.01f;
                cam.farClipPlane = b.extents.magnitude * 2f + 2f;
                lightGo = new GameObject("GunIconLight");
                var lt = lightGo.AddComponent<Light>();
                lt.type = LightType.Directional; lt.intensity = 1.4f; lt.cullingMask = 1 << 31;
                lightGo.transform.rotation = Quaternion.Euler(40, 30, 0);
                rt = RenderTexture.GetTemporary(S, S, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                var ambient = RenderSettings.ambientLight;
                // Scene ambient light is swapped for a fixed gray just for this render and then
                // restored.
                RenderSettings.ambientLight = new Color(.6f, .6f, .6f);
                cam.Render();
                RenderSettings.ambientLight = ambient;
                // ReadPixels reads from the active RenderTexture, so rt is activated briefly and
                // the previous target is put back.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var px = new Texture2D(S, S, TextureFormat.RGBA32, false);
                px.ReadPixels(new Rect(0, 0, S, S), 0, 0);
                px.Apply();
                RenderTexture.active = prev;
                int lit = 0;
                foreach (var c in px.GetPixels32()) if (c.a > 10) lit++;
                // Needs at least 120 of the 16384 pixels with alpha above 10. Otherwise the render
                // counts as empty and null makes Icon use FlatIcon.
                if (lit < 120) return null;
                return Sprite.Create(px, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f));
            }
            catch (Exception e)
            {
                GunsPlugin.Warn("Icon render failed: " + e.Message);
                return null;
            }
            finally
            {
                // Cleanup runs on every path, including early returns and exceptions, and the
                // model is always destroyed.
                if (rt) RenderTexture.ReleaseTemporary(rt);
                if (camGo) UnityEngine.Object.Destroy(camGo);
                if (lightGo) UnityEngine.Object.Destroy(lightGo);
                UnityEngine.Object.Destroy(model);
            }
        }

        static Sprite FlatIcon(Color c)
        {
            const int S = 64;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false);
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                    px[y * S + x] = (Mathf.Abs(y - 32) < 5 && x > 6 && x < 58) || (x > 18 && x < 26 && y > 14 && y < 32)
                        ? (Color32)c : new Color32(0, 0, 0, 0);
            t.SetPixels32(px); t.Apply();
            return Sprite.Create(t, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f));
        }
    }
}
