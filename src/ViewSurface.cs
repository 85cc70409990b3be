using UnityEngine;

namespace PortalGun
{
    /// <summary>A window PortalRendering can show the view from its exit on.</summary>
    internal interface IViewSurface
    {
        PortalPose Pose { get; }
        /// <summary>Whether it has a view to show now.</summary>
        bool HasView { get; }
        float HalfWidth { get; }
        float HalfHeight { get; }
        /// <summary>How far it sits off its surface.</summary>
        float Lift { get; }
        PortalPose ExitPose { get; }
        float ExitLift { get; }
        /// <summary>How much the exit stretches the window across and up.</summary>
        Vector2 ExitScale { get; }

        /// <summary>Shows the view (null: none) in the given part of the window.</summary>
        void ShowView(RenderTexture view, Vector4 window);
    }
}
