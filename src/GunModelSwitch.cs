using BepInEx.Configuration;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// Which model the game's plain Rail Gun holds, and where it holds it. The weapon resolves its sub-models and
    /// copies its anchors in its first Update.
    /// </summary>
    public sealed class GunModelSwitch : MonoBehaviour
    {
        public enum Choice
        {
            RailModel,
        }

        [SerializeField] private GameObject _primary;
        [SerializeField] private GameObject _alternate;
        [SerializeField] private string _primaryLabel;
        [SerializeField] private string _alternateLabel;
        [SerializeField] private Transform _gripRight;
        [SerializeField] private Transform _gripLeft;
        [SerializeField] private Transform _shootPoint;
        [SerializeField] private Transform _flashPoint;
        [SerializeField] private Choice _choice;

        /// <summary>True when the choice selects the alternate model; the primary one otherwise.</summary>
        public static bool AlternateChosen(Choice choice) { return choice == Choice.RailModel; }

        /// <param name="primary">The family's own Rail Gun body and anchors (the default).</param>
        /// <param name="alternate">Haxolottle's plain Rail Gun model and anchors.</param>
        internal static void Add(GameObject gun, GameObject primary, GameObject alternate,
            string primaryLabel, string alternateLabel, Choice choice,
            Transform gripRight, Transform gripLeft, Transform shootPoint, Transform flashPoint)
        {
            // Only stores the references; nothing changes until the first Update.
            var holder = gun.AddComponent<GunModelSwitch>();
            holder._primary = primary;
            holder._alternate = alternate;
            holder._primaryLabel = primaryLabel;
            holder._alternateLabel = alternateLabel;
            holder._choice = choice;
            holder._gripRight = gripRight;
            holder._gripLeft = gripLeft;
            holder._shootPoint = shootPoint;
            holder._flashPoint = flashPoint;
        }

        private bool _applied;

        private void Update()
        {
            if (_applied) return;
            Apply();
        }

        private void Apply()
        {
            // Set before any early return, so a missing model is not tried again every frame.
            _applied = true;
            var alternate = AlternateChosen(_choice);
            var keep = alternate ? _alternate : _primary;
            var drop = alternate ? _primary : _alternate;
            // With no model to keep, nothing is hidden or moved.
            if (keep == null) return;
            // The other model is hidden before the chosen one is shown.
            if (drop != null) drop.SetActive(false);
            keep.SetActive(true);

            // The right grip falls back to the model's root; every other anchor stays where it is
            // when its child is absent.
            Move(_gripRight, keep.transform.Find("RightGrip") ?? keep.transform);
            Move(_gripLeft, keep.transform.Find("LeftGrip"));
            Move(_shootPoint, keep.transform.Find("Muzzle"));
            // The shoot point and the flash point both go to the same Muzzle.
            Move(_flashPoint, keep.transform.Find("Muzzle"));
        }

        private static void Move(Transform anchor, Transform target)
        {
            // Only position is copied; rotation is left as it was.
            if (anchor != null && target != null) anchor.position = target.position;
        }
    }
}
