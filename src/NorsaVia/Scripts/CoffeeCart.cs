using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using NorsaVia.Character;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// The espresso cart (item cafe_espresso_cart). Clicking it asks which drink
    /// the player wants; the player walks over, the cart steams while it pours,
    /// and the player is handed the cup and sits down with it.
    /// </summary>
    public class CoffeeCart : MonoBehaviour
    {
        /// <summary>The catalogue id (FurnitureCatalog: cafe_espresso_cart).</summary>
        public const string ItemId = "cafe_espresso_cart";

        /// <summary>How long one pour takes.</summary>
        private const float PourSeconds = 1.5f;
        /// <summary>One pour at a time.</summary>
        private static bool busy;
        /// <summary>Bumped by every new handoff so a finished drink only lets go of
        /// itself, not of one a guest has started since.</summary>
        private static int holdToken;

        /// <summary>The drinks on offer and the held props for each.</summary>
        public static readonly Drink[] Drinks = new Drink[]
        {
            new Drink { label = "Coffee",       article = "a coffee",       held = "held_set_1_Cup|held_Coffee_Full" },
            new Drink { label = "Espresso",     article = "an espresso",    held = "held_set_3_Cup|held_Coffee_Full" },
            new Drink { label = "Cappuccino",   article = "a cappuccino",   held = "held_set_2_Cup|held_Coffee_Whip" },
            new Drink { label = "Hot chocolate", article = "a hot chocolate", held = "held_set_3_Cup|held_Coffee_Whip" },
        };

        public class Drink
        {
            public string label;
            public string article;
            public string held;
        }

        /// <summary>All carts, so a shared pour can puff whichever one is nearest.</summary>
        public static readonly List<CoffeeCart> All = new List<CoffeeCart>();

        /// <summary>Asks which drink the player wants.</summary>
        public static void Order(FurnitureObject cart)
        {
            if (cart == null || busy) return;
            var spec = new NorsaVia.UI.MiniDialog.Spec
            {
                title = "Coffee Cart",
                body = "What would you like? It is free.",
                width = 470f,
            };
            foreach (var d in Drinks)
            {
                // Each button's lambda keeps its own drink.
                var drink = d;
                spec.buttons.Add(new NorsaVia.UI.MiniDialog.Button
                {
                    label = drink.label,
                    primary = drink == Drinks[0],
                    onClick = (text, index) => { Get(cart, drink); return false; },
                });
            }
            NorsaVia.UI.MiniDialog.Show(spec);
        }

        public static void Get(FurnitureObject cart, Drink drink)
        {
            var player = Object.FindFirstObjectByType<NorsaVia.Player.PlayerController>();
            var host = cart != null ? cart.GetComponent<CoffeeCart>() : null;
            // busy is checked again because the dialog may stay open while another pour starts.
            if (player == null || host == null || drink == null || busy) return;
            // WalkToAndDo returns false when no path reaches the cart.
            if (!player.WalkToAndDo(cart, () => host.StartCoroutine(Serve(player, host, drink))))
                Object.FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>()?.ShowToast(
                    "!", "Coffee Cart", "You cannot get to the cart. Something is in the way.", new Color(0.95f, 0.45f, 0.40f));
        }

        private static IEnumerator Serve(NorsaVia.Player.PlayerController player, CoffeeCart cart, Drink drink)
        {
            var ch = player.GetComponent<Character3DDirect>();
            var mp = Object.FindFirstObjectByType<NorsaVia.Network.MultiplayerManager>();
            if (ch == null) yield break;
            // busy is static, so one pour blocks every cart.
            busy = true;
            try
            {
                ch.FacePoint(cart.transform.position);

                // Wait at the cart while it pours and steams; the others in the
                // room see the brew through the chat marker.
                ch.PlayAction("Wait_Choosy", true, PourSeconds, null, null, null, false, 0f);
                // The extra 0.4 s lets the steam outlast the pour.
                cart.Puff(PourSeconds + 0.4f);
                if (mp != null) mp.SendChatMessage("[brew]", player.CurrentPosition);
                NorsaVia.Audio.UISoundManager.Play(NorsaVia.Audio.UISound.FurniturePlace);
                float waited = 0f;
                // Ends early as soon as the player moves.
                while (waited < PourSeconds && player != null && !player.IsMoving)
                {
                    waited += Time.deltaTime;
                    yield return null;
                }
                // Something pulled them away while it was coming up: no cup for
                // someone who has walked off.
                if (player == null || player.IsMoving) yield break;

                ch.FacePoint(cart.transform.position);
                // A quick take from the cart.
                ch.PlayAction("BookCase_Take", false, 0f);
                yield return new WaitForSeconds(0.7f);
                if (player == null) yield break;
                Debug.Log($"[CoffeeCart] poured {drink.label}");
                ch.SetExpression(Character3DDirect.EyeExpression.Happy);
                ch.SetMouthMood("Smile", 2.5f);
                Network.Analytics.Track("coffee_cart_drink");
                Object.FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>()?.ShowToast(
                    "plus-circle", "Coffee Cart", $"Here is {drink.article}. Enjoy it.", NorsaVia.UI.GlassKit.Amber);
            }
            finally
            {
                // Runs on every yield break above too, so a walk-off never leaves every cart
                // locked. It is released before sitting, so another pour can start while this
                // guest drinks.
                busy = false;
            }

            // Then find a seat and drink it there.
            yield return SitAndDrink(player, ch, drink, mp);
        }

        /// <summary>Sit down with it: walk to the nearest seat and put the cup in the
        /// hand once seated. Someone who does not sit holds it standing; the cup is
        /// let go when they rise.</summary>
        private static IEnumerator SitAndDrink(NorsaVia.Player.PlayerController player, Character3DDirect guest, Drink drink, Network.MultiplayerManager mp)
        {
            FurnitureObject seat = null;
            float best = float.MaxValue;
            foreach (var f in Object.FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None))
            {
                if (f.Data == null || !f.Data.canSitOn || f.Data.sitType == SitType.None) continue;
                float d = Vector3.Distance(player.transform.position, f.transform.position);
                // Example: a floor seat 2 m away counts as 3 m and loses to a chair 2.5 m away.
                if (f.Data.sitType == SitType.Floor) d *= 1.5f; // floor seats count as farther
                if (d < best) { best = d; seat = f; }
            }
            if (seat != null) player.WalkToAndSit(seat);
            float waited = 0f;
            // Waits for the sit to finish for at most 15 s. With no seat found it does not wait at
            // all.
            while (seat != null && player != null && !player.IsSitting && waited < 15f) { waited += Time.deltaTime; yield return null; }
            if (player == null || guest == null) yield break;
            if (!player.IsSitting)
            {
                // They did not sit down: hold the cup standing.
                player.StartCoroutine(Network.RemotePlayer.HoldCoffeeStanding(guest, drink.held));
                yield break;
            }

            // onto the hand
            guest.SetHeldItemTransient(drink.held);
            // Floor seats skip Sofa_Served. If that action cannot play, enjoying starts at once;
            // otherwise the callback passed to it starts enjoying.
            if ((seat != null && seat.Data.sitType == SitType.Floor) || !guest.PlayAction("Sofa_Served", false, 0f, null,
                    () => Network.RemotePlayer.StartEnjoying(guest, false, drink.held)))
                Network.RemotePlayer.StartEnjoying(guest, false, drink.held);

            if (mp != null) mp.SendChatMessage("[held]" + drink.held + ":drink", player.CurrentPosition);

            // The cup stays with them until they get up.
            int token = ++holdToken;
            while (player != null && player.IsSitting) yield return null;
            if (guest != null && token == holdToken) guest.SetHeldItemTransient(null);
            if (mp != null && player != null && token == holdToken) mp.SendChatMessage("[held]", player.CurrentPosition);
        }

        /// <summary>A puff for whichever cart is nearest the spot (a remote pour).</summary>
        public static void PuffNear(Vector3 worldPos)
        {
            CoffeeCart best = null;
            // Only carts within 2.4 units of the spot can puff; beyond that nothing steams.
            float bestD = 2.4f;
            foreach (var c in All)
            {
                if (c == null) continue;
                float d = Vector3.Distance(c.transform.position, worldPos);
                if (d < bestD) { bestD = d; best = c; }
            }
            if (best != null) best.Puff(PourSeconds + 0.4f);
        }

        /// <summary>
        /// The Contains check keeps a cart from being listed twice.
        /// </summary>
        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        // The steam. Billboarded sprites over the cart on one shared radial-fade
        // texture, so each puff fades out at its rim.
        private const int Count = 4;
        private const float Cycle = 1.5f;
        private const float Rise = 0.45f;
        private static Sprite puffSprite;
        private SpriteRenderer[] puffs;
        private float[] offset;
        private bool[] live;
        private float[] lastT;
        private float steamUntil;
        private const float ColourFactor = 0.78f;
        private const float MachineSide = -1f;

        /// <summary>Puff for this many seconds from now.</summary>
        public void Puff(float seconds) { steamUntil = Mathf.Max(steamUntil, Time.time + seconds); }

        private void Start()
        {
            // Darken the cart's colours a little, on per-instance materials so the
            // shared furniture asset keeps its look everywhere else.
            foreach (var mr in GetComponentsInChildren<MeshRenderer>())
                foreach (var m in mr.materials)
                {
                    // Looks for _BaseColor first, then _Color; materials with neither are left as
                    // they are.
                    string prop = m.HasProperty("_BaseColor") ? "_BaseColor" : m.HasProperty("_Color") ? "_Color" : null;
                    if (prop == null) continue;
                    Color c = m.GetColor(prop);
                    m.SetColor(prop, new Color(c.r * ColourFactor, c.g * ColourFactor, c.b * ColourFactor, c.a));
                }

            // One sprite is shared by every cart.
            if (puffSprite == null) puffSprite = MakePuff();
            puffs = new SpriteRenderer[Count];
            offset = new float[Count];
            live = new bool[Count];
            lastT = new float[Count];
            for (int i = 0; i < Count; i++)
            {
                var go = new GameObject("steam" + i);
                go.transform.SetParent(transform, false);
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = puffSprite;
                sr.sortingOrder = 285;
                sr.color = Color.clear;
                puffs[i] = sr;
                // The phases are spread a quarter cycle apart. With Count 4 and Cycle 1.5 s, a new
                // puff starts every 0.375 s.
                offset[i] = i / (float)Count;
                // Starting at 1 makes the first Update read as a wrap, so each puff picks up the
                // stream state on its first frame.
                lastT[i] = 1f;
            }
        }

        // At 80% of the cart's visible height, shifted along the model's local -x.
        // Measured off the rendered meshes rather than the model's pivot.
        private Vector3 SteamSpot()
        {
            bool any = true;
            // With no enabled mesh renderer, the bounds stay a zero-size box at the cart's
            // position.
            Bounds b = new Bounds(transform.position, Vector3.zero);
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                // Skips the steam sprites so they never widen the bounds they are placed by.
                if (!r.enabled || r is SpriteRenderer) continue;
                if (any) { b = r.bounds; any = false; } else b.Encapsulate(r.bounds);
            }
            // The offset follows the first child's rotation, or the cart's own when it has no
            // children.
            Quaternion yaw = (transform.childCount > 0 ? transform.GetChild(0) : transform).rotation;
            return new Vector3(b.center.x, b.min.y + b.size.y * 0.8f, b.center.z) + yaw * new Vector3(-0.22f, 0f, 0f);
        }

        private void Update()
        {
            // Guards frames before Start has built the puffs.
            if (puffs == null) return;
            bool streaming = Time.time < steamUntil;
            Camera cam = Camera.main;
            Quaternion face = cam != null ? cam.transform.rotation : Quaternion.identity;
            Vector3 spot = default;
            bool spotSet = false;
            for (int i = 0; i < Count; i++)
            {
                // Phase in [0,1). Example: at Time.time 2.0 with offset 0.25, t is (1.333 + 0.25)
                // % 1, about 0.583.
                float t = (Time.time / Cycle + offset[i]) % 1f;
                // A drop in t means this puff's cycle wrapped. Only then does it take up the
                // current stream state, so a puff starts at the bottom and, once streaming ends,
                // still finishes its rise.
                if (t < lastT[i]) live[i] = streaming; // wrapped - start or end it
                lastT[i] = t;
                var sr = puffs[i];
                if (!live[i])
                {
                    // The fade logic below only fires on wrap, so turning a stream
                    // off must hide the puff on the spot or it freezes visible.
                    if (sr.color.a > 0f) sr.color = Color.clear;
                    continue;
                }
                // SteamSpot walks every child renderer, so it runs at most once a frame and only
                // while some puff is live.
                if (!spotSet) { spot = SteamSpot(); spotSet = true; }
                // Fades in over the first 15% of the cycle and out over the last 55%. Alpha holds
                // at its peak of 0.55 for t between 0.15 and 0.45.
                float fadeIn = Mathf.Clamp01(t / 0.15f), fadeOut = Mathf.Clamp01((1f - t) / 0.55f);
                sr.color = new Color(1f, 1f, 1f, fadeIn * fadeOut * 0.55f);
                var tr = sr.transform;
                float drift = Mathf.Sin(t * 5f + i * 1.9f) * 0.05f;
                tr.position = spot + new Vector3(drift, Rise * t, 0f);
                tr.rotation = face;
                // Grows from 0.16 to 0.36 as it rises.
                tr.localScale = Vector3.one * (0.16f + 0.2f * t);
            }
        }

        private static Sprite MakePuff()
        {
            const int s = 64;
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // The 0.5 samples pixel centres. r reaches about 1.41 in the corners, where
                    // alpha clamps to zero.
                    float dx = (x - s / 2 + 0.5f) / (s / 2f), dy = (y - s / 2 + 0.5f) / (s / 2f);
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - r);
                    // Smoothstep turns the linear edge into a soft rim.
                    a = a * a * (3f - 2f * a);
                    px[y * s + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px);
            // Makes the texture non-readable, freeing its CPU-side copy.
            tex.Apply(false, true);
            // At 100 pixels per unit the 64 px sprite is 0.64 units, so a puff is about 0.10 to
            // 0.23 units wide.
            return Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
