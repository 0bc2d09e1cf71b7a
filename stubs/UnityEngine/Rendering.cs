// Stand-in for the engine's rendering, effects, audio and curve types (UnityEngine); not the real
// engine. Each keeps the state the scripts set so it can be read back; nothing is drawn or heard.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            foreach (KeyValuePair<string, float> kv in source.m_floats) m_floats[kv.Key] = kv.Value;
        }

        public void SetFloat(string property, float value) => m_floats[property] = value;
        public float GetFloat(string property) => m_floats.TryGetValue(property, out float v) ? v : 0f;
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private bool m_instanced;

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set
            {
                m_materials = (Material[])value.Clone();
                m_instanced = false;
            }
        }

        /// <summary>The first read copies the shared materials into instances of this renderer.</summary>
        public Material[] materials
        {
            get
            {
                if (!m_instanced)
                {
                    // The copies keep the shared material's name; the engine's instances get "
                    // (Instance)" added to it.
                    for (int i = 0; i < m_materials.Length; i++) m_materials[i] = new Material(m_materials[i]);
                    m_instanced = true;
                }
                return (Material[])m_materials.Clone();
            }
        }
    }

    public class ParticleSystem : Component
    {
        private float m_rate = 10f;

        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public EmissionModule emission => new EmissionModule(this);

        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) { m_system = system; }

            /// <summary>Writes through to the system, like the engine's module handles.</summary>
            public MinMaxCurve rateOverTime
            {
                get => new MinMaxCurve(m_system.m_rate);
                set => m_system.m_rate = value.constant;
            }
        }

        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
        }
    }

    public class AudioSource : Behaviour
    {
        public bool loop;
        /// <summary>
        /// Not clamped here; the engine keeps volume within 0 to 1.
        /// </summary>
        public float volume = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Starts even when the source is disabled; the engine refuses to play a disabled
        /// AudioSource.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class AnimationCurve
    {
        private readonly float[] m_times;
        private readonly float[] m_values;

        private AnimationCurve(float[] times, float[] values)
        {
            m_times = times;
            m_values = values;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new[] { timeStart, timeEnd }, new[] { valueStart, valueEnd });

        /// <summary>Linear between keys, held at the first and last values outside them.</summary>
        public float Evaluate(float time)
        {
            if (time <= m_times[0]) return m_values[0];
            for (int i = 1; i < m_times.Length; i++)
            {
                if (time <= m_times[i])
                {
                    float t = (time - m_times[i - 1]) / (m_times[i] - m_times[i - 1]);
                    return m_values[i - 1] + (m_values[i] - m_values[i - 1]) * t;
                }
            }
            return m_values[m_values.Length - 1];
        }
    }

    public static class LayerMask
    {
        private static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "NoCol" };

        /// <summary>A fixed table of layer names; an unknown name gives -1.</summary>
        public static int NameToLayer(string layerName) => layerName == "" ? -1 : System.Array.IndexOf(s_layers, layerName);
    }
}
