using System;
using System.Collections.Generic;
using Steamworks;
using HarmonyLib;
using FishNet;
using FishNet.CodeGenerating;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PortalGun
{
    /// <summary>
    /// Game-side behaviours of the rigged model (PortalGunModel.cs dresses it):
    ///
    /// - PortalGlowPart: marks a renderer whose material is tinted in the player's colour.
    /// - PortalGunModelFx: spins the model's Gyro parts, flickers one child copy of each
    ///   Arcs set at a time, and tints the model's sparks and lights.
    /// </summary>
    public sealed class PortalGlowPart : MonoBehaviour { }

    public sealed class PortalGunModelFx : MonoBehaviour
    {
        /// <summary>
        /// One list per name prefix, each holding that prefix's numbered Arcs copies.
        /// </summary>
        private readonly List<List<GameObject>> _arcSets = new();
        private readonly List<Transform> _gyros = new();
        private ParticleSystem[] _sparks;
        private Material _ownMaterial;
        /// <summary>
        /// Starts at 0, so the first Update already flickers.
        /// </summary>
        private float _next;

        /// <summary>
        /// Prefix of the chamber lights, which keep their own colour when the sparks are tinted.
        /// </summary>
        public const string ChamberLightPrefix = "ChamberLight";

        private void Awake()
        {
            var sets = new Dictionary<string, List<GameObject>>();
            foreach (var transform in GetComponentsInChildren<Transform>(true))
            {
                var name = transform.name;
                if (name == "Gyro") _gyros.Add(transform);
                int at = name.IndexOf("Arcs", StringComparison.Ordinal);
                // The name must end in "Arcs" plus one digit: "TopArcs3" joins set "Top", while
                // "TopArcs12" and "TopArcsX" are skipped.
                if (at >= 0 && name.Length == at + 5 && char.IsDigit(name[name.Length - 1]))
                {
                    var key = name.Substring(0, at);
                    if (!sets.TryGetValue(key, out var set)) sets[key] = set = new List<GameObject>();
                    set.Add(transform.gameObject);
                }
            }
            _arcSets.AddRange(sets.Values);
            _sparks = GetComponentsInChildren<ParticleSystem>(true);
        }

        private void Update()
        {
            if (_gyros.Count > 0)
            {
                // Turns 40 and 90 degrees per second about local x and y, independent of frame
                // rate.
                foreach (var gyro in _gyros)
                    gyro.Rotate(40f * Time.deltaTime, 90f * Time.deltaTime, 0f, Space.Self);
            }

            // Flicker the Arcs sets: every few frames show one random copy of each set.
            if (Time.time < _next) return;
            // The next change comes 0.06 to 0.1 s later, about 10 to 16 times a second.
            _next = Time.time + UnityEngine.Random.Range(0.06f, 0.1f);
            foreach (var set in _arcSets)
            {
                // Integer Range excludes the top, so pick is always a valid index. A set is never
                // empty, since it is made with its first member.
                int pick = UnityEngine.Random.Range(0, set.Count);
                // Every other copy is turned off; copies destroyed meanwhile are skipped.
                for (int i = 0; i < set.Count; i++)
                    if (set[i] != null) set[i].SetActive(i == pick);
            }
        }

        /// <summary>
        /// Take the model's sparks and lights on the given colour, all lights but the chamber lights.
        /// </summary>
        public void TintSparks(Color colour)
        {
            // Also fetched here when called before Awake has run, as on an inactive object.
            if (_sparks == null) _sparks = GetComponentsInChildren<ParticleSystem>(true);
            foreach (var particles in _sparks)
            {
                if (particles == null) continue;
                var main = particles.main;
                // startColor applies to particles emitted from now on; ones already alive keep
                // their colour.
                main.startColor = colour;
            }
            // Lights are looked up on each call, inactive ones included.
            foreach (var light in GetComponentsInChildren<Light>(true))
                if (!light.name.StartsWith(ChamberLightPrefix, StringComparison.Ordinal)) light.color = colour;
        }

        /// <summary>Take the shell's own copy of the glow material, destroyed with this component.</summary>
        public void OwnMaterial(Material m) => _ownMaterial = m;

        private void OnDestroy()
        {
            // Frees the shell's material copy along with the shell.
            if (_ownMaterial != null) Destroy(_ownMaterial);
        }
    }
}
