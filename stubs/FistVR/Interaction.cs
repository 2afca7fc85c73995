// Stand-in for the game's (FistVR) interactive objects: what a hand holds, physical items, alternate
// grips, quick belt slots and pointables (the real game assembly is not available here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    /// <summary>Anything a hand can hold.</summary>
    public class FVRInteractiveObject : MonoBehaviour
    {
        public bool IsHeld;

        /// <summary>The hand holding this, or null.</summary>
        public FVRViveHand m_hand;

        /// <summary>Called by the hand that takes hold of this.</summary>
        public virtual void BeginInteraction(FVRViveHand hand)
        {
            IsHeld = true;
            m_hand = hand;
        }

        /// <summary>Called every frame by the hand holding this.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UpdateInteraction(FVRViveHand hand)
        {
        }

        /// <summary>Called by the hand that lets go of this.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void EndInteraction(FVRViveHand hand)
        {
            IsHeld = false;
            m_hand = null;
        }

        /// <summary>Makes the holding hand let go.</summary>
        public virtual void ForceBreakInteraction()
        {
            if (!IsHeld) return;
            FVRViveHand hand = m_hand;
            if (hand != null && ReferenceEquals(hand.CurrentInteractable, this)) hand.CurrentInteractable = null;
            EndInteraction(hand);
        }
    }

    /// <summary>An item with a body: what the vault saves and the board stores.</summary>
    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public FVRObject ObjectWrapper;
        public bool IsPickUpLocked;
        public bool IsAltHeld;
        public FVRQuickBeltSlot QuickbeltSlot;
        public List<FVRFireArmAttachmentMount> AttachmentMounts = new List<FVRFireArmAttachmentMount>();

        /// <summary>The attachments registered with this item (those on its own mounts).</summary>
        public List<FVRFireArmAttachment> Attachments = new List<FVRFireArmAttachment>();

        /// <summary>A container's slots.</summary>
        public FVRQuickBeltSlot[] Slots = new FVRQuickBeltSlot[0];

        /// <summary>Host side: false for items the vault does not save.</summary>
        public bool IsSaveLoadable = true;

        private Rigidbody m_rb;
        private bool m_isKinematicLocked;
        private Vector3 m_grabPos;
        private Quaternion m_grabRot = Quaternion.identity;

        /// <summary>The item's own Rigidbody, or null when it has none.</summary>
        public Rigidbody RootRigidbody
        {
            get
            {
                if (m_rb == null) m_rb = GetComponent<Rigidbody>();
                return m_rb;
            }
            set { m_rb = value; }
        }

        /// <summary>Host side: whether SetIsKinematicLocked holds the item still.</summary>
        public bool IsKinematicLocked { get { return m_isKinematicLocked; } }

        public virtual bool GetIsSaveLoadable()
        {
            return IsSaveLoadable;
        }

        public void SetIsKinematicLocked(bool b)
        {
            m_isKinematicLocked = b;
            if (RootRigidbody != null) RootRigidbody.isKinematic = b;
        }

        public void RegisterAttachment(FVRFireArmAttachment a)
        {
            if (a != null && !Attachments.Contains(a)) Attachments.Add(a);
        }

        public void DeRegisterAttachment(FVRFireArmAttachment a)
        {
            Attachments.Remove(a);
        }

        /// <summary>Puts the item into a slot (null takes it out of its slot).</summary>
        public void SetQuickBeltSlot(FVRQuickBeltSlot slot)
        {
            if (QuickbeltSlot != null && ReferenceEquals(QuickbeltSlot.CurObject, this)) QuickbeltSlot.CurObject = null;
            QuickbeltSlot = slot;
            if (slot == null) return;
            if (slot.CurObject != null && !ReferenceEquals(slot.CurObject, this)) slot.CurObject.QuickbeltSlot = null;
            slot.CurObject = this;
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            if (QuickbeltSlot != null) SetQuickBeltSlot(null);
            base.BeginInteraction(hand);
            // The item keeps where it was taken relative to the hand.
            Transform h = hand.transform;
            Quaternion inv = Quaternion.Inverse(h.rotation);
            m_grabPos = inv * (transform.position - h.position);
            m_grabRot = inv * transform.rotation;
        }

        /// <summary>A held item follows the hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            Transform h = hand.transform;
            transform.position = h.position + h.rotation * m_grabPos;
            transform.rotation = h.rotation * m_grabRot;
        }
    }

    /// <summary>A second grip on an item (a foregrip): holding it alt-holds its item.</summary>
    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            if (PrimaryObject != null) PrimaryObject.IsAltHeld = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            if (PrimaryObject != null) PrimaryObject.IsAltHeld = false;
        }
    }

    /// <summary>A slot an item can sit in (the player's quick belt, or inside a container).</summary>
    public class FVRQuickBeltSlot : MonoBehaviour
    {
        public FVRPhysicalObject CurObject;
    }

    /// <summary>Something the hands' pointer acts on: each frame a hand points at it, OnPoint.</summary>
    public class FVRPointable : MonoBehaviour
    {
        public float MaxPointingRange = 1f;

        /// <summary>True from a hand's OnPoint until its EndPoint.</summary>
        protected bool IsBeingPointedAt;

        public virtual void OnPoint(FVRViveHand hand)
        {
            IsBeingPointedAt = true;
        }

        public virtual void EndPoint(FVRViveHand hand)
        {
            IsBeingPointedAt = false;
        }
    }
}
