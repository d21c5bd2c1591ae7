/*
 * Builds short-lived shot sounds and effects out of GameObjects created at run time, each
 * destroyed on a fixed timer. Shot plays the fire sound and muzzle flash, and adds a tracer and
 * impact when asked; casings and backblast come from their own calls. Every particle effect comes
 * from NewSystem, which returns a stopped, non-looping system with no emission rate, so each
 * caller sets it up and then emits a fixed burst with Emit. Two static lists keep state between
 * calls: Voices caps the number of tracked shot sounds and Casings caps live casings at 40, and
 * both drop their oldest entry first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValhallaArsenal
{
    // Shot audio and particle effects: muzzle flash with light, tracer, impact spark
    // burst with dust, ejected casing, rocket backblast.
    internal static class GunFx
    {
        /// <summary>
        /// Casings in spawn order, oldest first; an entry whose 3-second timer already destroyed it
        /// stays in the list until it is trimmed from the front.
        /// </summary>
        static readonly List<GameObject> Casings = new List<GameObject>();
        /// <summary>
        /// Tracked non-launcher shot sources, oldest first; destroyed sources are pruned on every
        /// add.
        /// </summary>
        static readonly List<AudioSource> Voices = new List<AudioSource>();

        // Only a few recent shot voices play at once so automatic fire cannot
        // swamp the mix.
        internal static void FireSound(GunDef g, Vector3 at, Transform follow)
        {
            // The int overload of Random.Range excludes its maximum, so any index from 0 to
            // Length-1 can be picked; FireSounds must not be empty.
            var clip = g.FireSounds[Random.Range(0, g.FireSounds.Length)];
            // Launchers get the whole clip and 260 instead of 190; other guns pass ShotLength to
            // Clip.
            var src = GunAssets.Play(g.IsLauncher ? GunAssets.Clip(clip) : GunAssets.Clip(clip, Cfg.ShotLength.Value),
                at, follow, 1f, g.IsLauncher ? 260f : 190f, 0.04f);
            // Launcher sounds and failed plays are never tracked, so the voice cap neither counts
            // them nor stops them.
            if (!src || g.IsLauncher) return;
            Voices.RemoveAll(v => !v);
            Voices.Add(src);
            // Stops the oldest voices until the cap holds, e.g. with a cap of 4 a fifth shot stops
            // the first one; a cap of 0 stops the new sound at once.
            while (Voices.Count > Cfg.MaxShotVoices.Value)
            {
                var old = Voices[0];
                Voices.RemoveAt(0);
                if (old) old.Stop();
            }
        }

        // Everything a shot produces, locally and for other players near the shooter.
        internal static void Shot(GunDef g, Vector3 muzzle, Quaternion gunRot, Vector3 end, bool hit, Vector3 normal, bool tracer)
        {
            FireSound(g, muzzle, null);
            // The 1.8 launcher scale enlarges both the light range and the flash particle size.
            MuzzleFlash(muzzle, gunRot * Vector3.forward, g.IsLauncher ? 1.8f : 1f);
            if (tracer) Tracer(muzzle, end);
            if (hit) Impact(end, normal);
        }

        internal static void MuzzleFlash(Vector3 at, Vector3 dir, float size)
        {
            var host = new GameObject("MuzzleFlash");
            // Shifted 3 cm along the barrel direction so the flash sits just ahead of the muzzle.
            host.transform.position = at + dir * 0.03f;

            var light = host.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.75f, 0.4f);
            // Range is 6 m at size 1 and 10.8 m for a launcher.
            light.range = 6f * size;
            light.intensity = 4f;
            light.shadows = LightShadows.None;

            // The particles are a child of the host, so the 0.06 s destroy removes light and
            // particles together, just after the 0.05 s particle lifetime.
            var ps = NewSystem(host.transform, "Flash", true);
            var main = ps.main;
            main.startLifetime = 0.05f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f * size, 0.3f * size);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.9f, 0.6f), new Color(1f, 0.55f, 0.15f));
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 14f;
            shape.radius = 0.01f;
            // Rotates only the child so its cone points along dir; the host keeps the default
            // rotation.
            ps.transform.rotation = Quaternion.LookRotation(dir);
            ps.Play();
            // The emission rate is zero, so these 7 particles are the whole flash.
            ps.Emit(7);
            Object.Destroy(host, 0.06f);
        }

        static void Tracer(Vector3 a, Vector3 b)
        {
            var host = new GameObject("Tracer");
            var line = host.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            var seg = b - a;
            var len = seg.magnitude;
            // Start past the muzzle so it does not blind the shooter, and keep it short.
            var start = a + seg * Random.Range(0.05f, 0.25f);
            // A zero-length segment normalizes to zero, giving a zero-length line.
            var end = start + seg.normalized * Mathf.Min(len * 0.7f, 18f);
            line.SetPosition(0, start);
            line.SetPosition(1, end);
            line.startWidth = 0.025f;
            line.endWidth = 0.012f;
            line.material = GunAssets.ParticleMaterial(true);
            line.startColor = new Color(1f, 0.85f, 0.45f, 0.9f);
            line.endColor = new Color(1f, 0.6f, 0.2f, 0.4f);
            line.shadowCastingMode = ShadowCastingMode.Off;
            Object.Destroy(host, 0.05f);
        }

        internal static void Impact(Vector3 at, Vector3 normal)
        {
            var host = new GameObject("BulletImpact");
            // Lifted 2 cm off the surface and turned to face along the normal; the child systems
            // keep identity local transforms, so their cones open outward from the surface.
            host.transform.position = at + normal * 0.02f;
            host.transform.rotation = Quaternion.LookRotation(normal);

            var sparks = NewSystem(host.transform, "Sparks", true);
            var main = sparks.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 7f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.5f), new Color(1f, 0.5f, 0.15f));
            // Full gravity makes the sparks fall in arcs.
            main.gravityModifier = 1f;
            var shape = sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 35f;
            shape.radius = 0.01f;
            var rend = sparks.GetComponent<ParticleSystemRenderer>();
            // Stretch mode draws each spark as a streak along its velocity, scaled by 0.04.
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.04f;
            sparks.Play();
            sparks.Emit(10);

            // Non-additive material, unlike the sparks, so the dust darkens instead of glowing.
            var dust = NewSystem(host.transform, "Dust", false);
            var dmain = dust.main;
            dmain.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            dmain.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.5f);
            dmain.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            dmain.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.4f, 0.33f, 0.6f), new Color(0.3f, 0.28f, 0.25f, 0.5f));
            var dshape = dust.shape;
            dshape.shapeType = ParticleSystemShapeType.Cone;
            dshape.angle = 25f;
            dshape.radius = 0.02f;
            var fade = dust.colorOverLifetime;
            fade.enabled = true;
            var grad = new Gradient();
            // Alpha falls from 0.8 to 0 over each particle's life and multiplies the start color's
            // alpha.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0.8f, 0), new GradientAlphaKey(0f, 1) });
            fade.color = grad;
            dust.Play();
            dust.Emit(4);

            // 1.5 s outlasts the longest dust lifetime of 1.1 s.
            Object.Destroy(host, 1.5f);
        }

        internal static void Casing(Vector3 at, Quaternion gunRot)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = "GunCasing";
            // The primitive's own collider is removed; the BoxCollider of size (1,2,1) matches the
            // cylinder's unscaled 1×2×1 extents.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.position = at;
            // The 90° roll about the gun's forward axis turns the cylinder's long Y axis onto the
            // gun's sideways axis.
            go.transform.rotation = gunRot * Quaternion.Euler(0f, 0f, 90f);
            // About 1.1 cm wide and 4 cm long once the 2-unit cylinder height is scaled.
            go.transform.localScale = new Vector3(0.011f, 0.02f, 0.011f);
            go.GetComponent<Renderer>().sharedMaterial = GunAssets.Brass;

            var col = go.AddComponent<BoxCollider>();
            col.size = new Vector3(1, 2, 1);
            // NameToLayer returns -1 when the layer doesn't exist, and the casing then keeps its
            // default layer.
            var itemLayer = LayerMask.NameToLayer("item");
            if (itemLayer >= 0) go.layer = itemLayer;

            var rb = go.AddComponent<Rigidbody>();
            rb.mass = 0.01f;
            // In gun space: 1.4–2.4 sideways on +x, 1–1.8 upward, and −0.6 to 0.2 along the
            // barrel, turned into world space by gunRot.
            rb.linearVelocity = gunRot * new Vector3(Random.Range(1.4f, 2.4f), Random.Range(1f, 1.8f), Random.Range(-0.6f, 0.2f));
            rb.angularVelocity = Random.insideUnitSphere * 25f;

            Object.Destroy(go, 3f);
            Casings.Add(go);
            // Caps the list at 40: the 41st casing destroys the oldest one still alive.
            while (Casings.Count > 40)
            {
                var old = Casings[0];
                Casings.RemoveAt(0);
                if (old) Object.Destroy(old);
            }
        }

        internal static void Backblast(Vector3 at, Vector3 back)
        {
            var host = new GameObject("Backblast");
            host.transform.position = at;
            // Directional burst, NOT a ground-following smoke column.
            host.transform.rotation = Quaternion.LookRotation(back);
            // The host faces along back, so the smoke cone fires backward.
            var smoke = NewSystem(host.transform, "Smoke", false);
            var main = smoke.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.6f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.72f, 0.68f, 0.7f), new Color(0.5f, 0.48f, 0.45f, 0.6f));
            var shape = smoke.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 18f;
            shape.radius = 0.05f;
            // Limit speed so the burst slows down and billows.
            var limit = smoke.limitVelocityOverLifetime;
            limit.enabled = true;
            // Speeds above 0.6 are damped toward it, so the 3–9 start speeds bleed off and the
            // cloud spreads out.
            limit.limit = 0.6f;
            limit.dampen = 0.2f;
            var size = smoke.sizeOverLifetime;
            size.enabled = true;
            // Size multiplier grows linearly from 0.6 to 2.4, so a 1 m puff ends at 2.4 m.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.6f, 1, 2.4f));
            var fade = smoke.colorOverLifetime;
            fade.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0.85f, 0), new GradientAlphaKey(0f, 1) });
            fade.color = grad;
            smoke.Play();
            smoke.Emit(26);
            // 3.5 s outlasts the longest 3 s smoke lifetime.
            Object.Destroy(host, 3.5f);
        }

        internal static ParticleSystem NewSystem(Transform parent, string name, bool additive)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before setup because a particle system only accepts a new
            // duration while stopped.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.2f;
            // World space so particles left behind stay where the shot happened.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            // A zero rate means particles come only from the callers' Emit bursts.
            emission.rateOverTime = 0f;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = GunAssets.ParticleMaterial(additive);
            rend.shadowCastingMode = ShadowCastingMode.Off;
            return ps;
        }
    }
}
