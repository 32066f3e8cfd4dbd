// Stand-in for the Unity engine (UnityEngine, UnityEngine.AI, UnityEngine.Audio, UnityEngine.InputSystem):
// objects and components, the transform hierarchy, the frame with Time and coroutines, physics casts over
// axis-aligned box colliders, the animator's rest pose, audio sources that record their one-shots, controllers
// and the keyboard and mouse. Plain: enough of the engine for the plug-in to run. Engine is the host's part:
// it steps frames and changes scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public virtual string name { get; set; }
        public HideFlags hideFlags;

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject go)
                go.kept = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new();
        internal readonly List<Component> components = new();
        internal bool kept;
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            live.Add(this);
        }

        public Transform transform { get; }

        // A MonoBehaviour gets its Awake as soon as it is added.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour)
                Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public bool enabled = true;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    }

    // Position and rotation only: the models here have no scale.
    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
    }

    public class MonoBehaviour : Component
    {
        // Runs the routine to its first yield at once, then on from frame to frame.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                Engine.routines.Add(routine);
        }
    }

    public sealed class WaitUntil
    {
        internal readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        internal static int frameCount;
    }

    // The host's part of the engine: one call steps a frame as the engine's player loop does.
    public static class Engine
    {
        internal static readonly List<IEnumerator> routines = new();
        // What the stand-ins carry out at the start of the next frame, such as a network call.
        internal static readonly List<Action> nextFrame = new();

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Action[] due = nextFrame.ToArray();
            nextFrame.Clear();
            foreach (Action action in due)
                action();
            foreach (MonoBehaviour behaviour in Live<MonoBehaviour>())
                Send(behaviour, "Update");
            foreach (IEnumerator routine in routines.ToArray())
                if (!(routine.Current is WaitUntil wait && !wait.predicate()) && !routine.MoveNext())
                    routines.Remove(routine);
            foreach (Animator animator in Live<Animator>())
                animator.WriteRestPose();
            foreach (MonoBehaviour behaviour in Live<MonoBehaviour>())
                Send(behaviour, "LateUpdate");
        }

        // A new scene: every object not kept with DontDestroyOnLoad is gone.
        public static void NewScene() => GameObject.live.RemoveAll(go => !go.kept);

        internal static List<T> Live<T>() => GameObject.live.SelectMany(go => go.components.OfType<T>()).ToList();

        // Calls the message through the declared method, so that patches on it run.
        internal static void Send(Component component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    // An axis-aligned box of the given size around the object's position plus center.
    public class Collider : Component
    {
        public bool isTrigger;
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public static class Physics
    {
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction)
                .OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        // Sweeps a sphere (a ray at radius 0) against each box grown by the radius. A sphere that already
        // overlaps a box at its start hits it at distance 0 with point zero, as the engine reports it; a ray
        // that starts inside a box does not hit it.
        private static IEnumerable<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction query)
        {
            Vector3 dir = direction.normalized;
            foreach (Collider box in Engine.Live<Collider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0 || (box.isTrigger && query == QueryTriggerInteraction.Ignore))
                    continue;
                Vector3 min = box.transform.position + box.center - box.size / 2f, max = min + box.size;
                float enter = 0f, exit = maxDistance;
                bool inside = true;
                for (int axis = 0; axis < 3; axis++)
                {
                    float o = origin[axis], d = dir[axis], lo = min[axis] - radius, hi = max[axis] + radius;
                    inside &= o >= lo && o <= hi;
                    if (Math.Abs(d) < 1e-8f)
                    {
                        if (o < lo || o > hi)
                            exit = -1f;
                        continue;
                    }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (inside && radius > 0f)
                    yield return new RaycastHit { collider = box, distance = 0f, point = Vector3.zero };
                else if (!inside && enter <= exit)
                {
                    Vector3 c = origin + dir * enter;
                    Vector3 point = new(Mathf.Clamp(c.x, min.x, max.x), Mathf.Clamp(c.y, min.y, max.y), Mathf.Clamp(c.z, min.z, max.z));
                    yield return new RaycastHit { collider = box, distance = enter, point = point };
                }
            }
        }
    }

    // Also the player's collider, as in the engine. The round's floor is at height 0.
    public class CharacterController : Collider
    {
        public bool isGrounded;

        public void Move(Vector3 motion)
        {
            Vector3 to = transform.position + motion;
            isGrounded = to.y <= 0f;
            if (isGrounded)
                to.y = 0f;
            transform.position = to;
        }
    }

    public class Camera : Component
    {
    }

    // Holds layer weights and, each frame before LateUpdate, writes the rest pose back into the model's bones.
    public class Animator : Component
    {
        internal string[] layers = { "Base Layer" };
        internal float[] weights = { 1f };
        internal (Transform bone, Vector3 position, Quaternion rotation)[] restPose = { };

        public int GetLayerIndex(string layerName) => Array.IndexOf(layers, layerName);
        public float GetLayerWeight(int layerIndex) => weights[layerIndex];
        public void SetLayerWeight(int layerIndex, float weight) => weights[layerIndex] = weight;

        internal void WriteRestPose()
        {
            foreach ((Transform bone, Vector3 position, Quaternion rotation) in restPose)
            {
                bone.localPosition = position;
                bone.localRotation = rotation;
            }
        }
    }

    public class Mesh : Object
    {
        public Matrix4x4[] bindposes;
    }

    public class SkinnedMeshRenderer : Component
    {
        public Transform[] bones;
        public Mesh sharedMesh;
    }

    public class AudioClip : Object
    {
    }

    public class AnimationCurve
    {
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioSourceCurveType { CustomRolloff }

    public class AudioSource : Component
    {
        public float pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool playOnAwake = true;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioRolloffMode rolloffMode;
        private AnimationCurve customRolloff;
        // What the source played, for the host to see.
        public readonly List<(AudioClip clip, float volume)> oneShots = new();

        public void PlayOneShot(AudioClip clip, float volumeScale) => oneShots.Add((clip, volumeScale));
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => customRolloff;
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => customRolloff = curve;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Component
    {
        public bool isOnNavMesh = true;

        public void Move(Vector3 offset) => transform.position += offset;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { LeftAlt }

    // The host presses and releases; a press counts as this frame's in the next frame stepped.
    public class ButtonControl
    {
        private int pressedFrame = -1;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        public void Press()
        {
            isPressed = true;
            pressedFrame = Time.frameCount + 1;
        }

        public void Release() => isPressed = false;
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, ButtonControl> keys = new();
        public static Keyboard current { get; } = new();
        public ButtonControl this[Key key] => keys.TryGetValue(key, out ButtonControl control) ? control : keys[key] = new();
    }

    public class Mouse
    {
        public static Mouse current { get; } = new();
        public ButtonControl leftButton { get; } = new();
    }
}
