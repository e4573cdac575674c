using System.Collections.Generic;
using UnityEngine;
using NorsaVia.Character;
using NorsaVia.Network;
using NorsaVia.Player;
using NorsaVia.Room;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// Counter flap: opens when the local player or a remote avatar is nearby,
    /// closes again after. A locked flap only opens for the room owner.
    /// </summary>
    public class CounterFlap : MonoBehaviour
    {
        private const float OpenWithin = 0.95f;   // opens inside this distance
        private const float CloseBeyond = 1.15f;  // closes beyond this one, so it does not flicker at the edge

        private Animation anim;
        private bool open;
        private Transform[] walkers = new Transform[0];
        private float nextScan;
        private FurnitureObject self;
        private string ownerId;

        private void Start()
        {
            self = GetComponent<FurnitureObject>(); // the Lock toggle lives there
            anim = GetComponentInChildren<Animation>();
            if (anim == null) { enabled = false; return; }
            anim.playAutomatically = false;
            anim.Play("Closed");
        }

        private void Update()
        {
            // who counts as a walker is rescanned twice a second
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.5f;
                bool locked = self != null && self.Locked;
                var rooms = Object.FindFirstObjectByType<RoomManager>();
                ownerId = rooms != null && rooms.CurrentRoom != null ? rooms.CurrentRoom.owner_id : null;
                string me = Network.SupabaseClient.Instance != null ? Network.SupabaseClient.Instance.UserId : null;
                var list = new List<Transform>();
                foreach (var p in Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None))
                    if (!locked || (ownerId != null && ownerId == me)) list.Add(p.transform); // a locked flap only opens for the room owner
                foreach (var rp in Object.FindObjectsByType<RemotePlayer>(FindObjectsSortMode.None))
                    if (!locked || (ownerId != null && rp.UserId == ownerId)) list.Add(rp.transform);
                walkers = list.ToArray();
            }

            float dist = float.MaxValue;
            Vector3 p0 = transform.position;
            foreach (var w in walkers)
            {
                if (w == null) continue;
                Vector3 d = w.position - p0; d.y = 0f;
                if (d.magnitude < dist) dist = d.magnitude;
            }

            if (!open && dist < OpenWithin)
            {
                open = true;
                anim.CrossFade("Opening", 0.05f);
            }
            else if (open && dist > CloseBeyond)
            {
                open = false;
                anim.CrossFade("Closing", 0.05f);
            }
        }
    }
}
