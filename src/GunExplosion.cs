/*
 * Resolves a grenade blast in two halves. Detonate applies damage and physics push where it is
 * called, then passes the point to GunNet.SendBoom, while Visual builds the local effect at a
 * given point. Damage scans an overlap sphere of the configured radius and hits each destructible
 * once. Each hit is scaled by a distance falloff and halved when occluded, then a wider sphere
 * launches loose rigidbodies. Visual reuses a vanilla effect prefab, searched for once and cached
 * in the two static fields, and adds its own light, four particle bursts and a sound on a
 * temporary object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValhallaArsenal
{
    /// <summary>Grenade explosion: blast damage to every destructible in range through IDestructible.Damage, a push on loose rigidbodies,
    /// and the local visual, which reuses a vanilla explosion prefab where one is found.</summary>
    internal static class GunExplosion
    {
        /// <summary>
        /// Holds the chosen effect prefab, or null when nothing matched; with _searched set, a null
        /// result is kept too and the search is not repeated.
        /// </summary>
        private static GameObject _vanilla;
        private static bool _searched;

        /// <summary>
        /// Damage is resolved before the boom is sent; attacker may be null, and then hits carry no
        /// attacker.
        /// </summary>
        internal static void Detonate(Vector3 point, Player attacker)
        {
            ApplyDamage(point, attacker);
            GunNet.SendBoom(point);
        }

        private static void ApplyDamage(Vector3 point, Player attacker)
        {
            // Values are read from config on every call, so a changed setting applies to the next
            // blast.
            float r = Cfg.BlastRadius.Value, dmg = Cfg.BlastDamage.Value, chop = Cfg.BlastChop.Value;
            // Only terrain and static_solid block the occlusion ray, while the overlap below uses
            // ~0, every layer.
            int mask = LayerMask.GetMask("terrain", "static_solid");
            // A destructible with several colliders is returned once per collider; keying on its
            // component damages it once per blast, through the first collider found.
            var done = new HashSet<Component>();
            foreach (var col in Physics.OverlapSphere(point, r, ~0, QueryTriggerInteraction.Ignore))
            {
                if (!col) continue;
                // Searching parents lets a child collider reach the IDestructible on its root;
                // colliders with none give null and are skipped at the next check.
                var dst = col.GetComponentInParent<IDestructible>();
                var comp = dst as Component;
                if (comp == null || !done.Add(comp)) continue;
                Vector3 closest;
                // Collider.ClosestPoint does not support concave mesh colliders, so those use
                // their axis-aligned bounds, which can place the hit point in empty space near the
                // mesh.
                if (col is MeshCollider mc && !mc.convex) closest = col.bounds.ClosestPoint(point);
                else closest = col.ClosestPoint(point);
                float d = Vector3.Distance(point, closest);
                // Falloff curve: f is 1 at distance 0 and clamps to 0 at or beyond r; e.g. r 10, d
                // 5 gives 0.5^1.4 ≈ 0.379, so f ≈ 0.62.
                float f = Mathf.Clamp01(1f - Mathf.Pow(d / r, 1.4f));
                if (f <= 0f) continue;
                // Occlusion: terrain or static geometry between the blast and the target halves the damage.
                var to = closest - point;
                // Targets within 0.3 of the blast are never occluded; the ray stops 0.2 short of
                // the hit point so a target on those layers does not block itself.
                if (to.magnitude > 0.3f && Physics.Raycast(point, to.normalized, to.magnitude - 0.2f, mask, QueryTriggerInteraction.Ignore)) f *= 0.5f;
                var hit = new HitData();
                // BlastDamage splits 45% blunt, 35% pierce and 20% fire, all times f; dmg 100 at f
                // 0.62 gives about 27.9, 21.7 and 12.4.
                hit.m_damage.m_blunt = dmg * 0.45f * f;
                hit.m_damage.m_pierce = dmg * 0.35f * f;
                hit.m_damage.m_fire = dmg * 0.2f * f;
                // Chop and pickaxe each take the whole BlastChop times f rather than a share of
                // it.
                hit.m_damage.m_chop = chop * f;
                hit.m_damage.m_pickaxe = chop * f;
                hit.m_point = closest;
                // When the hit point coincides with the blast, as inside a collider, direction
                // falls back to up instead of normalising a zero vector.
                hit.m_dir = to.sqrMagnitude > 0.001f ? to.normalized : Vector3.up;
                // Push follows the same falloff, e.g. 80 × 0.62 ≈ 50 at half radius.
                hit.m_pushForce = 80f * f;
                hit.m_staggerMultiplier = 3f;
                hit.m_toolTier = 4;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_ranged = true;
                hit.m_ignorePVP = Cfg.IgnorePvP.Value;
                // Unity's bool check also treats a destroyed Player as absent, leaving the hit
                // without an attacker.
                if (attacker) hit.SetAttacker(attacker);
                // An exception from one target is logged and the loop continues, so the remaining
                // destructibles are still damaged.
                try { dst.Damage(hit); } catch (System.Exception e) { GunsPlugin.Warn("Blast damage on " + comp.name + ": " + e.Message); }
            }
            // Loose debris launch — non-kinematic rigidbodies that are not characters.
            foreach (var col in Physics.OverlapSphere(point, r * 1.2f, ~0, QueryTriggerInteraction.Ignore))
            {
                // This sphere is 1.2 times the damage radius, so debris just outside damage range
                // still moves.
                var rb = col ? col.attachedRigidbody : null;
                // Kinematic bodies ignore forces, and bodies carrying a Character are left to the
                // push force in their HitData.
                if (!rb || rb.isKinematic || rb.GetComponent<Character>()) continue;
                // Multiplying by mass gives light and heavy bodies about the same velocity change;
                // Unity scales the force down with distance to the 1.2r edge, and the 0.6 upward
                // modifier lifts pieces as well as throwing them out.
                rb.AddExplosionForce(12f * rb.mass, point, r * 1.2f, 0.6f, ForceMode.Impulse);
            }
        }

        private static GameObject VanillaFx()
        {
            // While ZNetScene is absent this returns without marking the search done, so a later
            // call can still search.
            if (_searched || !ZNetScene.instance) return _vanilla;
            _searched = true;
            string want = "";
            if (want.Length > 0)
            {
                _vanilla = ZNetScene.instance.GetPrefab(want);
                if (!_vanilla) GunsPlugin.Warn("VanillaEffectPrefab '" + want + "' not found");
                if (_vanilla && _vanilla.GetComponent<ZNetView>()) _vanilla = null;   // never let a networked prefab through
                if (_vanilla) return _vanilla;
            }
            string[] prefer = { "fx_siegebomb_explosion", "fx_fireball_staff_explosion", "fx_goblinking_meteor_hit", "fx_Fader_Meteor_Hit",
                                 "fx_DvergerMage_Fire_hit", "fx_fireball_explosion" };
            var names = new List<string>();
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                if (!p) continue;
                // Only prefabs without ZNetView qualify, so the local Instantiate in Visual
                // creates no networked object.
                if (p.GetComponent<ZNetView>()) continue;   // local-only VFX; skip networked prefabs
                string n = p.name.ToLowerInvariant();
                // Names are compared lowercase: an fx_ or vfx_ prefix plus a hint of an explosion,
                // meteor hit or bomb.
                if ((n.StartsWith("fx_") || n.StartsWith("vfx_")) && (n.Contains("explo") || n.Contains("meteor_hit") || n.Contains("bomb")))
                    names.Add(p.name);
            }
            GunsPlugin.Log("Vanilla explosion candidates: " + string.Join(", ", names));
            // The prefer list is tried in order, and the first case-insensitive exact match wins,
            // so its order is the priority.
            foreach (var preferred in prefer)
            {
                string found = names.Find(s => s.Equals(preferred, System.StringComparison.OrdinalIgnoreCase));
                if (found != null) { _vanilla = ZNetScene.instance.GetPrefab(found); break; }
            }
            // Fallback is the first candidate containing "explo" in m_prefabs order; with none,
            // _vanilla stays null and Visual shows only its own effects.
            if (!_vanilla)
            {
                string any = names.Find(s => s.ToLowerInvariant().Contains("explo"));
                if (any != null) _vanilla = ZNetScene.instance.GetPrefab(any);
            }
            if (_vanilla) GunsPlugin.Log("Using vanilla explosion effect " + _vanilla.name);
            return _vanilla;
        }

        /// <summary>Visual only — effects, flash, sound and camera shake at the blast point.</summary>
        internal static void Visual(Vector3 point)
        {
            var vanilla = VanillaFx();
            // The vanilla instance has its own 12 s lifetime, separate from the 9 s object built
            // below.
            if (vanilla) Object.Destroy(Object.Instantiate(vanilla, point, Quaternion.identity), 12f);
            // The boom (fire/smoke/sparks/dust) with a fast fading flash.
            var go = new GameObject("FPVExplosion");
            go.transform.position = point;
            // Flash — a bright point light that decays quickly, with a PerlinNoise flicker for the first 1.5 s
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.65f, 0.3f);
            light.range = 26f;
            light.intensity = 9f;
            light.shadows = LightShadows.None;
            // FlashFade overwrites intensity from its first Update, so the 9 set above is only the
            // starting peak it decays from.
            go.AddComponent<FlashFade>();
            // Every emitter is a child of go and dies with it at 9 s; the longest-lived particles,
            // smoke at up to 6 s, finish before that.
            Fireball(go.transform);
            Smoke(go.transform);
            Sparks(go.transform);
            Dust(go.transform);
            var s = GunAssets.AddSource(go, GunAssets.Boom, false, 8f, 260f);
            s.volume = 1f;
            // With Doppler at zero, a moving listener hears the boom at its normal pitch.
            s.dopplerLevel = 0f;
            s.Play();
            if (GameCamera.instance) GameCamera.instance.AddShake(point, 45f, 5f, false);
            Object.Destroy(go, 9f);
        }

        // A minimal particle-emitter helper: simulation in world space, not emitting by itself, additive or alpha-blend.
        private static ParticleSystem NewSystem(Transform parent, string name, bool additive)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Unity does not allow changing main.duration while a system plays, and callers set it
            // afterwards, so the system is stopped and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            // With rate zero, particles appear only from each caller's Emit burst.
            emission.rateOverTime = 0f;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = GunAssets.ParticleMaterial(additive);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return ps;
        }

        private static Gradient Fade(Color start, Color end, float peakAlpha)
        {
            var g = new Gradient();
            // Alpha holds peakAlpha at birth, falls to 70% of it at 40% of lifetime and reaches 0
            // at death; peak 0.9 gives 0.9, 0.63, 0.
            g.SetKeys(
                new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(peakAlpha, 0f), new GradientAlphaKey(peakAlpha * 0.7f, 0.4f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        private class FlashFade : MonoBehaviour
        {
            /// <summary>
            /// _t counts seconds since the component was added.
            /// </summary>
            private Light _l; private float _t;
            private void Awake() { _l = GetComponent<Light>(); }
            private void Update()
            {
                _t += Time.deltaTime;
                // A 9·e^(−6t) decay plus, before 1.5 s, a Perlin flicker of up to 1.2 shrinking
                // linearly to zero; at t 0.5 the decay term is about 0.45 and the flicker term is
                // 1.2 × noise.
                if (_l) _l.intensity = 9f * Mathf.Exp(-_t * 6f) + (_t < 1.5f ? 1.2f * Mathf.PerlinNoise(_t * 12f, 0f) * (1.5f - _t) : 0f);
            }
        }

        private static void Fireball(Transform parent)
        {
            var ps = NewSystem(parent, "Fire", true);
            var main = ps.main;
            main.duration = 0.3f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 11f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.5f, 3.6f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.45f), new Color(1f, 0.45f, 0.1f));
            main.gravityModifier = -0.15f;      // slight buoyancy upward
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.4f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(new Color(1f, 0.8f, 0.4f), new Color(0.6f, 0.12f, 0.02f), 1f);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // The multiplier on start size runs from 0.6 at birth to 1.6 at death, eased at both
            // ends.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.6f));
            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            // Speed above 2 is damped by 25% per step, so the 3–11 burst quickly settles into a
            // slow ball.
            limit.limit = 2f;
            limit.dampen = 0.25f;
            ps.Play();
            // Play then a single Emit sends the whole fireball as one burst.
            ps.Emit(45);
        }

        private static void Smoke(Transform parent)
        {
            var ps = NewSystem(parent, "Smoke", false);
            var main = ps.main;
            main.duration = 0.5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 6f);
            main.startSize = new ParticleSystem.MinMaxCurve(2f, 4.5f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.12f, 0.11f, 0.1f, 0.85f), new Color(0.3f, 0.28f, 0.26f, 0.75f));
            main.gravityModifier = -0.05f;
            // A random angle over the full circle keeps the puffs from looking identical.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.8f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Colour over lifetime multiplies the start colour, so white keys keep the grey tint
            // and only fade alpha; 0.85 × 0.9 starts at about 0.77.
            col.color = Fade(Color.white, Color.white, 0.9f);
            var size = ps.sizeOverLifetime;            // grow over lifetime
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 2.6f));
            var limit = ps.limitVelocityOverLifetime;  // puffs decelerate
            limit.enabled = true;
            limit.limit = 1.2f;
            limit.dampen = 0.15f;
            var vel = ps.velocityOverLifetime;         // drift upward in world space
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // With zero x and z, the added drift is purely vertical.
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            ps.Play();
            ps.Emit(34);
        }

        private static void Sparks(Transform parent)
        {
            var ps = NewSystem(parent, "Sparks", true);
            var main = ps.main;
            main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(12f, 32f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.9f, 0.6f), new Color(1f, 0.55f, 0.2f));
            main.gravityModifier = 1.2f;                // arc downward
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.2f;
            var ren = ps.GetComponent<ParticleSystemRenderer>();
            // Stretch mode draws sparks as streaks whose length grows with speed through
            // velocityScale.
            ren.renderMode = ParticleSystemRenderMode.Stretch;
            ren.velocityScale = 0.06f;
            ren.lengthScale = 1f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(Color.white, new Color(1f, 0.3f, 0.05f), 1f);
            var coll = ps.collision;                    // sparks bounce off the world (world collision)
            coll.enabled = true;
            coll.type = ParticleSystemCollisionType.World;
            coll.bounce = 0.3f;
            coll.dampen = 0.4f;
            // Each collision removes 30% of a spark's lifetime, so a spark dies by its fourth
            // collision.
            coll.lifetimeLoss = 0.3f;
            ps.Play();
            ps.Emit(90);
        }

        private static void Dust(Transform parent)
        {
            var ps = NewSystem(parent, "Dust", false);
            var main = ps.main;
            main.duration = 0.3f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 12f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.42f, 0.36f, 0.28f, 0.7f), new Color(0.3f, 0.26f, 0.2f, 0.6f));
            var shape = ps.shape;
            // A circle shape emits outward within its plane, so dust is thrown sideways at 6–12
            // along the ground.
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.5f;
            shape.rotation = new Vector3(90f, 0f, 0f);  // ring around the vertical axis
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(Color.white, Color.white, 0.8f);
            var limit = ps.limitVelocityOverLifetime;   // dust slows down quickly
            limit.enabled = true;
            // The low limit means the outward burst drops to crawling dust within moments.
            limit.limit = 0.5f;
            limit.dampen = 0.3f;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Dust grows from 0.8 to 2 times its start size as it spreads.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.8f, 1f, 2f));
            ps.Play();
            ps.Emit(28);
        }
    }
}
