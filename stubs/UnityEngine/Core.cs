/*
 * Stand-in for the engine's maths, clock, physics and animator, not the engine: vectors do their
 * arithmetic, the clock is advanced by the caller that plays the engine's part, the physics has no
 * scene so nothing blocks a line, and the animator holds parameters, speed and the state of each
 * layer as the caller sets them, with no clips to play.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;

        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        /// <summary>
        /// The same direction with length 1, or zero for a vector too short to have one.
        /// </summary>
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : new Vector3();

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3})";
    }

    public struct Bounds
    {
        public Vector3 center;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    /// <summary>
    /// The engine advances both every frame; here the caller that plays the engine does.
    /// </summary>
    public static class Time
    {
        public static int frameCount { get; set; }

        public static float unscaledTime { get; set; }
    }

    public static class Physics
    {
        /// <summary>
        /// There is no scene geometry, so no line is ever blocked.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
    }

    /// <summary>
    /// A point collider: its bounds are centred on its transform, so they follow the object.
    /// </summary>
    public class Collider : Component
    {
        public bool enabled = true;

        public Bounds bounds => new Bounds { center = transform.position };
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<int, int> current = new Dictionary<int, int>(), next = new Dictionary<int, int>();

        public float speed = 1f;

        public bool isInitialized = true;

        /// <summary>
        /// The controller's layer names in order; the caller adds any beyond the base layer.
        /// </summary>
        public readonly List<string> layers = new List<string> { "Base Layer" };

        public int layerCount => layers.Count;

        public int GetLayerIndex(string layerName) => layers.IndexOf(layerName);

        public void SetFloat(string name, float value) => floats[name] = value;

        public float GetFloat(string name)
        {
            float value;
            return floats.TryGetValue(name, out value) ? value : 0f;
        }

        /// <summary>
        /// Puts the layer in the named state at once, ending any transition.
        /// </summary>
        public void Play(string stateName, int layer)
        {
            current[layer] = StringToHash(stateName);
            next.Remove(layer);
        }

        /// <summary>
        /// Starts a transition of the layer toward the named state; Play ends it.
        /// </summary>
        public void CrossFade(string stateName, int layer) => next[layer] = StringToHash(stateName);

        public bool IsInTransition(int layerIndex) => next.ContainsKey(layerIndex);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Info(current, layerIndex);

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => Info(next, layerIndex);

        private static AnimatorStateInfo Info(Dictionary<int, int> states, int layer)
        {
            int hash;
            states.TryGetValue(layer, out hash);
            return new AnimatorStateInfo { shortNameHash = hash };
        }

        public static int StringToHash(string name)
        {
            int hash = 17;
            foreach (char ch in name)
            {
                hash = hash * 31 + ch;
            }

            return hash;
        }
    }
}
