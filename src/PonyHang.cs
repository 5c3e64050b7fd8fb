/*
 * Re-aims a chain of " pony" bones after each frame's animation so that each one's child segment
 * points along a direction set by the current animation state. Init collects the chain once,
 * sorted by name and without nub bones, along with the head and pelvis. Step runs at most once per
 * frame. It keeps a smoothed velocity of the first bone and reads the state name from Visual. For
 * the handled states it rotates each bone toward a target built from the body's axes.
 */
using System.Linq;
using UnityEngine;

namespace JiraiyaMod;


[DefaultExecutionOrder(1100)]
public sealed class PonyHang : MonoBehaviour
{
    public static float SelectionSide = -1f;
    private int steppedFrame = -1;
    private bool fresh = true;
    private Transform[] chain;
    private Transform head, pelvis;
    private Visual visual;
    private Vector3 lastRoot, rootVelocity;

    /// <summary>
    /// Re-enabling resets the root sample on the next Step, so movement made while disabled is not
    /// read as a velocity spike.
    /// </summary>
    void OnEnable() { fresh = true; }
    void Start() { Init(); }

    void Init()
    {
        if (chain != null) return;
        visual = GetComponent<Visual>();
        var all = GetComponentsInChildren<Transform>();
        chain = all
            .Where(t => t.name.Contains(" pony") && !t.name.EndsWith("nub"))
            .OrderBy(t => t.name).ToArray();
        head = all.First(t => t.name.EndsWith(" head"));
        pelvis = all.First(t => t.name.EndsWith(" pelvis"));
        lastRoot = chain[0].position;
    }

    void LateUpdate() { Step(); }

    public void Step()
    {
        // Step is public and is also run from LateUpdate; the frame stamp makes any repeat call
        // within the same frame return at once.
        if (steppedFrame == Time.frameCount) return;
        steppedFrame = Time.frameCount;
        Init();
        if (fresh)
        {
            fresh = false;
            lastRoot = chain[0].position;
            rootVelocity = Vector3.zero;
        }
        if (!visual || chain == null) return;
        if (NeedlePose.Holding(visual)) return;
        string now = (visual.Current ?? "").Replace("Sage_", "");
        bool jump = now == "DoubleJump";
        bool runWalk = now == "Run" || now == "Walk";
        bool select = now == "Select";
        bool idle = now == "Idle" || select;
        bool airborne = now == "Jump" || now == "Fall";
        // Frame time is floored at 0.005 s so a zero delta cannot divide by zero, and the result
        // is capped at 20 units per second.
        Vector3 movement = Vector3.ClampMagnitude((chain[0].position - lastRoot) / Mathf.Max(Time.deltaTime, 0.005f), 20f);
        lastRoot = chain[0].position;
        // Frame-rate independent smoothing: at 60 fps the blend factor is 1 - exp(-7/60), about
        // 0.11 per frame.
        rootVelocity = Vector3.Lerp(rootVelocity, movement, 1f - Mathf.Exp(-Time.deltaTime * 7f));
        if (!jump && !runWalk && !idle && !airborne) return;
        var inputUp = (head.position - pelvis.position).normalized;
        var aft = -Vector3.Cross(transform.right, inputUp).normalized;
        var side = transform.up;
        var bodyForward = transform.forward;
        for (int i = 0; i < chain.Length; i++)
        {
            var foot = chain[i];
            var nub = foot.Cast<Transform>().FirstOrDefault(t => t.name.Contains("pony"));
            if (!nub) continue;
            var current = nub.position - foot.position;
            // A zero-length segment gives FromToRotation no direction to start from.
            if (current.sqrMagnitude < 0.000001f) continue;
            Vector3 pitchTarget;
            if (jump)
            {
                pitchTarget = (current.normalized + Vector3.down * 0.12f - rootVelocity * 0.018f * (i + 1)).normalized;
                // Each frame moves only 35% of the way to the target, so bones ease in; the
                // trailing term grows with the index, so later bones swing further against the
                // motion.
                foot.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(current, pitchTarget), 0.35f) * foot.rotation;
                continue;
            }
            else if (runWalk)
            {
                var horse = Mathf.Clamp01(Vector3.Dot(inputUp, bodyForward));
                // Bone 0 gets 0.18 plus up to 0.5 and bone 1 up to 0.15. Bones 2, 3 and 4 get
                // -0.12, -0.26 and -0.4, and any later bone stays at -0.4 because Lerp clamps.
                var forward = i == 1 ? horse * 0.15f : i == 0 ? 0.18f + horse * 0.5f : Mathf.Lerp(-0.12f, -0.4f, (i - 2) / 2f);
                var lift = Mathf.Sin(Time.time * 7f - i * 0.45f) * 0.045f;
                pitchTarget = (-bodyForward + side * forward + transform.right * lift).normalized;
            }
            else if (select)
            {
                pitchTarget = (-bodyForward * 0.35f + transform.right * SelectionSide * Mathf.Lerp(0.7f, 0.9f, i / 4f)
                    - side * Mathf.Lerp(0.05f, 0.8f, i / 4f)).normalized;
            }
            else if (airborne)
            {
                pitchTarget = i == 1 ? (Vector3.down - bodyForward * 0.8f).normalized
                    : i == 0 ? (Vector3.down * 0.55f - bodyForward * 1.25f).normalized
                    : (Vector3.down - bodyForward * 0.6f).normalized;
            }
            else
            {
                var blend = i / 4f;
                pitchTarget = (aft * Mathf.Lerp(1.1f, 0.5f, blend)
                    - side * Mathf.Lerp(0.25f, 1f, blend)).normalized;
            }
            foot.rotation = Quaternion.FromToRotation(current, pitchTarget) * foot.rotation;
        }
    }
}
