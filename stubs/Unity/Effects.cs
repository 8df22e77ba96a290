// Stand-in for Unity's particle systems (the colour modules), gradients, lights, audio sources and the TextMesh Pro
// UI text: plain data that the game sets and the plug-in recolours.
using System;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor,
    }

    [Serializable]
    public struct GradientColorKey(Color color, float time)
    {
        public Color color = color;
        public float time = time;
    }

    [Serializable]
    public struct GradientAlphaKey(float alpha, float time)
    {
        public float alpha = alpha;
        public float time = time;
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] _colorKeys = [];
        private GradientAlphaKey[] _alphaKeys = [];

        public GradientColorKey[] colorKeys => (GradientColorKey[])_colorKeys.Clone();

        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])_alphaKeys.Clone();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = (GradientColorKey[])colorKeys.Clone();
            _alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    /// <summary>The modules are views onto the system's own data, so a module copied to a local writes through.</summary>
    public class ParticleSystem : Component
    {
        [SerializeField] internal MinMaxGradient startColor;
        [SerializeField] internal bool lifetimeEnabled;
        [SerializeField] internal MinMaxGradient lifetimeColor;
        [SerializeField] internal MinMaxGradient speedColor;
        [SerializeField] internal MinMaxGradient trailLifetimeColor;
        [SerializeField] internal MinMaxGradient trailColor;

        public MainModule main => new(this);

        public ColorOverLifetimeModule colorOverLifetime => new(this);

        public ColorBySpeedModule colorBySpeed => new(this);

        public TrailModule trails => new(this);

        public struct MainModule(ParticleSystem system)
        {
            public MinMaxGradient startColor
            {
                get => system.startColor;
                set => system.startColor = value;
            }
        }

        public struct ColorOverLifetimeModule(ParticleSystem system)
        {
            /// <summary>
            /// This is read-only in this stub, unlike Unity, where enabled can also be set to turn
            /// the module on or off. Here it only reports the lifetimeEnabled field that the scene
            /// setup writes directly.
            /// </summary>
            public bool enabled => system.lifetimeEnabled;

            public MinMaxGradient color
            {
                get => system.lifetimeColor;
                set => system.lifetimeColor = value;
            }
        }

        public struct ColorBySpeedModule(ParticleSystem system)
        {
            /// <summary>Off: the game's explosion here does not colour its particles by speed.</summary>
            public bool enabled => false;

            public MinMaxGradient color
            {
                get => system.speedColor;
                set => system.speedColor = value;
            }
        }

        public struct TrailModule(ParticleSystem system)
        {
            /// <summary>Off: the game's explosion here has no trails.</summary>
            public bool enabled => false;

            public MinMaxGradient colorOverLifetime
            {
                get => system.trailLifetimeColor;
                set => system.trailLifetimeColor = value;
            }

            public MinMaxGradient colorOverTrail
            {
                get => system.trailColor;
                set => system.trailColor = value;
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradientMin;
            public Gradient gradientMax;

            public MinMaxGradient(Color color) : this(color, color) => mode = ParticleSystemGradientMode.Color;

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this(gradient, gradient) => mode = ParticleSystemGradientMode.Gradient;

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            /// <summary>
            /// Both color and gradient are read-only in this stub. In Unity they can also be set,
            /// and then they write colorMax and gradientMax.
            /// </summary>
            public Color color => colorMax;

            public Gradient gradient => gradientMax;
        }
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
    }
}
