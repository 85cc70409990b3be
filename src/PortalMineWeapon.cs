using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// The Portal Mine: a left click puts a mine on the surface in reach, Portal A's first and then
    /// Portal B's. Once both are down they prime and blow open two Mine Portals (see
    /// <see cref="PrimedMines"/>). While it is held, a ghost of the mine shows where the next one goes.
    /// </summary>
    public sealed class PortalMineWeapon : PortalGunWeapon
    {
        /// <summary>The stock mine's placement preview, renamed so the dressing code passes it by.</summary>
        private const string PreviewName = "PortalMinePreview";

        /// <summary>Where the preview sits under the gun, noted from the stock mine.</summary>
        private static string _previewPath;

        private Transform _preview;
        private bool _previewTried;
        private bool _nextB;
        private bool _canPlace;
        private PortalPose _pose;
        private string _state = "not held";

        /// <summary>What the next click would do, as the holder aims now: "can place ...",
        /// "cannot place: ..." or "nothing ...".</summary>
        internal string PlacementState => _state;

        /// <summary>
        /// Keeps what the gun needs of the stock mine before its weapon script goes: the placement
        /// preview under the gun, renamed and switched off until there is a spot to show.
        /// </summary>
        internal static void NotePreview(GameObject gun, WeaponHandSpawner spawner)
        {
            _previewPath = null;
            Transform preview = spawner != null ? GameAccess.PlacementPreview(spawner) : null;
            if (preview == null)
            {
                Plugin.Log.LogInfo("Portal Mine: the stock mine has no placement preview; none is shown");
                return;
            }
            // A preview kept outside the gun is copied in, so every gun carries its own.
            if (!preview.IsChildOf(gun.transform))
                preview = Object.Instantiate(preview.gameObject, gun.transform, false).transform;
            preview.name = PreviewName;
            preview.gameObject.SetActive(false);
            string path = preview.name;
            for (Transform t = preview.parent; t != null && t != gun.transform; t = t.parent) path = t.name + "/" + path;
            _previewPath = path;
            Plugin.Log.LogInfo($"Portal Mine: placement preview kept at '{path}'");
        }

        /// <summary>Dresses the held mine: the Iris Dome model when it loads, else the stock mine
        /// tinted, with a core on top. Returns what it wears, for the log.</summary>
        internal static string DressPlaceholder(GameObject gun)
        {
            if (IrisMine.DressHeld(gun)) return IrisMine.Spec.Label + " model";
            int tinted = PortalGunFamily.Recolour(gun, PortalVisuals.OwnA, PortalVisuals.OwnB);
            int cores = PrimedMines.AddCore(gun.transform, ownLayer: false);
            return $"the stock mine tinted ({tinted} material(s)), {cores} core(s)";
        }

        private void Update()
        {
            if (!HeldByLocalPlayer() || !inRightHand)
            {
                _state = "not held";
                ShowPreview(false);
                return;
            }

            Aim();
            PollTwoButtons(out bool place, out _);
            if (!place || !MayFire()) return;
            Place();
        }

        /// <summary>Where a mine would go now: the surface in the mine's reach, flat and free enough
        /// for a Mine Portal, clear of the holder's other Mine and of other players' Portals.</summary>
        private void Aim()
        {
            _canPlace = false;
            string side = _nextB ? "B" : "A";
            if (cam == null || rootObject == null)
                _state = "nothing to aim with";
            else if (needsAmmo && currentAmmo <= 0)
                _state = "cannot place: no mines left";
            else
            {
                Transform eye = cam.transform;
                float reach = PortalPlacement.MineReach();
                if (!PortalPlacement.NearestHit(eye.position, eye.forward, reach, rootObject, this, out RaycastHit hit))
                    _state = $"nothing within {reach:F1} m";
                else if (PortalPlacement.ResolveHit(hit, eye.forward, eye.up, this, out PortalPose pose, out _, out _,
                             out string reason, minePortal: true) != ShotResult.Placed)
                    _state = "cannot place: " + reason;
                else if (PrimedMines.Overlaps(pose, rootObject, _nextB))
                    _state = $"cannot place: too close to your Mine {(_nextB ? "A" : "B")}";
                else if (PortalManager.OverlapsOthers(pose, rootObject))
                    _state = "cannot place: would overlap another player's Portal";
                else
                {
                    _canPlace = true;
                    _pose = pose;
                    _state = $"can place Mine {side} at {pose.Position:F2} facing {pose.Normal:F2}";
                }
            }
            ShowPreview(_canPlace);
        }

        private void Place()
        {
            CooldownLeft = timeBetweenFire > 0f ? timeBetweenFire : 0.4f;
            if (!_canPlace)
            {
                Plugin.Log.LogInfo("Portal Mine not placed: " + _state);
                return;
            }

            bool isB = _nextB;
            PrimedMines.PlaceLocal(rootObject, isB, _pose);
            _nextB = !isB;
            if (needsAmmo) currentAmmo--;
            Color colour = PortalVisuals.ColourFor(true, isB);
            PortalGunModel.Tint(gameObject, colour);
            PortalEffects.Shot(this, PortalGunKind.Mine, isB, colour, true);
            Kick();
            Plugin.Log.LogInfo($"Portal Mine {(isB ? "B" : "A")} put down at {_pose.Position:F2}" + (needsAmmo ? $", {currentAmmo} left" : ""));
            Aim();
        }

        /// <summary>The ghost stands on the spot the next mine would take, on the world's layer.</summary>
        private void ShowPreview(bool show)
        {
            if (!_previewTried)
            {
                _previewTried = true;
                _preview = _previewPath != null ? transform.Find(_previewPath) : null;
                if (_preview != null) IrisMine.DressGhost(_preview);
            }
            if (_preview == null) return;
            if (show)
            {
                _preview.SetPositionAndRotation(_pose.Position, PrimedMines.Rotation(_pose));
                if (!_preview.gameObject.activeSelf)
                {
                    foreach (Transform part in _preview.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = 0;
                    _preview.gameObject.SetActive(true);
                }
            }
            else if (_preview.gameObject.activeSelf)
                _preview.gameObject.SetActive(false);
        }
    }
}
