namespace PortalGun
{
    // Effects made while the dimensions can differ are drawn in the dimension the current context gives: the effect
    // prefabs a weapon holds are swapped for tagged copies, and each copy registers itself as it wakes.
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using FishNet.Object;
    using UnityEngine;

    internal static class DimensionEffects
    {
        // Fields whose names hold one of these are never effects
        static readonly string[] NotEffects =
        {
            "marker",
        };

        /// <summary>
        /// Both caches live for the whole session. A prefab that gets no copy is cached as null, so
        /// it is checked only once.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo[]> FieldsOf = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<GameObject, GameObject> Templates = new Dictionary<GameObject, GameObject>();

        const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        // The dimension decided at a known point, for the effects that wake in the same frame only
        internal struct Context
        {
            public bool Set;
            public Dimension Dimension;
            public bool ThroughDoor;
            public int Frame;
        }

        static Context _context;

        /// <summary>
        /// Returns the context it replaced. The caller passes it to Restore so nested pushes unwind
        /// in order.
        /// </summary>
        public static Context Push(Dimension dimension, bool throughDoor)
        {
            var before = _context;
            _context = new Context { Set = true, Dimension = dimension, ThroughDoor = throughDoor, Frame = Time.frameCount };
            return before;
        }

        public static void Restore(Context before)
        {
            _context = before;
        }

        static bool TryContext(out Dimension dimension, out bool throughDoor)
        {
            dimension = _context.Dimension;
            throughDoor = _context.ThroughDoor;
            // A context counts only in the frame it was pushed. A copy that wakes later gets no
            // dimension and is left unregistered.
            return _context.Set && _context.Frame == Time.frameCount;
        }

        public static bool Needed { get { return DimensionOf.CanDiffer; } }

        // An effect seen through a Door, or one that cannot be a Spirit, is hidden in the other dimension
        public static void Register(GameObject root, Dimension dimension, bool throughDoor, bool canBeSpirit, bool own = false)
        {
            var other = canBeSpirit && !throughDoor ? OtherLook.Spirit : OtherLook.Hidden;
            DimensionLook.Register(root, LookKind.Effect, dimension, other, own, false);
        }

        public static bool Knows(GameObject root)
        {
            return DimensionLook.Registered(root);
        }

        public static bool TryDimensionOf(Transform part, out Dimension dimension)
        {
            return DimensionLook.TryDimensionOf(part, LookKind.Effect, out dimension);
        }

        public static int Count
        {
            get { return DimensionLook.Count(LookKind.Effect); }
        }

        // The components whose fields have already been swapped
        static readonly ConditionalWeakTable<Component, object> Prepared = new ConditionalWeakTable<Component, object>();
        static readonly object Done = new object();

        // The tagged copies are instantiated once, under an inactive holder that is never destroyed
        static Transform _holder;

        // Swaps every effect prefab a component holds for its tagged copy, once per component
        public static void Prepare(Component owner)
        {
            object done;
            // Marked before the swap, so a component whose fields fail is not tried again.
            if (owner == null || Prepared.TryGetValue(owner, out done)) return;
            Prepared.Add(owner, Done);
            try
            {
                var fields = Fields(owner.GetType());
                for (var i = 0; i < fields.Length; i++)
                {
                    var effect = fields[i].GetValue(owner) as GameObject;
                    // A prefab asset's scene is not valid, while a spawned object's is.
                    if (effect == null || effect.scene.IsValid()) continue; // prefabs only, never objects in a scene

                    var template = TemplateOf(effect);
                    if (template != null) fields[i].SetValue(owner, template);
                }
            }
            catch (Exception err)
            {
                WarnOnce(err);
            }
        }

        static FieldInfo[] Fields(Type type)
        {
            FieldInfo[] fields;
            if (FieldsOf.TryGetValue(type, out fields)) return fields;

            var list = new List<FieldInfo>();
            // Climbs the base types up to MonoBehaviour, without its own fields. DeclaredOnly
            // lists each field once.
            for (var c = type; c != null && c != typeof(MonoBehaviour); c = c.BaseType)
            {
                foreach (var field in c.GetFields(Declared))
                {
                    if (field.FieldType != typeof(GameObject)) continue;
                    var effect = true;
                    // Matches without regard to case, so a field named hitMarker is skipped.
                    for (var i = 0; effect && i < NotEffects.Length; i++) effect = field.Name.IndexOf(NotEffects[i], StringComparison.OrdinalIgnoreCase) < 0;
                    if (effect) list.Add(field);
                }
            }
            fields = list.ToArray();
            FieldsOf[type] = fields;
            return fields;
        }

        // The tagged copy of a prefab; none for a prefab with a network component on it
        static GameObject TemplateOf(GameObject prefab)
        {
            GameObject template;
            if (Templates.TryGetValue(prefab, out template)) return template;

            // Looks at inactive children too. A prefab with a NetworkObject anywhere on it is left
            // unswapped.
            if (prefab.GetComponentInChildren<NetworkObject>(true) == null)
            {
                if (_holder == null)
                {
                    var holder = new GameObject("PortalGun effect prefabs");
                    // Awake does not run under an inactive parent, so a copy is tagged without
                    // registering itself. Only the instances made from it wake and call Born.
                    holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    _holder = holder.transform;
                }
                template = UnityEngine.Object.Instantiate(prefab, _holder);
                // Instances of the copy are then named like instances of the prefab: "X(Clone)",
                // not "X(Clone)(Clone)".
                template.name = prefab.name;
                template.AddComponent<DimensionTag>();
            }
            Templates[prefab] = template;
            return template;
        }

        // A tagged copy woke: it is registered in the dimension of the current context
        internal static void Born(GameObject effect)
        {
            Dimension dimension;
            bool throughDoor;
            if (!Needed || !TryContext(out dimension, out throughDoor)) return;
            // Registered as unable to be a Spirit, so the effect is hidden in the other dimension.
            Register(effect, dimension, throughDoor, false);
        }

        static void WarnOnce(Exception e)
        {
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning("Dimension effects: an effect could not be given its dimension (it is drawn in both): " + e);
        }

        static bool _warned;
    }

    // Carried by every tagged copy: tells DimensionEffects when the copy wakes
    internal sealed class DimensionTag : MonoBehaviour
    {
        void Awake()
        {
            DimensionEffects.Born(gameObject);
        }
    }
}
