using NorsaVia.Character;
using NorsaVia.Player;
using NorsaVia.UI;
using UnityEngine;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// The snack machine (<c>cafe_vending_machine</c>): any guest walks up to it, presses the
    /// buttons and takes a snack. Now and then it sticks and the guest gives it a thump.
    /// </summary>
    public static class VendingMachine
    {
        public const string ItemId = "cafe_vending_machine";

        /// <summary>Share of uses where the machine sticks.</summary>
        public const float StuckChance = 0.2f;

        /// <summary>Walks the local player to the machine, then plays the snack routine
        /// ("vend", or "vendfail" when it sticks) for everyone in the room.</summary>
        public static void Use(FurnitureObject machine)
        {
            if (machine == null || machine.Data == null || machine.Data.id != ItemId) return;
            PlayerController player = Object.FindFirstObjectByType<PlayerController>();
            if (player == null) return;
            if (!player.WalkToAndDo(machine, () =>
                {
                    Character3DDirect ch = player.GetComponent<Character3DDirect>();
                    if (ch != null) ch.FacePoint(machine.transform.position);
                    CharacterActs.PerformLocal(Random.value < StuckChance ? "vendfail" : "vend");
                }))
                Object.FindFirstObjectByType<ToastNotificationUI>()?.ShowToast(
                    "!", "Snack Machine", "You cannot get to the machine. Something is in the way.",
                    new Color(0.95f, 0.45f, 0.40f));
        }
    }
}
