// A plain stand-in for the Unity engine's particle systems: the modules keep what is set, Emit
// counts particles, nothing is simulated or drawn.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemCollisionType { Planes, World }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    public class AnimationCurve
    {
        public (float Time, float Value)[] keys { get; private set; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve { keys = new[] { (t0, v0), (t1, v1) } };
        /// <summary>
        /// Gives the same straight line as Linear, unlike Unity, where EaseInOut eases with flat
        /// tangents at both ends.
        /// </summary>
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => Linear(t0, v0, t1, v1);
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient { gradient = g };
        }

        public class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public float duration = 5f, gravityModifier;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation;
            public MinMaxGradient startColor;
        }

        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance;
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f;
            public Vector3 rotation;
        }

        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class LimitVelocityOverLifetimeModule { public bool enabled; public MinMaxCurve limit; public float dampen; }

        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z;
        }

        public class CollisionModule
        {
            public bool enabled;
            public ParticleSystemCollisionType type;
            public MinMaxCurve bounce, dampen, lifetimeLoss;
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public CollisionModule collision { get; } = new CollisionModule();

        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        internal override void OnAttached()
        {
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
            isPlaying = main.playOnAwake;
        }

        public void Play() => isPlaying = true;

        /// <summary>
        /// withChildren is ignored, so child systems keep playing.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            isPlaying = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }

        /// <summary>
        /// The count only grows until a clear, because particles never expire and no particle cap
        /// applies, unlike Unity, which limits particles by maxParticles and lifetime.
        /// </summary>
        public void Emit(int count) => particleCount += count;
    }
}
