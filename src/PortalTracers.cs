using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
	/// <summary>The laser takes the portals: the trace runs through every door between
	/// the gun and what it hits, and the beam bends the way light does.</summary>
	internal static class PortalTracers
	{
		/// <summary>How far off the mouth's plane the trace still counts as entering it.</summary>
		private const float MouthSlack = 0.3f;

		/// <summary>End over where the trace stopped: without a wall this close out the trace
		/// carried straight on and the beam fell through.</summary>
		private const float ReachSlack = 0.3f;
		/// <summary>
		/// Shared by every trace and refilled each time. Even entries are where the trace enters a
		/// mouth and odd ones where it comes out.
		/// </summary>
		private static readonly List<Vector3> Bends = new List<Vector3>();
		private static int _solid;
		private static Weapon _weapon;
		/// <summary>
		/// NaN marks that no shot is in progress. Teleporters get NaN if a bend is found outside
		/// BeforeTracer and AfterTracer.
		/// </summary>
		private static float _shotDamage = float.NaN;

		/// <summary>
		/// Sets the weapon and damage that SetPosition reads. They stay until AfterTracer clears
		/// them, so the two calls must bracket the tracer.
		/// </summary>
		public static void BeforeTracer(Weapon __instance)
		{
			_weapon = __instance;
			if (__instance != null && DimensionEffects.Needed)
			{
				DimensionEffects.Prepare(__instance);
			}

			_shotDamage = __instance != null ? __instance.damage : float.NaN;
		}

		public static void AfterTracer()
		{
			_weapon = null;
			_shotDamage = float.NaN;
		}

		public static void SetPosition(LineRenderer line, int index, Vector3 position)
		{
			// Only the end point can bend. The start is passed on as given.
			if (index != 1 || line == null)
			{
				line.SetPosition(index, position);

				return;
			}

			var hasShotDimension = SpiritBullets.TryShotDimension(_weapon, out var shotDim, out var own) &&
				DimensionEffects.Needed;

			if (!FindBends(line.GetPosition(0), position))
			{
				line.SetPosition(index, position);
				if (hasShotDimension)
				{
					SpiritBullets.Tag(line, shotDim, false, own);
					SpiritBullets.NoteLanding(position, shotDim, false);
				}

				return;
			}

			// Any teleporter in the way is shot through at each bend of the trace.
			for (var b = 0; b < Bends.Count; b++)
			{
				MapTeleporters.ShotThrough(Bends[b], _shotDamage);
			}

			var tracer = line.gameObject;
			var doorsThere = 0;

			// Every other point is where the beam stepped out: one line, then the same
			// line again through the next door, and on until it lands.

			for (var b = 1; b < Bends.Count; b += 2)
			{
				// Counts the mouths met so far, checked 0.3 m round each entry point, so each
				// piece is tagged with the dimension after every door before it.
				if (hasShotDimension && PortalPhysics.DoorAt(Bends[b - 1], MouthSlack))
				{
					doorsThere++;
				}

				var start = Bends[b];
				// The last piece runs from the final exit to where the shot actually landed.
				var end = b + 1 < Bends.Count ? Bends[b + 1] : position;
				var piece = Object.Instantiate(tracer, start, Quaternion.identity);
				var pieceLine = piece.GetComponent<LineRenderer>();
				pieceLine.SetPosition(0, start);
				pieceLine.SetPosition(1, end);

				// The piece goes when the tracer it was copied from does.
				piece.AddComponent<TracerPiece>().Tracer = tracer;
				if (hasShotDimension)
				{
					SpiritBullets.Tag(pieceLine, DimensionRule.After(shotDim, doorsThere), doorsThere > 0, own);
				}
			}

			// The tracer itself is cut short at the first mouth, and the pieces carry the rest.
			line.SetPosition(1, Bends[0]);
			if (hasShotDimension)
			{
				SpiritBullets.Tag(line, shotDim, false, own);
				SpiritBullets.NoteLanding(position, DimensionRule.After(shotDim, doorsThere), doorsThere > 0);
			}
		}

		/// <summary>Finds where the trace passes through a mouth, either from the bends the
		/// shot recorded or by working them out here.</summary>
		private static bool FindBends(Vector3 start, Vector3 end)
		{
			var mouths = PortalPhysics.CurrentMouths();

			// Every mouth on the map, not this mode's pair: another mode's portal takes the
			// trace exactly as it takes a player, and a bullet portal takes it through.

			if (mouths.Count == 0)
			{
				return false;
			}

			// A trace that came from the fire tells us which doors it went through:
			// working it out again here could not disagree with that.

			if (PortalPhysics.TryGetBends(end, Bends))
			{
				// Recorded bends that come back empty mean the shot went straight.
				return Bends.Count > 0;
			}

			return WorkOutBend(mouths, start, end);
		}

		private static bool WorkOutBend(List<IShotPortal> mouths, Vector3 start, Vector3 end)
		{
			if (_solid == 0)
			{
				// Worked out once and kept, with 0 standing for not yet made.
				_solid = PortalPlacement.SolidMask(null) & ~(1 << 14);
			}

			// This is true when the unbent line is blocked more than
			// 0.3 m short of the end, so the trace must have bent. Hitting nothing, or hitting
			// within 0.3 m, leaves only the aim to decide.
			var blockedShort = Physics.Linecast(start, end, out var hit, _solid, QueryTriggerInteraction.Ignore) &&
				(hit.point - end).sqrMagnitude > ReachSlack * ReachSlack;

			var aim = Vector3.zero;
			if (!blockedShort)
			{
				// Off into the air: nothing stopped the trace, so only the aim can say
				// which Door it went through.

				if (!PortalManager.AnyDoor || !TryGetAim(out aim))
				{
					return false;
				}
			}

			var aimed = blockedShort ? 0f : Vector3.Angle(aim, end - start);
			var best = float.MaxValue;
			var bentEntry = Vector3.zero;
			var bentExit = Vector3.zero;

			var shooter = _weapon != null ? _weapon.playerController : null;

			var firing = shooter != null ? Dimensions.Of(shooter.gameObject) : Dimensions.OfLocal;

			for (var m = 0; m < mouths.Count; m++)
			{
				if (mouths[m] is LinkedPortalMouth mouth && !mouth.OpenTo(firing))
				{
					continue;
				}

				if (!blockedShort && !(mouths[m] is LinkedPortalMouth linked && linked.IsDoor))
				{
					continue;
				}

				var toMouth = mouths[m].CarryBack(end) - start;
				var ahead = toMouth.magnitude;
				// Only a mouth nearer than the best so far is tried, so the nearest one that fits
				// wins. Under 1 cm is too short to give a direction.
				if (ahead < 0.01f || ahead >= best)
				{
					continue;
				}

				toMouth /= ahead;

				// The trace has to reach the mouth within MouthSlack of its plane before it gets
				// to where the end maps back to.
				if (!mouths[m].TryEnter(start, toMouth, MouthSlack, out var entered) || entered >= ahead)
				{
					continue;
				}

				// A trace that hit nothing has no straight line to keep: the aim has to be
				// through the mouth it aims for, or a Door across the room would find it.

				if (!blockedShort)
				{
					var through = Vector3.Angle(aim, toMouth);
					if (DimensionDamage.Trace)
					{
						DimensionDamage.TraceLine(
							$"tracer to {end:F2}: the aim is {aimed:F0} deg off the straight line and {through:F0} deg off the way through a Door");
					}

					// The Door is taken only when the aim points closer to it than along the
					// unbent line.
					if (through >= aimed)
					{
						continue;
					}
				}

				best = ahead;
				bentEntry = start + (toMouth * entered);
				bentExit = bentEntry;
				mouths[m].Carry(ref bentExit, ref toMouth);
			}

			if (best == float.MaxValue)
			{
				return false;
			}

			// At most one mouth is worked out here, giving exactly two points: entry and exit.
			Bends.Clear();
			Bends.Add(bentEntry);
			Bends.Add(bentExit);

			return true;
		}

		private static bool TryGetAim(out Vector3 aim)
		{
			aim = Vector3.zero;
			if (_weapon == null)
			{
				return false;
			}

			var player = _weapon.playerController;
			if (player != null && player.playerCamera != null)
			{
				aim = player.playerCamera.transform.forward;
			}
			else if (_weapon.shootPoint != null)
			{
				aim = _weapon.shootPoint.forward;
			}

			// A zero vector means neither the camera nor the shoot point gave an aim.
			return aim != Vector3.zero;
		}
	}

	/// <summary>Marks a piece of laser that exists only because the beam bent.</summary>
	internal sealed class TracerPiece : MonoBehaviour
	{
		/// <summary>The tracer it was copied from: when that goes, so does this.</summary>
		public GameObject Tracer;

		/// <summary>
		/// Checked every frame, so a piece outlives its tracer by at most a frame.
		/// </summary>
		private void Update()
		{
			if (Tracer == null)
			{
				Destroy(gameObject);
			}
		}
	}
}
