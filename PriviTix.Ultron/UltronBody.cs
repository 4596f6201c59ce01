/*
 * Replaces a unit's own visuals and physics with a generated skinned rig that is driven
 * kinematically. Build creates bone transforms from rest tables, a skinned renderer and capsule
 * hit parts. It also hides the unit's renderers, freezes its rigidbodies and switches off its
 * listed driver behaviours. Each physics step, FixedStep moves Position by heading, velocity,
 * knockback, walls, ground and flight, then carries the native bodies and moves the parts onto the
 * bones. Each frame, LateStep poses the bones from walk and run clips plus IK overlays, or copies
 * a ragdoll's parts back onto the bones while limp. Build must run first; HideBody and Dispose
 * tear the rig down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PriviTix.Ultron
{
/// <summary>
/// Unity calls FixedUpdate, LateUpdate and OnDestroy; the step methods return at once until Build
/// sets Built at its very end.
/// </summary>
internal sealed class UltronBody : MonoBehaviour
{
    internal UUnit Self;
    internal bool Primary;
    /// <summary>
    /// Scale of the rig, Height divided by ModelHeight; distances in model units are multiplied by
    /// it, so if Height were twice ModelHeight, Reach would be 1.56.
    /// </summary>
    internal float S;
    internal float Height;
    internal bool Built;

    /// <summary>
    /// Ground-level point under the body: Build and Recover set y to groundY, and Pose places the
    /// root transform here.
    /// </summary>
    internal Vector3 Position;
    /// <summary>
    /// Degrees about world Y; 0 faces +Z, because headings come from Atan2(x, z).
    /// </summary>
    internal float Heading;
    internal Vector3 Velocity;
    internal float VerticalSpeed;
    /// <summary>
    /// Inputs set by callers: FixedStep eases Velocity and Heading toward them, and only the
    /// horizontal part of DesiredVelocity is used.
    /// </summary>
    internal Vector3 DesiredVelocity;
    internal Vector3 DesiredFacing;
    /// <summary>
    /// Requested height above ground; above 0.05 it switches flight on, and FixedStep clamps it to
    /// 9 * S.
    /// </summary>
    internal float FlightAltitude;
    internal bool Flying { get { return airMode; } }
    internal float Altitude { get { return Position.y - groundY; } }
    internal float GroundY { get { return groundY; } }

    /// <summary>
    /// While set, FixedStep zeroes all motion and LateStep leaves the bones as they are.
    /// </summary>
    internal bool Frozen;
    internal bool Limp { get; private set; }
    /// <summary>
    /// Degrees per second; Accel is multiplied by S before use.
    /// </summary>
    internal float TurnRate = 300f;
    internal float Accel = 14f;

    private Transform root;
    private Transform[] bones;
    private SkinnedMeshRenderer skin;
    /// <summary>
    /// Horizontal knockback added to Velocity when moving; it decays by 9 units per second.
    /// </summary>
    private Vector3 knock;
    private bool airMode;
    private float groundY;
    /// <summary>
    /// Accumulates only while on foot and more than 0.6 * S above ground, and is reset on every
    /// grounded step.
    /// </summary>
    private float fallSpeed;
    internal const float RefMass = 450f;

    /// <summary>
    /// Indices into bones, resolved by name in Build.
    /// </summary>
    private int hips, spine, spine1, spine2, neck, head;
    private int lSh, lArm, lFore, lHand;
    private int rSh, rArm, rFore, rHand;
    private int lUp, lLeg, lFoot, rUp, rLeg, rFoot, rIndex;
    /// <summary>
    /// Local rotation of the right index bone that points the finger along the rest forearm-to-hand
    /// direction; PointW blends toward it.
    /// </summary>
    private Quaternion indexStraight;

    /// <summary>
    /// Gait cycle position in [0, 1), advanced by distance over stride length.
    /// </summary>
    private float phase;
    private float runMix;
    private float amp;
    /// <summary>
    /// Average walk-clip hip height, subtracted in Pose so the hip bob is centred on the rest
    /// height.
    /// </summary>
    private float meanHipsY;
    private Quaternion[] local;
    private MaterialPropertyBlock mpb;

    /// <summary>
    /// Current emission level; UpdateGlow eases it toward glowTarget plus any pulse.
    /// </summary>
    private float glow;
    private float glowTarget;
    private float pulseUntil;
    private float pulseAmount;
    private Color glowColor = new Color(1f, 0.08f, 0.04f);

    /// <summary>
    /// Pose overlays written by callers and applied after clip sampling: weights in 0..1, with
    /// ArmTL/ArmTR/KickT as world targets and PoleL/PoleR as world bend hints.
    /// </summary>
    internal float ArmWL;
    internal float ArmWR;
    internal float KickW;
    internal float Twist;
    internal float Lean;
    internal float Crouch;
    internal float LegTuck;
    internal Vector3 ArmTL;
    internal Vector3 ArmTR;
    internal Vector3 PoleL;
    internal Vector3 PoleR;
    internal Vector3 KickT;
    /// <summary>
    /// World point for head yaw; null leaves the head on the clip.
    /// </summary>
    internal Vector3? LookAt;

    internal float PointW;
    internal Vector3 PointAt;

    /// <summary>
    /// Capsule hit parts; Hips is first in both bone lists, so parts[0] is the hips, which
    /// CarryNative, FixedStep and Recover use as the body's root.
    /// </summary>
    private readonly List<Part> parts = new List<Part>();
    /// <summary>
    /// Capsules of this body, kept for IsOwn lookups and cleared with parts.
    /// </summary>
    private readonly HashSet<Collider> own = new HashSet<Collider>();
    private readonly List<Joint> joints = new List<Joint>();
    private float totalMass;
    /// <summary>
    /// Tracks whether capsules are enabled so FixedUpdate only toggles them when Prof.NoHitboxes
    /// changes.
    /// </summary>
    private bool partsOn = true;

    /// <summary>
    /// Time.time before which a ragdoll may not recover; permanentLimp blocks recovery altogether.
    /// </summary>
    private float limpUntil;
    private bool permanentLimp;
    /// <summary>
    /// Set by MarkShatterPending, cleared by HideBody; while set, FixedStep zeroes Velocity and
    /// knock every step.
    /// </summary>
    private bool shatterPending;

    /// <summary>
    /// Maps a bone index to its index in parts, or -1 when the bone has no part.
    /// </summary>
    private int[] partOfBone;
    /// <summary>
    /// The unit's own rigidbodies and their captured offsets from nativeAnchor, stored with the
    /// heading removed.
    /// </summary>
    private Rigidbody[] native;
    private Vector3[] nativePos;
    private Quaternion[] nativeRot;
    private Rigidbody nativeAnchor;
    /// <summary>
    /// Renderers and behaviours this body switched off, kept so Dispose can switch them back.
    /// </summary>
    private readonly List<Renderer> hidden = new List<Renderer>();
    private readonly List<Behaviour> disabled = new List<Behaviour>();
    private bool captured;
    /// <summary>
    /// LateStep reruns HideNative once a second so renderers that appear on the unit later are
    /// hidden too.
    /// </summary>
    private float nextHide;
    /// <summary>
    /// Matched against GetType().Name, the short type name without namespace.
    /// </summary>
    private static readonly HashSet<string> nativeDrivers = new HashSet<string>
    { "Balance","AnimationHandler","StandingHandler","GravityHandler","MovementHandler","RotationHandler",
      "StepHandler","FootSupport","SetAnimationByInput","DodgeMove","WeaponHandler","CollisionWeapon",
      "Holdable","ProjectileDodgeMove","KeepUpright","UnitSpawner","ConditionalEvent" };
    /// <summary>
    /// Every built body: Build adds it last and Dispose removes it.
    /// </summary>
    private static readonly List<UltronBody> all = new List<UltronBody>();
    internal static IList<UltronBody> All { get { return all; } }
    /// <summary>
    /// Raised after each normal Pose in LateStep, not while limp or frozen.
    /// </summary>
    internal event Action AfterPose;

    /// <summary>
    /// Sixteen part bones for the primary body; Hips must stay first.
    /// </summary>
    private static readonly string[] partBones =
    { "Hips","Spine1","Spine2","Head",
      "LeftArm","LeftForeArm","LeftHand","RightArm","RightForeArm","RightHand",
      "LeftUpLeg","LeftLeg","LeftFoot","RightUpLeg","RightLeg","RightFoot" };

    /// <summary>
    /// Eleven part bones for drones, without hands, feet and Spine1.
    /// </summary>
    private static readonly string[] dronePartBones =
    { "Hips","Spine2","Head",
      "LeftArm","LeftForeArm","RightArm","RightForeArm",
      "LeftUpLeg","LeftLeg","RightUpLeg","RightLeg" };

    /// <summary>
    /// Capsule plus its pose in its bone's local frame, taken at rest; Parent indexes parts, -1 for
    /// the root.
    /// </summary>
    private sealed class Part
    {
        internal int Bone;
        internal Rigidbody Body;
        internal CapsuleCollider Shape;
        internal Vector3 PosOffset;
        internal Quaternion RotOffset;
        internal int Parent = -1;
    }

    internal Vector3 Center
    {
        // Before Build it estimates the hips as one scale unit above Position.
        get { return !Built || bones == null ? Position + Vector3.up * S : bones[hips].position; }
    }
    internal Vector3 ChestPoint
    {
        get { return !Built ? Position + Vector3.up * 1.45f * S : bones[spine2].position; }
    }
    internal Vector3 HeadPoint
    {
        get { return !Built ? Position + Vector3.up * 1.7f * S : bones[head].position + Vector3.up * 0.08f * S; }
    }
    internal Vector3 Forward { get { return Quaternion.Euler(0f, Heading, 0f) * Vector3.forward; } }
    internal Vector3 Right { get { return Quaternion.Euler(0f, Heading, 0f) * Vector3.right; } }
    internal Quaternion Facing { get { return Quaternion.Euler(0f, Heading, 0f); } }

    internal Vector3 Shoulder(bool left) { return bones[left ? lArm : rArm].position; }
    /// <summary>
    /// Extends past the hand along the forearm-to-hand direction by 0.085 * S.
    /// </summary>
    internal Vector3 Fist(bool left)
    {
        Vector3 hand = bones[left ? lHand : rHand].position;
        Vector3 fore = bones[left ? lFore : rFore].position;
        return hand + (hand - fore).normalized * 0.085f * S;
    }
    internal Vector3 FingerTip
    {
        get { return !Built ? Center : bones[UltronAssets.TipBone].TransformPoint(UltronAssets.TipLocal); }
    }
    internal Vector3 FingerDir
    {
        get
        {
            Vector3 d = FingerTip - bones[rIndex].position;
            // Falls back to Forward when tip and index bone coincide.
            return d.sqrMagnitude > 1e-6f ? d.normalized : Forward;
        }
    }
    internal Vector3 FootPoint(bool right) { return bones[right ? rFoot : lFoot].position; }
    internal float Reach { get { return 0.78f * S; } }
    /// <summary>
    /// Maps a body-local offset to world space: scaled by S, rotated by heading, added to Position;
    /// (0, 1, 0) gives the point S above Position.
    /// </summary>
    internal Vector3 Local(Vector3 p) { return Position + Facing * (p * S); }

    /// <summary>
    /// Throws when assets are missing or a required bone name is absent. Heading must be set before
    /// Capture, which stores offsets relative to Facing; Pose(0) puts the bones in the mean pose
    /// before the parts snap to them.
    /// </summary>
    internal void Build(UUnit u, bool primary, float height, Vector3? at = null, float? heading = null)
    {
        if (!UltronAssets.Ensure()) throw new InvalidOperationException("Ultron assets unavailable");
        Self = u; Primary = primary; Height = height; S = height / UltronAssets.ModelHeight; u.Body = this;
        string[] names = UltronAssets.Names;
        { Func<string,int> req = n => { int bp = UltronAssets.Bone(n);
            if (bp < 0) throw new InvalidOperationException("Ultron rig bone missing: " + n); return bp; };
          hips = req("Hips"); spine = req("Spine"); spine1 = req("Spine1"); spine2 = req("Spine2");
          neck = req("Neck"); head = req("Head");
          lSh = req("LeftShoulder"); lArm = req("LeftArm"); lFore = req("LeftForeArm"); lHand = req("LeftHand");
          rSh = req("RightShoulder"); rArm = req("RightArm"); rFore = req("RightForeArm"); rHand = req("RightHand"); rIndex = req("RightIndex");
          lUp = req("LeftUpLeg"); lLeg = req("LeftLeg"); lFoot = req("LeftFoot");
          rUp = req("RightUpLeg"); rLeg = req("RightLeg"); rFoot = req("RightFoot"); }

        // Rest world poses of hand and forearm, used to straighten the index finger along the
        // forearm.
        Pose3 ph = RestWorld(rHand);
        Pose3 pf = RestWorld(rFore);
        Quaternion inv = Quaternion.Inverse(ph.rotation);
        Vector3 restTip = UltronAssets.RestRot[rIndex] * UltronAssets.TipLocal.normalized;
        Vector3 need = inv * (ph.position - pf.position).normalized;
        // Rotates the rest tip direction onto the forearm-to-hand direction in hand space, then
        // applies that on top of the rest rotation.
        indexStraight = Quaternion.FromToRotation(restTip, need) * UltronAssets.RestRot[rIndex];
        { float m = 0f; foreach (Vector3 v in UltronAssets.Walk.Hips) m += v.y; meanHipsY = m / UltronAssets.Walk.Hips.Length; }

        // Root is scaled by S so the model-unit rest positions come out at world size.
        root = new GameObject("Marvel_Ultron_View_" + u.Id).transform;
        root.gameObject.AddComponent<UltronFxTag>();
        root.localScale = Vector3.one * S;
        bones = new Transform[names.Length];
        local = new Quaternion[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            Transform t = new GameObject(names[i]).transform;
            // Requires each parent index to be lower than its child's, since bones[parent] must
            // already exist.
            t.SetParent(UltronAssets.Parents[i] < 0 ? root : bones[UltronAssets.Parents[i]], false);
            t.localPosition = UltronAssets.RestPos[i];
            t.localRotation = UltronAssets.RestRot[i];
            bones[i] = t;
        }

        Transform sk = new GameObject("Marvel_Ultron_Skin").transform;
        sk.SetParent(root, false);
        skin = sk.gameObject.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = UltronAssets.Mesh;
        skin.bones = bones;
        skin.rootBone = bones[hips];
        skin.sharedMaterial = primary ? UltronAssets.Primary : UltronAssets.Drone;
        skin.updateWhenOffscreen = false;
        // Skinning bounds are a fixed box instead of being recomputed each frame.
        skin.localBounds = new Bounds(Vector3.zero, new Vector3(2.4f, 2.6f, 2.4f));
        // Drones are cheaper: two bone influences per vertex, and no shadows cast or received.
        skin.quality = primary ? SkinQuality.Bone4 : SkinQuality.Bone2;
        if (!primary) { skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; skin.receiveShadows = false; }
        mpb = new MaterialPropertyBlock();
        // Current and target glow start equal so the body does not fade in.
        glow = glowTarget = primary ? 2.3f : 0.85f;
        ApplyGlow();

        Heading = heading.HasValue ? heading.Value
            : Mathf.Atan2(u.Unit.transform.forward.x, u.Unit.transform.forward.z) * Mathf.Rad2Deg;
        Vector3 a = at ?? (u.Main ? u.Main.position : u.Unit.transform.position);
        // When the ground probe misses, ground is taken as one unit below the start point.
        RaycastHit g0; groundY = UWorld.Ground(a, 1.5f, 6f, out g0) ? g0.point.y : a.y - 1f;
        Position = new Vector3(a.x, groundY, a.z);
        DesiredFacing = Forward;

        HideNative();
        Capture();
        Pose(0f);
        BuildParts();
        FollowParts(true);
        all.Add(this);
        Built = true;
    }

    /// <summary>
    /// Skips renderers already forced off, so they are neither recorded nor later turned back on,
    /// and anything under an UltronFxTag.
    /// </summary>
    private void HideNative()
    {
        foreach (Renderer r in Self.Unit.GetComponentsInChildren<Renderer>(true))
            if (r != null && !r.forceRenderingOff && !r.GetComponentInParent<UltronFxTag>()) { r.forceRenderingOff = true; hidden.Add(r); }
    }

    /// <summary>
    /// Runs once per body, guarded by captured.
    /// </summary>
    private void Capture()
    {
        if (captured) return;
        captured = true;
        native = Self.Bodies;
        nativeAnchor = Self.Main;
        nativePos = new Vector3[native.Length];
        nativeRot = new Quaternion[native.Length];
        Quaternion inv = Quaternion.Inverse(Facing);
        for (int i = 0; i < native.Length; i++)
        {
            Rigidbody rb = native[i];
            if (rb == null) continue;
            // Offsets are stored in the heading-free frame so CarryNative can reapply the current
            // Facing; without an anchor every offset is zero.
            nativePos[i] = nativeAnchor ? inv * (rb.position - nativeAnchor.position) : Vector3.zero;
            nativeRot[i] = inv * rb.rotation;
            // The native bodies become kinematic ghosts: no gravity, collisions or interpolation.
            rb.isKinematic = true; rb.useGravity = false; rb.detectCollisions = false;
            rb.interpolation = RigidbodyInterpolation.None;
        }
        foreach (Behaviour b in Self.Unit.GetComponentsInChildren<Behaviour>(true))
            if (b != null && b.enabled && nativeDrivers.Contains(b.GetType().Name)) { b.enabled = false; disabled.Add(b); }
    }

    /// <summary>
    /// Keeps the unit's own rigidbodies travelling with the rig, laid out around the hips part as
    /// they were at capture.
    /// </summary>
    private void CarryNative()
    {
        if (!captured || !nativeAnchor) return;
        Quaternion f = Facing;
        // Before parts exist the anchor is estimated at 1.05 * S above Position.
        Vector3 anchor = Built && parts.Count > 0 ? parts[0].Body.position : Position + Vector3.up * 1.05f * S;
        for (int i = 0; i < native.Length; i++)
        {
            Rigidbody rb = native[i];
            if (rb == null) continue;
            // Re-forces kinematic mode if anything turned physics back on for a native body.
            if (!rb.isKinematic) { rb.isKinematic = true; rb.useGravity = false; rb.detectCollisions = false; }
            rb.MovePosition(anchor + f * nativePos[i]);
            rb.MoveRotation(f * nativeRot[i]);
        }
        // Also stores Position on the unit's data under groundPosition.
        R.Set(Self.Data, "groundPosition", Position);
    }

    internal float TotalMass { get { return totalMass; } }

    /// <summary>
    /// Mass is shared out by bone weight: the primary set sums to 0.98 of 900, so 882; the drone
    /// set sums to 0.71 of 380, so 269.8.
    /// </summary>
    private void BuildParts()
    {
        Transform owner = Self.Unit.transform;
        // Parts are parented to the unit, so capsule sizes are divided by its x scale; the floor
        // of 0.01 avoids dividing by zero.
        float unitScale = Mathf.Max(0.01f, owner.lossyScale.x);
        int bodyLayer = Self.Main ? Self.Main.gameObject.layer : Self.Unit.gameObject.layer;
        partOfBone = new int[bones.Length];
        for (int i = 0; i < partOfBone.Length; i++) partOfBone[i] = -1;
        float budget = Primary ? 900f : 380f;
        totalMass = 0f;

        foreach (string name in Primary ? partBones : dronePartBones)
        {
            int b = UltronAssets.Bone(name);
            Vector3 head = UltronAssets.CapHead[b] * S;
            Vector3 tail = UltronAssets.CapTail[b] * S;
            float radius = Mathf.Clamp(UltronAssets.CapRadius[b], 0.04f, 0.2f) * S;
            if (name == "Hips") radius = 0.15f * S; if (name == "Spine2") radius = 0.18f * S;
            if (name == "Head") radius = 0.1f * S;

            GameObject go = new GameObject("Marvel_Ultron_Hit_" + name);
            go.layer = bodyLayer;
            go.transform.SetParent(owner, false);
            Vector3 seg = tail - head;
            // Segment length is at least 0.05 * S so the direction division below stays finite.
            float length = Mathf.Max(seg.magnitude, 0.05f * S);

            Pose3 restP = RestWorld(b);
            Vector3 xfPos = (head + tail) * 0.5f;
            // The capsule axis is local Y, set by direction = 1, so up is rotated onto the bone
            // segment.
            Quaternion xfRot = Quaternion.FromToRotation(Vector3.up, seg / length);

            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.None;
            rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            rb.drag = 0.3f; rb.angularDrag = 3f; rb.maxAngularVelocity = 20f;

            CapsuleCollider cap = go.AddComponent<CapsuleCollider>();
            cap.direction = 1;
            cap.radius = radius / unitScale;
            // Height covers both end caps and is at least 2.05 radii; for length 0.3 and radius
            // 0.1 it is 0.5 before unit scaling.
            cap.height = Mathf.Max(length + 2f * radius, 2.05f * radius) / unitScale;

            // mass: a share of the body's budget by bone weight (torso, head, thighs, shins, the rest).
            float weight = (name == "Hips" || name == "Spine1" || name == "Spine2") ? 0.13f
                         : name == "Head" ? 0.06f
                         : name.Contains("UpLeg") ? 0.07f
                         : name.Contains("Leg") ? 0.055f
                         : 0.035f;
            rb.mass = budget * weight;
            totalMass += rb.mass;

            Part p = new Part { Bone = b, Body = rb, Shape = cap };
            // Offsets are taken in the bone's rest frame, so FollowParts can place the capsule for
            // any pose.
            p.PosOffset = Quaternion.Inverse(restP.rotation) * (xfPos - restP.position);
            p.RotOffset = Quaternion.Inverse(restP.rotation) * xfRot;

            partOfBone[b] = parts.Count;
            parts.Add(p);
            own.Add(cap);

            go.AddComponent<UltronPartTag>().Body = this;
        }

        // Parts never collide with each other, which also keeps jointed ragdoll neighbours from
        // fighting.
        foreach (Part a in parts)
            foreach (Part c in parts)
                if (!ReferenceEquals(a, c)) Physics.IgnoreCollision(a.Shape, c.Shape, true);
        // Parts also ignore every other collider on the unit, including the native ones.
        foreach (Collider c in Self.Unit.GetComponentsInChildren<Collider>(true))
        {
            if (c == null || own.Contains(c)) continue;
            foreach (Part p in parts) Physics.IgnoreCollision(c, p.Shape, true);
        }
        // Parent = nearest ancestor bone that has a part, as an index into parts.
        foreach (Part p in parts)
        {
            // Climbs past bones without parts; for example a drone's Head with no Neck part links
            // to Spine2.
            int ancestor = UltronAssets.Parents[p.Bone];
            while (ancestor >= 0 && partOfBone[ancestor] < 0) ancestor = UltronAssets.Parents[ancestor];
            p.Parent = ancestor >= 0 ? partOfBone[ancestor] : -1;
        }
    }

    /// <summary>
    /// Position and rotation pair returned by RestWorld.
    /// </summary>
    private struct Pose3 { internal Vector3 position; internal Quaternion rotation; }

    /// <summary>Pose this bone would have at rest, composed from the RestPos/RestRot table.</summary>
    private Pose3 RestWorld(int b)
    {
        Vector3 pos = Vector3.zero;
        Quaternion rot = Quaternion.identity;
        List<int> chain = new List<int>();
        for (int i = b; i >= 0; i = UltronAssets.Parents[i]) chain.Add(i);
        for (int c = chain.Count - 1; c >= 0; c--)
        {
            int bone = chain[c];
            pos += rot * (UltronAssets.RestPos[bone] * S);
            rot *= UltronAssets.RestRot[bone];
        }
        return new Pose3 { position = pos, rotation = rot };
    }

    /// <summary>
    /// Snap teleports the bodies; otherwise MovePosition and MoveRotation move the kinematic bodies
    /// during the physics step.
    /// </summary>
    private void FollowParts(bool snap)
    {
        for (int i = 0; i < parts.Count; i++)
        {
            Part p = parts[i];
            if (!p.Body) continue;
            Transform bn = bones[p.Bone];
            Vector3 pos = bn.position + bn.rotation * p.PosOffset;
            Quaternion rot = bn.rotation * p.RotOffset;
            if (snap)
            {
                // Both transform and rigidbody need teleporting, otherwise a ragdoll released from here flies
                // apart from wherever its old physics state had integrated to instead of from the animation.
                p.Body.position = pos; p.Body.rotation = rot;
                p.Body.transform.SetPositionAndRotation(pos, rot);
            }
            else { p.Body.MovePosition(pos); p.Body.MoveRotation(rot); }
        }
    }

    internal bool IsOwn(Collider c) { return c != null && own.Contains(c); }

    /// <summary>
    /// On the first call the parts turn dynamic with the current movement plus the given velocity,
    /// capped at 14, and joints are built. While already limp, each part gets a velocity change
    /// capped at 10. Zero or negative seconds makes it permanent; otherwise limpUntil is only
    /// extended, never shortened.
    /// </summary>
    internal void BecomeRagdoll(Vector3 velocity, float seconds)
    {
        if (!Built) return;
        if (!Limp)
        {
            // Snaps the parts first so the ragdoll starts from the animated pose.
            FollowParts(true);
            foreach (Part p in parts)
            { p.Body.isKinematic = false; p.Body.useGravity = true;
                p.Body.velocity = Vector3.ClampMagnitude(velocity + Velocity + Vector3.up * VerticalSpeed, 14f);
                p.Body.angularVelocity = Vector3.zero;
                p.Body.drag = 0.15f; p.Body.angularDrag = 1.5f; }
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                if (p.Parent < 0) continue;
                CharacterJoint cj = p.Body.gameObject.AddComponent<CharacterJoint>();
                cj.connectedBody = parts[p.Parent].Body;
                cj.autoConfigureConnectedAnchor = true;
                // The joint pivot is this part's own bone origin.
                cj.anchor = p.Body.transform.InverseTransformPoint(bones[p.Bone].position);
                cj.axis = Vector3.right;
                cj.swingAxis = Vector3.forward;
                cj.enableProjection = true;
                cj.projectionDistance = 0.04f;
                cj.projectionAngle = 25f;
                cj.enablePreprocessing = false;
                // Twist limited to ±40°, swings to 70° and 50°.
                SoftJointLimit tw = cj.lowTwistLimit; tw.limit = -40f; cj.lowTwistLimit = tw;
                SoftJointLimit tw2 = cj.highTwistLimit; tw2.limit = 40f; cj.highTwistLimit = tw2;
                SoftJointLimit sw1 = cj.swing1Limit; sw1.limit = 70f; cj.swing1Limit = sw1;
                SoftJointLimit sw2 = cj.swing2Limit; sw2.limit = 50f; cj.swing2Limit = sw2;
                joints.Add(cj);
            }
            Limp = true;
        }
        else
        {
            foreach (Part p in parts) p.Body.AddForce(Vector3.ClampMagnitude(velocity, 10f), ForceMode.VelocityChange);
        }
        if (seconds <= 0f) { permanentLimp = true; return; }
        limpUntil = Mathf.Max(limpUntil, Time.time + seconds);
    }

    /// <summary>
    /// Rebuilds Position and Heading from the hips part, then returns every part to kinematic with
    /// its original drag.
    /// </summary>
    private void Recover()
    {
        // Align with where he fell so the kinematic drive resumes without popping to the start pose.
        foreach (Joint j in joints) if (j) Destroy(j);
        joints.Clear();
        Vector3 at = parts[0].Body.position;
        // Ground probe reaches 8 * S; on a miss ground is one scale unit below the hips.
        RaycastHit gh; groundY = UWorld.Ground(at, 1.0f, 8f * S, out gh) ? gh.point.y : at.y - S;
        Position = new Vector3(at.x, groundY, at.z);
        Vector3 f = UWorld.Flat(bones[hips].forward);
        // When the hips face nearly straight up or down, the old heading is kept.
        if (f.sqrMagnitude > 0.01f) Heading = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        foreach (Part p in parts)
        { p.Body.velocity = Vector3.zero; p.Body.angularVelocity = Vector3.zero;
          p.Body.isKinematic = true; p.Body.useGravity = false; p.Body.drag = 0.3f; p.Body.angularDrag = 3f; }
        Limp = false;
        Velocity = Vector3.zero; VerticalSpeed = 0f; knock = Vector3.zero;
        airMode = false; FlightAltitude = 0f;
        Pose(0f);
        FollowParts(true);
    }

    internal bool Recovered { get { return !Limp; } }

    internal bool Shattered { get; private set; }
    /// <summary>Latch the break; movement stops and the glow fades until the body is hidden.</summary>
    internal void MarkShatterPending()
    {
        shatterPending = true;
        DesiredVelocity = Vector3.zero;
        FlightAltitude = 0f;
        SetGlow(0f);
    }
    /// <summary>
    /// Current world pose of any bone by index.
    /// </summary>
    internal void BonePose(int bone, out Vector3 pos, out Quaternion rot)
    { pos = bones[bone].position; rot = bones[bone].rotation; }
    /// <summary>
    /// World velocity including knockback and vertical speed.
    /// </summary>
    internal Vector3 BreakVelocity { get { return Velocity + knock + Vector3.up * VerticalSpeed; } }

    /// <summary>
    /// Runs once: destroys the parts and hides the root, but leaves Built set and the body
    /// registered, so Dispose still cleans up.
    /// </summary>
    internal void HideBody()
    {
        if (Shattered) return;
        Shattered = true; shatterPending = false;
        foreach (Joint j in joints) if (j) Destroy(j);
        joints.Clear();
        foreach (Part p in parts) if (p.Body) Destroy(p.Body.gameObject);
        parts.Clear(); own.Clear();
        if (root) root.gameObject.SetActive(false);
    }

    /// <summary>
    /// While limp, each part gets half of the push capped at 8. Otherwise any downward part is
    /// dropped and the horizontal part is scaled and capped: a primary hit of (10, 0, 0) adds 5.5,
    /// and a second one is capped at 7.
    /// </summary>
    internal void Knock(Vector3 v)
    {
        if (!Built) return;
        if (Limp) { foreach (Part p in parts) if (p.Body) p.Body.AddForce(Vector3.ClampMagnitude(v, 8f) * 0.5f, ForceMode.VelocityChange); return; }
        v.y = Mathf.Max(0f, v.y);
        knock += UWorld.Flat(v) * (Primary ? 0.55f : 0.85f);
        knock = Vector3.ClampMagnitude(knock, Primary ? 7f : 10f);
        // Upward pushes above 2 lift a flying body by 0.4 of that, up to 4.
        if (v.y > 2f && airMode) VerticalSpeed = Mathf.Min(VerticalSpeed + v.y * 0.4f, 4f);
    }

    internal float KnockSpeed { get { return knock.magnitude; } }

    internal void StartAirborne(float altitude)
    {
        // Clamped to 9 world units. The body starts that high in flight mode with no altitude
        // requested, so it drops and lands.
        altitude = Mathf.Clamp(altitude, 0f, 9f);
        // Flight is on only above 0.05; FlightAltitude is zeroed, so FixedStep brings the body
        // down.
        Position.y = groundY + altitude;
        airMode = altitude > 0.05f;
        FlightAltitude = 0f;
        VerticalSpeed = 0f;
        if (Built) { Pose(0f); FollowParts(true); }
    }

    /// <summary>
    /// Shared buffer: each cast sees at most 16 hits.
    /// </summary>
    private static readonly RaycastHit[] wallHits = new RaycastHit[16];
    /// <summary>
    /// Counts only scenery hits beyond the cast start whose normal has y below 0.6, so walls and
    /// steep slopes block but floors and ramps do not.
    /// </summary>
    private bool Wall(Vector3 from, Vector3 dir, float dist)
    {
        int n = Physics.SphereCastNonAlloc(from, 0.32f * S, dir, wallHits, dist, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider c = wallHits[i].collider;
            if (wallHits[i].distance > 0f && UWorld.IsScenery(c) && wallHits[i].normal.y < 0.6f) return true;
        }
        return false;
    }

    private void FixedUpdate()
    {
        Prof.Begin(1);
        try
        {
            // Equal values mean the capsule state no longer matches the flag.
            if (partsOn == Prof.NoHitboxes)
            { partsOn = !Prof.NoHitboxes; foreach (Part p in parts) if (p.Shape) p.Shape.enabled = partsOn; }
            FixedStep();
        }
        finally { Prof.End(1); }
    }
    /// <summary>
    /// Order matters: limp handling, then frozen, turning, velocity, wall check, ground check,
    /// vertical motion, and finally moving the native bodies and parts.
    /// </summary>
    private void FixedStep()
    {
        if (!Built || Shattered) return;
        float dt = Time.fixedDeltaTime;

        if (shatterPending) { Velocity = Vector3.zero; knock = Vector3.zero; }

        if (Limp)
        {
            // Stand back up only once the limp time is over and the body has settled.
            if (!permanentLimp && Time.time >= limpUntil &&
                parts[0].Body.velocity.magnitude < 2.5f) Recover();
            else { CarryNative(); return; }
        }
        if (Frozen) { Velocity = Vector3.zero; VerticalSpeed = 0f; DesiredVelocity = Vector3.zero;
            CarryNative(); FollowParts(false); return; }

        Vector3 d = UWorld.Flat(DesiredFacing);
        if (d.sqrMagnitude > 0.001f)
            Heading = Mathf.MoveTowardsAngle(Heading, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, TurnRate * dt);

        // With Accel 14, S 1 and a 0.02 s step, speed changes by at most 0.28 per step.
        Velocity = Vector3.MoveTowards(Velocity, UWorld.Flat(DesiredVelocity), Accel * S * dt);
        knock = Vector3.MoveTowards(knock, Vector3.zero, 9f * dt);
        Vector3 step = (Velocity + knock) * dt;
        // A stopped wall hit keeps 30% of Velocity and clears knockback.
        if (step.sqrMagnitude > 1e-6f)
        {
            // Only scenery stops locomotion.
            if (Wall(Position + Vector3.up * (airMode ? 0.9f : 1.1f) * S, step.normalized, step.magnitude + 0.25f * S)) { step = Vector3.zero; Velocity *= 0.3f; knock = Vector3.zero; }
        }

        Vector3 next = Position + step;
        RaycastHit gh;
        // Probe starts 0.1 above the next point and may search 40 down.
        bool hit = UWorld.Ground(next + Vector3.up * 0.1f, 1.2f * S, 40f, out gh);
        // On a miss, ground is put 30 below so a flying body keeps descending.
        float ground = hit ? gh.point.y : groundY - 30f;
        // On foot, a rise too tall to step up blocks the move, and so does no ground at all.
        if (!airMode && hit && ground - Position.y > 0.55f * S) { next = Position; ground = groundY; Velocity *= 0.2f; }
        if (!hit && !airMode) { next = Position; ground = groundY; Velocity = Vector3.zero; knock = Vector3.zero; }
        // Ground height is updated even when the move was refused.
        groundY = ground;

        if (FlightAltitude > 0.05f) airMode = true;
        if (airMode)
        {
            // Climb speed aims at the height error times 2.2, within -4.5 to 5: a body 2 below its
            // target aims at 4.4 up.
            float target = Mathf.Clamp((groundY + Mathf.Clamp(FlightAltitude, 0f, 9f * S) - next.y) * 2.2f, -4.5f, 5f);
            VerticalSpeed = Mathf.MoveTowards(VerticalSpeed, target, 12f * dt);
            // A ceiling just above the head stops the climb.
            if (VerticalSpeed > 0f && Wall(next + Vector3.up * 1.6f * S, Vector3.up, VerticalSpeed * dt + 0.3f * S)) VerticalSpeed = 0f;
            next.y += VerticalSpeed * dt;
            // Touching ground ends flight only when no altitude is requested.
            if (next.y <= groundY + 0.02f) { next.y = groundY; if (FlightAltitude <= 0.05f) { airMode = false; VerticalSpeed = 0f; } }
        }
        else if (next.y - groundY > 0.6f * S)      // stepped off a wall: free-fall, land
        { fallSpeed = Mathf.Min(fallSpeed + 22f * dt, 20f); next.y = Mathf.Max(groundY, next.y - fallSpeed * dt); }
        else
        { fallSpeed = 0f; next.y = Mathf.Lerp(next.y, groundY, Mathf.Clamp01(18f * dt)); }

        // A non-finite result leaves Position unchanged.
        if (UWorld.Finite(next)) Position = next;
        if (Primary && Altitude > Diag.MaxAltitude) Diag.MaxAltitude = Altitude;
        CarryNative();
        FollowParts(false);
    }

    private void LateUpdate()
    {
        Prof.Begin(2);
        try
        {
            // Hidden skins skip the skinning pass; colliders and bone transforms keep updating.
            if (skin && skin.enabled == Prof.HideSkins) skin.enabled = !Prof.HideSkins;
            LateStep();
        }
        finally { Prof.End(2); }
    }
    /// <summary>
    /// HideNative and the glow still update while limp or frozen.
    /// </summary>
    private void LateStep()
    {
        if (!Built || Shattered) return;

        if (Time.time >= nextHide) { nextHide = Time.time + 1f; HideNative(); }
        UpdateGlow();
        if (Limp) { FromRagdoll(); return; }
        if (Frozen) return;

        Pose(Time.deltaTime);
        Action after = AfterPose;
        if (after != null) after();
    }

    /// <summary>
    /// Inverse of FollowParts: each bone with a part is placed from its rigidbody, and bones
    /// without parts move with their parents.
    /// </summary>
    private void FromRagdoll()
    {
        for (int i = 0; i < parts.Count; i++)
        {
            Part p = parts[i];
            if (!p.Body) continue;
            Quaternion r = p.Body.rotation * Quaternion.Inverse(p.RotOffset);
            bones[p.Bone].SetPositionAndRotation(p.Body.position - r * p.PosOffset, r);
        }
    }

    private static Quaternion Sample(UltronAssets.Clip c, float ph, int b)
    {
        // Frames span Rot.Length - 1 intervals: with 31 frames, phase 0.5 gives f = 15, exactly
        // frame 15.
        float f = Mathf.Repeat(ph, 1f) * (c.Rot.Length - 1);
        int i = Mathf.FloorToInt(f), j = Mathf.Min(i + 1, c.Rot.Length - 1);
        return Quaternion.Slerp(c.Rot[i][b], c.Rot[j][b], f - i);
    }

    private static float SampleHipsY(UltronAssets.Clip c, float ph)
    {
        // Uses Rot.Length for the frame count, so Hips needs at least that many entries.
        float f = Mathf.Repeat(ph, 1f) * (c.Rot.Length - 1);
        int i = Mathf.FloorToInt(f), j = Mathf.Min(i + 1, c.Rot.Length - 1);
        return Mathf.Lerp(c.Hips[i].y, c.Hips[j].y, f - i);
    }

    /// <summary>
    /// Amplitude aims at full gait at 0.9 * S speed, and runMix goes from 0 at 2.1 * S to 1 at 3.6
    /// * S. With dt 0, as in Build and Recover, nothing eases or advances, so both keep their
    /// values.
    /// </summary>
    private void Pose(float dt)
    {
        float spd = UWorld.Flat(Velocity).magnitude;
        float target = Mathf.Clamp01(spd / (0.9f * S));
        runMix = Mathf.MoveTowards(runMix, Mathf.Clamp01((spd - 2.1f * S) / (1.5f * S)), 3f * dt);
        if (airMode) target = 0f;
        amp = Mathf.MoveTowards(amp, target, 4f * dt);

        float stride = Mathf.Lerp(1.45f, 2.7f, runMix) * S;
        // At speed 1.8, S 1 and runMix 0 the stride is 1.45, so phase advances about 1.24 cycles
        // per second.
        phase = Mathf.Repeat(phase + spd * dt / stride, 1f);

        UltronAssets.Clip wc = UltronAssets.Walk, rc = UltronAssets.Run;
        Quaternion[] mean = UltronAssets.Mean;
        for (int i = 0; i < bones.Length; i++)
        {
            Quaternion blended = Quaternion.Slerp(Sample(wc, phase, i), Sample(rc, phase, i), runMix);
            // Amplitude blends from the mean pose toward the clip, so a standing body holds the
            // mean pose.
            local[i] = Quaternion.Slerp(mean[i], blended, amp);
            bones[i].localRotation = local[i];
        }

        float hipsY = (Mathf.Lerp(SampleHipsY(wc, phase), SampleHipsY(rc, phase), runMix) - meanHipsY) * amp;
        Vector3 rest = UltronAssets.RestPos[hips];
        bones[hips].localPosition = new Vector3(rest.x, rest.y + hipsY, rest.z);

        // The root is placed after the local rotations and before the overlays, which read world
        // positions.
        root.SetPositionAndRotation(Position, Facing);
        Vector3 up = Vector3.up, right = Right, fwd = Forward;

        if (airMode)
        {
            // Forward speed pitches the hips up to 28°, and LegTuck bends the knees further.
            float tilt = Mathf.Clamp(Vector3.Dot(Velocity, fwd) / (6f * S), -1f, 1f);
            Rotate(hips, right, 8f + 20f * tilt);
            Rotate(lUp, right, -10f - 8f * LegTuck); Rotate(rUp, right, -4f - 8f * LegTuck);
            Rotate(lLeg, right, 18f + 40f * LegTuck); Rotate(rLeg, right, 10f + 40f * LegTuck);
        }

        // Feet are read before the crouch so the leg IK keeps them where they were.
        Vector3 tl = bones[lFoot].position, tr = bones[rFoot].position;
        if (Crouch > 0.01f)
        {
            // Hips drop by up to 0.28 model units, since root scaling makes that 0.28 * S in world
            // units.
            bones[hips].localPosition = new Vector3(rest.x, rest.y + hipsY - Crouch * 0.28f, rest.z);
            TwoBone(lUp, lLeg, lFoot, tl + up * Crouch * 0.05f * S, bones[lLeg].position + fwd * S, 1f);
            TwoBone(rUp, rLeg, rFoot, tr + up * Crouch * 0.05f * S, bones[rLeg].position + fwd * S, 1f);
        }
        if (Mathf.Abs(Lean) > 0.1f) { Rotate(spine, right, Lean * 0.35f); Rotate(spine1, right, Lean * 0.35f); Rotate(spine2, right, Lean * 0.3f); }
        if (Mathf.Abs(Twist) > 0.1f) { Rotate(spine, up, Twist * 0.25f); Rotate(spine1, up, Twist * 0.35f); Rotate(spine2, up, Twist * 0.4f); Rotate(head, up, -Twist * 0.5f); }
        if (LookAt.HasValue)
        {
            Vector3 want = UWorld.Flat(LookAt.Value - bones[head].position);
            Vector3 have = UWorld.Flat(bones[head].forward);
            if (want.sqrMagnitude > 0.01f && have.sqrMagnitude > 0.01f)
                Rotate(head, up, Mathf.Clamp(Vector3.SignedAngle(have, want, up), -55f, 55f) * 0.8f);
        }

        if (ArmWL > 0.001f) TwoBone(lArm, lFore, lHand, ArmTL, PoleL, ArmWL);
        if (ArmWR > 0.001f) TwoBone(rArm, rFore, rHand, ArmTR, PoleR, ArmWR);
        // The right leg bends toward a point ahead and above its knee.
        if (KickW > 0.001f) TwoBone(rUp, rLeg, rFoot, KickT, bones[rLeg].position + fwd * S + up * 0.4f * S, KickW);
        if (PointW > 0.001f)
        {
            bones[rIndex].localRotation = Quaternion.Slerp(bones[rIndex].localRotation, indexStraight, PointW);
            Vector3 tip = FingerTip - bones[rIndex].position;
            Vector3 want = PointAt - bones[rIndex].position;
            if (tip.sqrMagnitude > 1e-6f && want.sqrMagnitude > 1e-4f)
            {
                Quaternion q = Quaternion.FromToRotation(tip, want);
                float ang; Vector3 axis;
                q.ToAngleAxis(out ang, out axis);
                // Turns the hand so the fingertip aims at PointAt, at most 75° at full weight.
                bones[rHand].rotation = Quaternion.AngleAxis(Mathf.Min(ang, 75f) * PointW, axis) * bones[rHand].rotation;
            }
        }
    }

    /// <summary>
    /// Spins a bone about a world axis.
    /// </summary>
    private void Rotate(int b, Vector3 axis, float deg) { bones[b].rotation = Quaternion.AngleAxis(deg, axis) * bones[b].rotation; }

    /// <summary>
    /// Two-bone IK by the law of cosines: with both bones length 1 and reach 1, cosA is 0.5, so the
    /// upper bone opens 60° from the reach axis toward the pole.
    /// </summary>
    private void TwoBone(int ia, int ib, int ic, Vector3 target, Vector3 pole, float weight)
    {
        Transform a = bones[ia], b = bones[ib], c = bones[ic];
        Vector3 p0 = a.position, p1 = b.position, p2 = c.position;
        float l1 = (p1 - p0).magnitude, l2 = (p2 - p1).magnitude;
        if (l1 < 1e-4f || l2 < 1e-4f) return;
        Vector3 axis = target - p0;
        // Reach is kept just inside the reachable range so the triangle never goes flat.
        float d = Mathf.Clamp(axis.magnitude, Mathf.Abs(l1 - l2) + 1e-3f, l1 + l2 - 1e-3f);
        Vector3 n = axis.sqrMagnitude > 1e-6f ? axis.normalized : (p2 - p0).normalized;
        Vector3 pv = pole - p0;
        // The pole is projected off the reach axis; when it lies on the axis the current middle
        // joint is used, and then world up.
        pv -= n * Vector3.Dot(pv, n);
        if (pv.sqrMagnitude < 1e-6f) { pv = p1 - p0 - n * Vector3.Dot(p1 - p0, n); if (pv.sqrMagnitude < 1e-6f) pv = Vector3.up; }
        pv.Normalize();

        float cosA = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2f * l1 * d), -1f, 1f);
        float sinA = Mathf.Sqrt(1f - cosA * cosA);
        Vector3 m = p0 + n * l1 * cosA + pv * l1 * sinA;

        Quaternion r1 = a.rotation;
        Quaternion t1 = Quaternion.FromToRotation(p1 - p0, m - p0) * r1;
        a.rotation = Quaternion.Slerp(r1, t1, weight);

        Quaternion r2 = b.rotation;
        // Positions are read again because moving the upper bone moved its children.
        p1 = b.position; p2 = c.position;
        Quaternion t2 = Quaternion.FromToRotation(p2 - p1, p0 + n * d - p1) * r2;
        b.rotation = Quaternion.Slerp(r2, t2, weight);
    }

    // Emission is written through the MaterialPropertyBlock; everything that scales it goes through glow.
    internal void SetGlow(float level) { glowTarget = level; }
    /// <summary>
    /// Pulses never shrink an active pulse: the larger amount and later end win.
    /// </summary>
    internal void Pulse(float extra, float seconds) { pulseAmount = Mathf.Max(pulseAmount, extra); pulseUntil = Mathf.Max(pulseUntil, Time.time + seconds); }
    internal float GlowLevel { get { return glow; } }
    private void UpdateGlow()
    {
        float want = glowTarget;
        // The pulse flickers between 0.2 and 1.0 of its amount.
        if (Time.time < pulseUntil) want += pulseAmount * (0.6f + 0.4f * Mathf.Sin(Time.time * 22f));
        else pulseAmount = 0f;
        float prev = glow;
        // Glow falls at 2.2 per second and rises at 6; the block is rewritten only when the value
        // changed.
        glow = Mathf.MoveTowards(glow, want, (want < glow ? 2.2f : 6f) * Time.deltaTime);
        if (!Mathf.Approximately(prev, glow)) ApplyGlow();
    }
    private void ApplyGlow()
    {
        if (!skin) return;
        skin.GetPropertyBlock(mpb);
        mpb.SetColor("_EmissionColor", glowColor * glow);
        skin.SetPropertyBlock(mpb);
    }

    /// <summary>
    /// restoreNative re-enables only the renderers and behaviours this body turned off; the native
    /// rigidbodies stay kinematic.
    /// </summary>
    internal void Dispose(bool restoreNative)
    {
        // Do not tear the generated model down twice.
        if (!Built && root == null) return;
        Built = false;
        all.Remove(this);
        foreach (Joint j in joints) if (j) Destroy(j);
        joints.Clear();
        foreach (Part p in parts) if (p.Body) Destroy(p.Body.gameObject);
        parts.Clear(); own.Clear();
        if (root) Destroy(root.gameObject);
        root = null;
        if (restoreNative)
        {
            foreach (Renderer r in hidden) if (r) r.forceRenderingOff = false;
            foreach (Behaviour b in disabled) if (b) b.enabled = true;
        }
        hidden.Clear(); disabled.Clear();
        // Clears the unit's link only when it still points at this body.
        if (Self != null && ReferenceEquals(Self.Body, this)) Self.Body = null;
    }
    /// <summary>
    /// Destroying the component disposes it without restoring the native unit.
    /// </summary>
    private void OnDestroy() { Dispose(false); }
    internal static void DisposeAll()
    {
        // Iterates a copy because Dispose removes entries from all.
        foreach (UltronBody b in all.ToArray()) if (b) Destroy(b);
        all.Clear();
    }
}
}
