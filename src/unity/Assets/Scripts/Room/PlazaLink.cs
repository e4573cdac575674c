using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// A clickable object in the plaza that opens the room it represents.
    /// </summary>
    public class PlazaLink : MonoBehaviour
    {
        public string slug;
        public bool opensCard;          // true → peek/preview the full room profile first
        public RoomData info;           // room profile shown when opensCard is set

        public static PlazaLink PickAt(Ray ray)
        {
            // Nearest hit FIRST. RaycastAll returns hits in no guaranteed order, so sort by
            // distance before looking for a link.
            RaycastHit[] hits = Physics.RaycastAll(ray, 60f);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit h in hits)
            {
                if (h.collider == null) continue;
                PlazaLink link = h.collider.GetComponent<PlazaLink>();
                if (link != null) return link;
            }

            return null;
        }

        public void Activate()
        {
            if (opensCard)
            {
                PlazaRoomSetup.OpenCard(info);
                return;
            }
            PlazaRoomSetup.JoinBySlug(slug);
        }
    }
}
