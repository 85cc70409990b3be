/*
 * Holds the Portal Mode state that the host serializes and every computer reads back: the mode,
 * the countdown phase, the rule switches, the border and its closing, and per-player id sets and
 * poses. Write and Read walk the same fields in the same order, so one side's bytes decode exactly
 * on the other. Reset returns everything to the no-mode defaults. Signature builds a comparable
 * text of the state, which ModeClient.TakeState compares against the last one to decide whether a
 * report is worth logging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PortalGun;

/// <summary>
///     Everything a Portal Mode needs to be known by every computer: which mode is on, the
///     countdown phase running, and the rules it switched on. The host writes it every time
///     something changes and sends it to every computer — and to late ones — so the same mode is
///     running everywhere, including what players see on their own computer.
/// </summary>
internal sealed class ModeState
{
    /// <summary>
    /// Sent on the wire as a single byte.
    /// </summary>
    public PortalModeKind Mode;

    /// <summary>Whether the host's countdown phase is running.</summary>
    public bool PhaseRunning;

    public byte PhaseSerial;

    /// <summary>
    /// Written as an empty string when null, so readers never get null back.
    /// </summary>
    public string PhaseName = "";

    /// <summary>Seconds left on that phase as the host reported it.</summary>
    public float PhaseRemaining;

    public bool NoDamage;
    public bool VoidRescue;

    public bool PlacementLocked;

    public bool KeepPairsOfDeadOwners;

    public bool TrickShotsOnly;

    /// <summary>The world-space border: its point, its normal, and its reach.</summary>
    public bool BorderSet;
    public UnityEngine.Vector3 BorderPoint;
    /// <summary>
    /// Defaults to forward rather than zero; Reset restores the same default.
    /// </summary>
    public UnityEngine.Vector3 BorderNormal = UnityEngine.Vector3.forward;
    public float BorderReach;

    public bool GroundRule;

    public byte Closing;

    public float ClosingTime;

    public readonly HashSet<int> BorderBack = new();
    public readonly HashSet<int> BorderFront = new();

    public readonly HashSet<int> Hiders = new();

    /// <summary>A pose byte per player id.</summary>
    public readonly Dictionary<int, byte> Poses = new();

    public readonly HashSet<int> Frozen = new();
    public readonly HashSet<int> Blindfolded = new();

    /// <summary>Back to no mode at all.</summary>
    public void Reset()
    {
        Mode = PortalModeKind.Off;
        PhaseRunning = false;
        PhaseSerial = 0;
        PhaseName = "";
        PhaseRemaining = 0;
        NoDamage = VoidRescue = PlacementLocked = KeepPairsOfDeadOwners = TrickShotsOnly = false;
        Frozen.Clear();
        Blindfolded.Clear();
        BorderSet = GroundRule = false;
        BorderPoint = UnityEngine.Vector3.zero;
        BorderNormal = UnityEngine.Vector3.forward;
        BorderReach = 0f;
        Closing = 0;
        ClosingTime = 0f;
        BorderBack.Clear();
        BorderFront.Clear();
        Hiders.Clear();
        Poses.Clear();
    }

    /// <summary>
    /// The field order here is the wire format: any field added, removed or moved must change Read
    /// identically, or every later value is misread.
    /// </summary>
    public void Write(BinaryWriter w)
    {
        w.Write((byte)Mode);
        w.Write(PhaseRunning);
        w.Write(PhaseSerial);
        w.Write(PhaseName ?? "");
        w.Write(PhaseRemaining);
        w.Write(NoDamage);
        w.Write(VoidRescue);
        w.Write(PlacementLocked);
        w.Write(KeepPairsOfDeadOwners);
        w.Write(TrickShotsOnly);
        WriteIds(w, Frozen);
        WriteIds(w, Blindfolded);
        w.Write(BorderSet);
        w.Write(BorderPoint.x);
        w.Write(BorderPoint.y);
        w.Write(BorderPoint.z);
        w.Write(BorderNormal.x);
        w.Write(BorderNormal.y);
        w.Write(BorderNormal.z);
        w.Write(BorderReach);
        w.Write(GroundRule);
        w.Write(Closing);
        w.Write(ClosingTime);
        WriteIds(w, BorderBack);
        WriteIds(w, BorderFront);
        WriteIds(w, Hiders);
        // The count is capped at 255 and Take uses the same cap, so the count byte always matches
        // the entries that follow; with 300 poses, 255 are sent and the rest are lost.
        w.Write((byte)Math.Min(Poses.Count, byte.MaxValue));
        foreach (var pose in Poses.Take(byte.MaxValue))
        {
            w.Write(pose.Key);
            w.Write(pose.Value);
        }
    }

    public void Read(BinaryReader r)
    {
        Mode = (PortalModeKind)r.ReadByte();
        PhaseRunning = r.ReadBoolean();
        PhaseSerial = r.ReadByte();
        PhaseName = r.ReadString();
        PhaseRemaining = r.ReadSingle();
        NoDamage = r.ReadBoolean();
        VoidRescue = r.ReadBoolean();
        PlacementLocked = r.ReadBoolean();
        KeepPairsOfDeadOwners = r.ReadBoolean();
        TrickShotsOnly = r.ReadBoolean();
        ReadIds(r, Frozen);
        ReadIds(r, Blindfolded);
        BorderSet = r.ReadBoolean();
        BorderPoint = new UnityEngine.Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        BorderNormal = new UnityEngine.Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        BorderReach = r.ReadSingle();
        GroundRule = r.ReadBoolean();
        Closing = r.ReadByte();
        ClosingTime = r.ReadSingle();
        ReadIds(r, BorderBack);
        ReadIds(r, BorderFront);
        ReadIds(r, Hiders);
        // Cleared first so ids missing from this report do not linger from an earlier one.
        Poses.Clear();
        int posed = r.ReadByte();
        for (int i = 0; i < posed; i++)
        {
            int id = r.ReadInt32();
            Poses[id] = r.ReadByte();
        }
    }

    /// <summary>
    /// PhaseRemaining is left out, so a countdown ticking down alone does not count as a change,
    /// while a new PhaseSerial does. Sets and poses are sorted so equal contents give equal text
    /// whatever the hash order. Border values are rounded and the normal's y is skipped, so tiny
    /// float drift is ignored; border fields appear only while BorderSet is true.
    /// </summary>
    public string Signature() => $"{(int)Mode}|{PhaseRunning}|{PhaseSerial}|{PhaseName}|{NoDamage}|{VoidRescue}|{PlacementLocked}|{KeepPairsOfDeadOwners}|{TrickShotsOnly}|" +
                                 string.Join(",", Frozen.OrderBy(i => i)) + "|" + string.Join(",", Blindfolded.OrderBy(i => i)) +
                                 (BorderSet ? $"|{BorderPoint.x:F2},{BorderPoint.y:F2},{BorderPoint.z:F2}|{BorderNormal.x:F3},{BorderNormal.z:F3}" +
                                              $"|{BorderReach:F2}|{GroundRule}|{Closing}|{ClosingTime:F1}|" + string.Join(",", BorderBack.OrderBy(i => i)) +
                                              "|" + string.Join(",", BorderFront.OrderBy(i => i)) : "") +
                                 "|h" + string.Join(",", Hiders.OrderBy(i => i)) +
                                 "|p" + string.Join(",", Poses.OrderBy(p => p.Key).Select(p => $"{p.Key}:{p.Value}"));

    /// <summary>
    /// Caps the list at 255 ids to fit the count byte; with 256 ids the count reads 255, ids 0 to
    /// 254 are written, and the check stops at the 256th.
    /// </summary>
    private static void WriteIds(BinaryWriter w, HashSet<int> ids)
    {
        w.Write((byte)Math.Min(ids.Count, byte.MaxValue));
        int written = 0;
        foreach (int id in ids)
        {
            if (written++ >= byte.MaxValue)
                break;
            w.Write(id);
        }
    }

    private static void ReadIds(BinaryReader r, HashSet<int> ids)
    {
        // Replaces rather than merges, so the set ends up exactly as reported.
        ids.Clear();
        int count = r.ReadByte();
        for (int i = 0; i < count; i++)
            ids.Add(r.ReadInt32());
    }
}
