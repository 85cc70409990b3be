namespace PortalGun;

using UnityEngine;

/// <summary>
/// The Portal Launcher: fires Portal shells while held in the right hand.
/// Button1 fires Portal A, Button2 fires Portal B.
/// </summary>
public sealed class PortalLauncherWeapon : PortalShellGun
{
    /// <summary>
    /// Button1 wins when both are pressed: Portal B fires only when Button2 is down alone.
    /// </summary>
    internal override PortalGunKind Kind => PortalGunKind.Launcher;

    private void Update()
    {
        if (!HeldByLocalPlayer() || !inRightHand) return;
        PollTwoButtons(out bool button1, out bool button2);
        if (!button1 && !button2) return;
        if (!MayFire()) return;
        bool useB = !button1;
        if (ShellInFlight(useB)) return;
        FireShell(useB);
    }

    protected override void OnShellFired(bool isB, bool ownedByViewer)
    {
        base.OnShellFired(isB, ownedByViewer);
        // The gun takes the colour of the element it just fired, as this viewer sees it.
        PortalGunModel.Tint(gameObject, PortalVisuals.ColourFor(ownedByViewer, isB));
        var reactor = GetComponentInChildren<LauncherReactorFx>(true);
        if (reactor != null) reactor.Fire();
    }
}
