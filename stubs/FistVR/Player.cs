// Stand-in for the game's (FistVR) player: body, movement manager, hands with their input, grab
// laser and pointer, and haptics (the real game assembly is not available here).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;

        protected virtual void Awake()
        {
            if (Head != null) return;
            var head = new GameObject("Head");
            head.transform.SetParent(transform, false);
            Head = head.transform;
        }
    }

    public class FVRMovementManager : MonoBehaviour
    {
        public FVRViveHand[] Hands = new FVRViveHand[2];
        public LayerMask LM_TeleCast = (1 << 9);
        public LayerMask LM_PointSearch = (1 << 0) | (1 << 9);
    }

    /// <summary>
    /// A hand's controller state for this frame, set by the host as the controller would be read.
    /// The Down flags are the press edge: set them for one frame and clear them again (nothing
    /// clears them for you). The pointing pose follows the hand's PointingTransform whenever that
    /// moves; otherwise it keeps what the host set.
    /// </summary>
    public class HandInput
    {
        public bool TriggerDown;
        public bool GripDown;
        public bool GripPressed;
        public bool BYButtonDown;
        public bool TouchpadDown;
        public Vector2 TouchpadAxes;
        public Vector3 OneEuroPointingPos;
        public Quaternion OneEuroPointRotation = Quaternion.identity;
    }

    public class FVRHapticBuzzProfile : ScriptableObject
    {
        public float AmpMult = 1f;
    }

    /// <summary>A hand's haptics: takes a buzz and remembers the last one.</summary>
    public class FVRHaptics : MonoBehaviour
    {
        public FVRHapticBuzzProfile Buzz_BeginInteraction;
        public FVRHapticBuzzProfile Buzz_OnHoverInteractive;
        public FVRHapticBuzzProfile Buzz_OnHoverInventorySlot;

        /// <summary>Host side: the last profile buzzed and how many buzzes there were.</summary>
        public FVRHapticBuzzProfile LastBuzz;
        public int BuzzCount;

        protected virtual void Awake()
        {
            if (Buzz_BeginInteraction == null) Buzz_BeginInteraction = Profile("BeginInteraction", 1f);
            if (Buzz_OnHoverInteractive == null) Buzz_OnHoverInteractive = Profile("OnHoverInteractive", 0.5f);
            if (Buzz_OnHoverInventorySlot == null) Buzz_OnHoverInventorySlot = Profile("OnHoverInventorySlot", 0.4f);
        }

        private static FVRHapticBuzzProfile Profile(string name, float amp)
        {
            FVRHapticBuzzProfile p = ScriptableObject.CreateInstance<FVRHapticBuzzProfile>();
            p.name = name;
            p.AmpMult = amp;
            return p;
        }

        public void Buzz(FVRHapticBuzzProfile profile)
        {
            if (profile == null) return;
            LastBuzz = profile;
            BuzzCount++;
        }
    }

    /// <summary>
    /// A hand. Each frame its Update calls UpdateInteraction on what it holds; with the hand empty
    /// it casts the grab laser (B/Y on an item retrieves it) and the pointer (OnPoint / EndPoint on
    /// the FVRPointable it points at). Host side: Grab and Release.
    /// </summary>
    public class FVRViveHand : MonoBehaviour
    {
        /// <summary>How far the grab laser reaches, in metres.</summary>
        public const float GrabLaserDistance = 3f;

        public HandInput Input = new HandInput();
        public FVRInteractiveObject CurrentInteractable;
        public Transform PointingTransform;
        public LayerMask GrabLaserMask = (1 << 0) | (1 << 8) | (1 << 9);
        public LayerMask PointingLayerMask = (1 << 0) | (1 << 12);
        public bool IsInStreamlinedMode;
        public FVRHaptics Buzzer;

        private FVRPointable m_pointing;
        private Vector3 m_syncedPos;
        private Quaternion m_syncedRot;

        protected virtual void Awake()
        {
            if (PointingTransform == null)
            {
                var p = new GameObject("PointingTransform");
                p.transform.SetParent(transform, false);
                PointingTransform = p.transform;
            }
            if (Buzzer == null) Buzzer = GetComponent<FVRHaptics>();
            if (Buzzer == null) Buzzer = gameObject.AddComponent<FVRHaptics>();
            m_syncedPos = PointingTransform.position;
            m_syncedRot = PointingTransform.rotation;
            Input.OneEuroPointingPos = m_syncedPos;
            Input.OneEuroPointRotation = m_syncedRot;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            SyncPointing();

            FVRInteractiveObject held = CurrentInteractable;
            if (held == null) CurrentInteractable = null;   // also when what it held was destroyed
            else held.UpdateInteraction(this);

            if (CurrentInteractable != null)
            {
                StopPointing();
                return;
            }

            // The grab laser: B/Y pulls the item it hits into the hand.
            Transform pt = PointingTransform != null ? PointingTransform : transform;
            RaycastHit hit;
            if (Physics.Raycast(pt.position, pt.forward, out hit, GrabLaserDistance, GrabLaserMask, QueryTriggerInteraction.Collide))
            {
                FVRPhysicalObject target = ItemOf(hit.collider);
                if (target != null && Input.BYButtonDown && !target.IsPickUpLocked && !target.IsHeld)
                {
                    RetrieveObject(target);
                    StopPointing();
                    return;
                }
            }

            // The pointer, up to the scene's pointing distance and the pointable's own range.
            float range = GM.CurrentSceneSettings != null ? GM.CurrentSceneSettings.MaxPointingDistance : 1f;
            FVRPointable pointed = null;
            RaycastHit pointHit;
            if (Physics.Raycast(Input.OneEuroPointingPos, Input.OneEuroPointRotation * Vector3.forward, out pointHit, range, PointingLayerMask, QueryTriggerInteraction.Collide))
            {
                pointed = pointHit.collider.GetComponent<FVRPointable>();
                if (pointed != null && pointHit.distance > pointed.MaxPointingRange) pointed = null;
            }
            if (m_pointing != pointed) StopPointing();
            m_pointing = pointed;
            if (pointed != null) pointed.OnPoint(this);
        }

        /// <summary>The pointing pose follows the PointingTransform whenever that has moved.</summary>
        private void SyncPointing()
        {
            if (PointingTransform == null) return;
            Vector3 pos = PointingTransform.position;
            Quaternion rot = PointingTransform.rotation;
            if (pos == m_syncedPos && rot == m_syncedRot) return;
            m_syncedPos = pos;
            m_syncedRot = rot;
            Input.OneEuroPointingPos = pos;
            Input.OneEuroPointRotation = rot;
        }

        private void StopPointing()
        {
            FVRPointable was = m_pointing;
            m_pointing = null;
            if (was != null) was.EndPoint(this);
        }

        private static FVRPhysicalObject ItemOf(Collider c)
        {
            Rigidbody rb = c.attachedRigidbody;
            FVRPhysicalObject o = rb != null ? rb.GetComponent<FVRPhysicalObject>() : null;
            return o != null ? o : c.GetComponentInParent<FVRPhysicalObject>();
        }

        /// <summary>The one-round press: the touchpad's forward half, or B/Y in streamlined mode.</summary>
        internal bool OneRoundPressed()
        {
            return IsInStreamlinedMode
                ? Input.BYButtonDown
                : Input.TouchpadDown && Input.TouchpadAxes.magnitude > 0.1f && Vector2.Angle(Input.TouchpadAxes, Vector2.up) < 45f;
        }

        public void Buzz(FVRHapticBuzzProfile profile)
        {
            if (Buzzer != null) Buzzer.Buzz(profile);
        }

        /// <summary>Lets go of obj if this hand holds it.</summary>
        public void EndInteractionIfHeld(FVRInteractiveObject obj)
        {
            if (obj == null || !ReferenceEquals(CurrentInteractable, obj)) return;
            CurrentInteractable = null;
            obj.EndInteraction(this);
        }

        /// <summary>Puts the item into this hand, at the hand.</summary>
        public void RetrieveObject(FVRPhysicalObject obj)
        {
            if (obj == null) return;
            obj.transform.position = transform.position;
            obj.transform.rotation = transform.rotation;
            Take(obj);
        }

        /// <summary>Host side: takes hold of obj where it is (refused for a pick-up-locked item).</summary>
        public bool Grab(FVRInteractiveObject obj)
        {
            if (obj == null) return false;
            FVRPhysicalObject po = obj as FVRPhysicalObject;
            if (po != null && po.IsPickUpLocked) return false;
            Take(obj);
            return true;
        }

        /// <summary>Host side: lets go of what the hand holds.</summary>
        public void Release()
        {
            FVRInteractiveObject held = CurrentInteractable;
            if (held == null)
            {
                CurrentInteractable = null;
                return;
            }
            EndInteractionIfHeld(held);
        }

        private void Take(FVRInteractiveObject obj)
        {
            if (ReferenceEquals(CurrentInteractable, obj)) return;
            Release();
            // Taken over from the other hand: that hand just lets it pass, the item is not let go.
            if (obj.IsHeld && obj.m_hand != null && ReferenceEquals(obj.m_hand.CurrentInteractable, obj))
                obj.m_hand.CurrentInteractable = null;
            CurrentInteractable = obj;
            obj.BeginInteraction(this);
        }
    }
}
