/*
 * Drives a flare gun's break-open barrel from a second grip instead of the gun's built-in hinge
 * animation. Awake records the grip's closed point and computes its fully open point by rotating
 * it about the hinge by RotOut, in the hinge parent's space. UpdateInteraction projects the
 * holding hand onto that stroke to pose and latch the barrel. When the barrel is open and unheld,
 * FVRUpdate runs a gravity-and-flick swing simulation instead. Both paths share m_currentAngle,
 * m_angularVelocity and the m_hasOpened arming flag, and both close the gun through
 * SnapShutFromPhysics, since any Closing state is turned back to Open.
 */
using UnityEngine;
using FistVR;

public class FlaregunBarrelHandle : FVRAlternateGrip
{
    [Header("Flaregun Reference")]
    [Tooltip("Reference to the parent Flaregun. Automatically resolved from parent if unassigned.")]
    public Flaregun TargetFlaregun;

    /// <summary>
    /// Closed and open grip points are both kept in the hinge parent's local space, so they stay
    /// valid as the gun moves.
    /// </summary>
    private Vector3 m_closedLocalPos;
    private Vector3 m_openLocalPos;
    /// <summary>
    /// Unit direction from the open point to the closed point; m_travelDist is that stroke's length
    /// and is used to normalize hand progress.
    /// </summary>
    private Vector3 m_closingDir;
    private float m_travelDist;
    /// <summary>
    /// Arming flag: closing can latch only after the barrel has been opened past the arm threshold,
    /// so a barrel that has not swung out does not snap straight back shut.
    /// </summary>
    private bool m_hasOpened = false;

    // For kinematic swing simulation
    private float m_currentAngle = 0f;
    /// <summary>
    /// Degrees per second; m_currentAngle is in degrees and stays between 0 and RotOut.
    /// </summary>
    private float m_angularVelocity = 0f;
    /// <summary>
    /// Hand velocity from the previous simulated frame, differenced to estimate hand acceleration.
    /// </summary>
    private Vector3 m_lastHandVel = Vector3.zero;

    [Header("Manual Snap Thresholds")]
    [Tooltip("Fraction of the closing stroke required to snap the breach shut via hand position (0 to 1).")]
    public float SnapThreshold = 0.75f;

    [Tooltip("Hand speed along the closing direction in meters per second required to snap shut via hand motion.")]
    public float SnapVelocityThreshold = 1.2f;

    /// <summary>
    /// Compared against hand progress measured from open, so 0.4 arms once the hand is within 40%
    /// of the stroke from fully open.
    /// </summary>
    [Tooltip("Fraction of the stroke the barrel must open past to arm latching again (0 = fully open, 1 = fully closed).")]
    public float ArmLatchThreshold = 0.4f;

    [Header("Kinematic Gravity and Inertia")]
    [Tooltip("Enables simulated gravity and wrist-flick swinging without using rigidbodies or hinge joints.")]
    public bool UseKinematicPhysics = true;

    [Tooltip("Strength of gravity pulling on the barrel.")]
    public float GravityStrength = 1200f;

    [Tooltip("Sensitivity to wrist flicks and arm jerks for snapping the barrel shut.")]
    public float FlickSensitivity = 25f;

    [Tooltip("Rotational drag/damping on the barrel swing.")]
    public float AngularDamping = 6f;

    [Tooltip("Bounciness when the barrel swings open and hits RotOut.")]
    public float StopBounciness = 0.15f;

    public override void Awake()
    {
        base.Awake();

        if (TargetFlaregun == null)
        {
            TargetFlaregun = GetComponentInParent<Flaregun>();
        }

        if (TargetFlaregun != null && TargetFlaregun.Hinge != null && TargetFlaregun.Hinge.parent != null)
        {
            // The hinge's parent is used because Hinge.localPosition is expressed in that space,
            // keeping the closed point and the hinge position comparable.
            Transform arch = TargetFlaregun.Hinge.parent;

            // Record the closed position in the parent's local space
            m_closedLocalPos = arch.InverseTransformPoint(transform.position);

            // Calculate the fully open position by rotating the point around the hinge
            Vector3 axisVec = GetAxisVector(TargetFlaregun.HingeAxis);
            Quaternion rot = Quaternion.AngleAxis(TargetFlaregun.RotOut, axisVec);
            Vector3 hingePos = TargetFlaregun.Hinge.localPosition;
            // Rotates the closed point about the hinge; e.g. a grip 0.1 from the hinge with RotOut
            // 60 ends 60 degrees around the axis, giving a straight-line travel of 0.1.
            m_openLocalPos = hingePos + rot * (m_closedLocalPos - hingePos);

            // Calculate stroke vectors and distances
            Vector3 openingMotion = m_closedLocalPos - m_openLocalPos;
            m_travelDist = openingMotion.magnitude;
            // Near-zero travel, as with RotOut 0 or a grip sitting on the hinge, leaves no
            // direction to normalize.
            if (m_travelDist > 0.0001f)
            {
                m_closingDir = openingMotion.normalized;
            }
            else
            {
                // Fallback to Y-up
                m_closingDir = Vector3.up;
            }
        }
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        if (TargetFlaregun == null || TargetFlaregun.Hinge == null || TargetFlaregun.Hinge.parent == null) return;

        // Force dynamic hand handles to yield control of Flaregun mechanics
        if (IsHeld && m_hand != null)
        {
            // When a different hand holds the gun, this grip registers as its AltGrip; when the
            // same hand or no hand holds the gun, an earlier registration is removed.
            if (TargetFlaregun.m_hand != null && TargetFlaregun.m_hand != m_hand)
            {
                if (TargetFlaregun.AltGrip != this)
                {
                    TargetFlaregun.AltGrip = this;
                }
            }
            else if (TargetFlaregun.AltGrip == this)
            {
                TargetFlaregun.AltGrip = null;
            }
        }

        // Cancel the built-in closing animation and keep the breach open
        if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Closing)
        {
            // Any Closing state the gun enters on its own is turned back to Open, at the fully open
            // pose, every frame, so closing only happens through SnapShutFromPhysics.
            TargetFlaregun.m_hingeState = Flaregun.HingeState.Open;
            TargetFlaregun.m_hingeLerp = 1f;
            m_currentAngle = TargetFlaregun.RotOut;
            m_angularVelocity = 0f;
            // Disarming here means the barrel must swing out past the arm threshold again before
            // gravity can close it.
            m_hasOpened = false;
        }

        // If open and the barrel is not held, run kinematic free-hanging physics
        if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Open && !IsHeld && UseKinematicPhysics)
        {
            // Runs only when unheld, because UpdateInteraction sets the pose while a hand is on
            // the barrel.
            SimulateKinematicPhysics();
        }
    }

    private void SimulateKinematicPhysics()
    {
        float dt = Time.deltaTime;
        // Skips paused or zero-time frames, which would otherwise divide the hand acceleration
        // below by almost nothing.
        if (dt <= 0.0001f) return;

        Transform arch = TargetFlaregun.Hinge.parent;
        Vector3 axisVec = GetAxisVector(TargetFlaregun.HingeAxis);
        Vector3 localAxis = arch.TransformDirection(axisVec);

        // Compute current forward vector of the barrel in world space
        Quaternion currentRot = Quaternion.AngleAxis(m_currentAngle, localAxis);
        // Rotates the gun's world forward by the current swing angle about the world-space hinge
        // axis to approximate where the barrel points.
        Vector3 forwardDir = currentRot * TargetFlaregun.transform.forward;

        // Calculate the leverage moment-arm vector: crossing world DOWN with forward pose
        Vector3 leverVec = Vector3.Cross(forwardDir, Vector3.down);

        // Compute the angular torque from gravity
        float netTorque = Vector3.Dot(localAxis, leverVec) * Mathf.Sign(TargetFlaregun.RotOut);

        // The gravity torque above is the hinge-axis component of forward crossed with down,
        // multiplied by the sign of RotOut like the hand terms below.
        float handlingTorque = 0f;
        float flickTorque = 0f;

        if (TargetFlaregun.m_hand != null)
        {
            Vector3 handVel = TargetFlaregun.m_hand.Input.VelLinearWorld;
            Vector3 handAngVel = TargetFlaregun.m_hand.Input.VelAngularWorld;

            Vector3 handAcc = (handVel - m_lastHandVel) / dt;
            m_lastHandVel = handVel;

            // Uses the negated hand acceleration as an inertial pull, so jerking the gun one way
            // swings the barrel the other.
            Vector3 dragForce = Vector3.Cross(forwardDir, -handAcc);
            handlingTorque = Vector3.Dot(localAxis, dragForce) * Mathf.Sign(TargetFlaregun.RotOut);

            // Wrist rotation about the hinge axis adds torque opposite to the wrist's spin.
            flickTorque = -Vector3.Dot(localAxis, handAngVel) * Mathf.Sign(TargetFlaregun.RotOut);
        }

        // Combine angular torques and integrate Euler velocities
        float totalTorque = netTorque * GravityStrength + (handlingTorque + flickTorque * 50f) * FlickSensitivity;
        m_angularVelocity += totalTorque * dt;

        // Apply drag and integrate Euler angle positions
        m_angularVelocity -= m_angularVelocity * AngularDamping * dt;
        // Velocity has just lost AngularDamping*dt of itself (about 6.6% with 6 at dt 0.011)
        // before this Euler step moves the angle.
        m_currentAngle += m_angularVelocity * dt;

        float rotTarget = TargetFlaregun.RotOut;
        // The bounds span 0 to RotOut whichever sign RotOut has; the open side acts as a hard stop
        // and the closed side as the latch point.
        float minAngle = Mathf.Min(0f, rotTarget);
        float maxAngle = Mathf.Max(0f, rotTarget);

        // Collision limit mechanics
        if (rotTarget > 0f)
        {
            // At the open stop only outward velocity is reflected, scaled by StopBounciness: 200
            // deg/s becomes -30 with 0.15. Reaching the stop also arms the latch.
            if (m_currentAngle >= maxAngle)
            {
                m_currentAngle = maxAngle;
                if (m_angularVelocity > 0f)
                {
                    m_angularVelocity = -m_angularVelocity * StopBounciness;
                }
                m_hasOpened = true;
            }
            else if (m_currentAngle <= 0f)
            {
                // Reaching the closed end latches only if armed; otherwise the barrel rests at 0
                // with no velocity.
                if (m_hasOpened)
                {
                    SnapShutFromPhysics();
                    return;
                }
                m_currentAngle = 0f;
                m_angularVelocity = 0f;
            }
        }
        else
        {
            // Mirror of the branch above for a negative RotOut.
            if (m_currentAngle <= minAngle)
            {
                m_currentAngle = minAngle;
                if (m_angularVelocity < 0f)
                {
                    m_angularVelocity = -m_angularVelocity * StopBounciness;
                }
                m_hasOpened = true;
            }
            else if (m_currentAngle >= 0f)
            {
                if (m_hasOpened)
                {
                    SnapShutFromPhysics();
                    return;
                }
                m_currentAngle = 0f;
                m_angularVelocity = 0f;
            }
        }

        // Example: RotOut 60 and ArmLatchThreshold 0.4 arm latching once the swing passes 36
        // degrees, 40% of the stroke from fully open, as on the hand path.
        if (Mathf.Abs(m_currentAngle) > Mathf.Abs(rotTarget) * (1f - ArmLatchThreshold))
        {
            m_hasOpened = true;
        }

        // Apply animated transforms directly
        TargetFlaregun.SetAnimatedComponent(TargetFlaregun.Hinge, m_currentAngle, FVRPhysicalObject.InterpStyle.Rotation, TargetFlaregun.HingeAxis);
        // m_hingeLerp tracks the fraction open: 1 at RotOut and 0 when closed.
        TargetFlaregun.m_hingeLerp = Mathf.Clamp01(m_currentAngle / rotTarget);
    }

    private void SnapShutFromPhysics()
    {
        // Calls the gun's Latch, then sets the hinge state, lerp and pose to closed directly
        // rather than through the gun's own closing animation.
        TargetFlaregun.Latch();
        TargetFlaregun.m_hingeLerp = 0f;
        TargetFlaregun.m_hingeState = Flaregun.HingeState.Closed;
        TargetFlaregun.SetAnimatedComponent(TargetFlaregun.Hinge, 0f, FVRPhysicalObject.InterpStyle.Rotation, TargetFlaregun.HingeAxis);

        m_currentAngle = 0f;
        m_angularVelocity = 0f;
        // Clearing the arming flag means the next close needs a fresh opening.
        m_hasOpened = false;

        if (TargetFlaregun.m_hand != null)
        {
            TargetFlaregun.m_hand.Buzz(TargetFlaregun.m_hand.Buzzer.Buzz_BeginInteraction);
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);

        if (TargetFlaregun != null)
        {
            if (TargetFlaregun.m_hand != null && TargetFlaregun.m_hand != hand)
            {
                // Grabbing with a hand other than the gun's own makes this the gun's AltGrip at
                // once, before the next FVRUpdate.
                TargetFlaregun.AltGrip = this;
            }

            if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Open)
            {
                // A barrel that is already open when grabbed is armed immediately, so pushing it
                // shut can latch without first pulling it back past ArmLatchThreshold.
                m_hasOpened = true;
            }
            else if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Closing)
            {
                // An interrupted built-in close becomes Open at angle 0 and unarmed, so the hand
                // must pull the barrel open before it can latch.
                TargetFlaregun.m_hingeState = Flaregun.HingeState.Open;
                TargetFlaregun.m_hingeLerp = 0f;
                m_currentAngle = 0f;
                m_angularVelocity = 0f;
                m_hasOpened = false;
            }
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (TargetFlaregun == null || TargetFlaregun.Hinge == null || TargetFlaregun.Hinge.parent == null) return;

        if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Closed)
        {
            if (TargetFlaregun.m_hand != null && TargetFlaregun.m_hand != hand)
            {
                TargetFlaregun.AltGrip = this;
            }
            // While closed, the grip behaves as a normal alternate grip; FunctionalityEnabled is
            // turned off for every other hinge state.
            FunctionalityEnabled = true;
            return;
        }

        FunctionalityEnabled = false;

        if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Closing)
        {
            TargetFlaregun.m_hingeState = Flaregun.HingeState.Open;
            TargetFlaregun.m_hingeLerp = 0f;
            m_currentAngle = 0f;
            m_angularVelocity = 0f;
            m_hasOpened = false;
        }

        if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Open)
        {
            Transform arch = TargetFlaregun.Hinge.parent;
            // Hand position is taken in the hinge parent's space to match the stored open and
            // closed points.
            Vector3 localPos = arch.InverseTransformPoint(hand.Input.Pos);
            Vector3 displacement = localPos - m_openLocalPos;
            float align = Vector3.Dot(displacement, m_closingDir);
            // Progress is the hand's offset from the open point along the closing direction, as a
            // fraction of travel. With travel 0.1, an offset of 0.08 gives 0.8; positions behind
            // open or past closed clamp to 0 or 1.
            float progress = Mathf.Clamp01(align / m_travelDist);

            if (progress <= ArmLatchThreshold)
            {
                m_hasOpened = true;
            }

            Vector3 velLocal = arch.InverseTransformDirection(hand.Input.VelLinearWorld);
            // Only rotation is removed from the velocity, so the speed stays in the world units
            // that SnapVelocityThreshold uses.
            float handVel = Vector3.Dot(velLocal, m_closingDir);

            // Apply pose without triggering sudden physical collisions
            m_currentAngle = Mathf.Lerp(TargetFlaregun.RotOut, 0f, progress);
            m_angularVelocity = 0f; // Stop kinematic sim
            TargetFlaregun.SetAnimatedComponent(TargetFlaregun.Hinge, m_currentAngle, FVRPhysicalObject.InterpStyle.Rotation, TargetFlaregun.HingeAxis);

            // Latches when armed and either past SnapThreshold or moving at SnapVelocityThreshold
            // with more than 15% progress. For example, progress 0.3 at 1.5 m/s latches, but 0.1
            // at the same speed does not.
            if (m_hasOpened && (progress >= SnapThreshold || (handVel >= SnapVelocityThreshold && progress > 0.15f)))
            {
                SnapShutFromPhysics();
                // The holding hand is buzzed here, in addition to the buzz SnapShutFromPhysics
                // sends to the gun's hand.
                hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
            }
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);

        // Clears AltGrip only if it still points to this grip, leaving any other registration in
        // place.
        if (TargetFlaregun != null && TargetFlaregun.AltGrip == this)
        {
            TargetFlaregun.AltGrip = null;
        }
    }

    private Vector3 GetAxisVector(FVRPhysicalObject.Axis axis)
    {
        if (axis == FVRPhysicalObject.Axis.X) return Vector3.right;
        if (axis == FVRPhysicalObject.Axis.Y) return Vector3.up;
        // Any axis other than X or Y maps to forward.
        return Vector3.forward;
    }
}
