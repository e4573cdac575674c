/*
 * Describes a character's appearance as serializable fields (skin tone, clothing, hair, face,
 * accessory, held item) and supplies the option pools those fields draw from. Looks are produced
 * four ways: Default and Barista are fixed presets, Random uses Unity's global random generator,
 * and StarterLook derives a repeatable look from a seed string by hashing it into a System.Random
 * and drawing from the starter pools in a fixed order. Save and Load store the public fields as
 * JSON in PlayerPrefs, falling back to Default when no entry exists.
 */
using UnityEngine;

namespace NorsaVia.Character
{
    /// <summary>
    /// Character customization options
    /// </summary>
    [System.Serializable]
    public class CharacterCustomization
    {
        /// <summary>Skin tone id 1-6.</summary>
        [Range(1, 6)] public int skinTone = 3;
        
        /// <summary>Body style/variation</summary>
        public string topStyle = "Tshirt";
        /// <summary>
        /// Bottom, apron and hair values are matched against the names in the pools below.
        /// </summary>
        public string bottomStyle = "Pants_Long";
        public string apronStyle = "None";
        
        /// <summary>Hair style</summary>
        public string hairStyle = "Hair_Short";
        /// <summary>
        /// Beard uses lowercase "none" while apron and held item use "None"; values must match
        /// their own pool's spelling.
        /// </summary>
        public string beardStyle = "none";

        /// <summary>
        /// The Range attribute only limits the Inspector; code and loaded JSON can set any int.
        /// </summary>
        [Range(1, 16)] public int hairColor = 3;
        
        /// <summary>Facial expression</summary>
        public string mouthStyle = "Default";
        /// <summary>
        /// Default, Random and Barista do not assign eyes or mouth, so they keep these initializer
        /// values.
        /// </summary>
        public string eyeStyle = "Classic";
        
        /// <summary>Accessories</summary>
        public string accessory = "none";
        public string heldItem = "None";
        
        /// <summary>Colors for clothing</summary>
        public string topColor = "Matcha";
        public string bottomColor = "Espresso";
        

        
        // Available options
        public static readonly string[] AllTops = new string[] {
            "Sweater_TurtleNeck", "Tshirt_V", "Tshirt", "CollarBlouse_Short",
            "CollarShirt_Long", "CollarBlouse_Long", "CollarShirt_Tucked", "Hoodie"
        };
        
        /// <summary>
        /// Random draws from every pool below; StarterLook uses the separate Starter pools instead.
        /// </summary>
        public static readonly string[] AllBottoms = new string[] {
            "Pants_Long", "Pants_Short_Pockets", "Skirt", "Skirt_Long"
        };
        
        public static readonly string[] AllAprons = new string[] {
            "None", "Apron_Short", "Apron_Long"
        };
        
        /// <summary>
        /// "none" must stay last: Random excludes the final entry, so it never yields a bald look.
        /// </summary>
        public static readonly string[] AllHairStyles = new string[] {
            "Hair_Bun_Big", "Hair_Bun_Small", "Hair_Hijab", "Hair_Long",
            "Hair_Pigtails", "Hair_Ponytail", "Hair_Ponytail_Tight", "Hair_Senior_A",
            "Hair_Senior_B", "Hair_Shave_AfroTop", "Hair_Shave_BuzzAfro", "Hair_Shave_Buzzcut",
            "Hair_Shave_Swept", "Hair_Short", "Hair_ShortBob", "Hair_ShortSpiky",
            "Hair_SideSweep", "none"
        };
        
        public static readonly string[] AllBeardStyles = new string[] {
            "none", "Beard_Full", "Beard_Lower"
        };
        
        /// <summary>
        /// Random picks top and bottom colors independently from this list, so they can match.
        /// </summary>
        public static readonly string[] AllColors = new string[] {
            "Matcha", "Espresso", "Latte", "Cappuccino", "Mocha", "Vanilla", "Amber", "Honey_Milk",
            "Olive_Sofa", "Grey", "Silver"
        };
        
        /// <summary>
        /// Random and StarterLook always set "None", so these items are only set by explicit
        /// assignment.
        /// </summary>
        public static readonly string[] AllItems = new string[] {
            "None", "Coffee", "Cupcake", "Milkshake", "Plate", "Cup"
        };
        
        /// <summary>
        /// Index 0 is "none"; Random skips it when it decides to add an accessory.
        /// </summary>
        public static readonly string[] AllAccessories = new string[] {
            "none", "Accessory_Glasses", "Accessory_Headphones_black",
            "Accessory_Headphones_blue", "Accessory_Headphones_pink",
            "Accessory_Headphones_red", "Accessory_Headphones_yellow", "Hair_Acc_Band"
        };

        /// <summary>
        /// Example: skinTone 3 gives "Characters/MintyKit/Textures/Skintone_3"; the value is not
        /// clamped.
        /// </summary>
        public string GetSkintonePath() { return $"Characters/MintyKit/Textures/Skintone_{skinTone}"; }
        public static CharacterCustomization Default()
        {
            // The object initializer runs after the field initializers, so unlisted fields such as
            // eyeStyle, mouthStyle and heldItem keep their declared defaults.
            return new CharacterCustomization
            {
                skinTone = 3,
                topStyle = "Tshirt",
                bottomStyle = "Pants_Long",
                apronStyle = "None",
                hairStyle = "Hair_Short",
                beardStyle = "none",
                hairColor = 3,
                accessory = "none",
                topColor = "Matcha",
                bottomColor = "Espresso"
            };
        }
        
        /// <summary>
        /// Create a random character customization
        /// </summary>
        public static CharacterCustomization Random()
        {
            // Unity's integer Range excludes the upper bound, so skin tone is 1–6 and hair color
            // 1–16; aprons appear about 20% and accessories about 30% of the time, both skipping
            // index 0, while beards may still land on "none" (one in three).
            return new CharacterCustomization
            {
                skinTone = UnityEngine.Random.Range(1, 7),
                topStyle = AllTops[UnityEngine.Random.Range(0, AllTops.Length)],
                bottomStyle = AllBottoms[UnityEngine.Random.Range(0, AllBottoms.Length)],
                apronStyle = UnityEngine.Random.value > 0.8f ? AllAprons[UnityEngine.Random.Range(1, AllAprons.Length)] : "None",
                hairStyle = AllHairStyles[UnityEngine.Random.Range(0, AllHairStyles.Length - 1)],
                beardStyle = AllBeardStyles[UnityEngine.Random.Range(0, AllBeardStyles.Length)],
                hairColor = UnityEngine.Random.Range(1, 17),
                topColor = AllColors[UnityEngine.Random.Range(0, AllColors.Length)],
                bottomColor = AllColors[UnityEngine.Random.Range(0, AllColors.Length)],
                accessory = UnityEngine.Random.value > 0.7f ? AllAccessories[UnityEngine.Random.Range(1, AllAccessories.Length)] : "none",
                heldItem = "None"
            };
        }

        // ---- Cute random look generation ----

        /// <summary>Soft clothing colors for starter looks.</summary>
        public static readonly string[] StarterTopColors = new string[] {
            "Matcha", "Amber", "Honey_Milk", "Green_Leaves", "Milkshake_Strawberry",
            "Olive_Sofa", "Whipped_Cream", "Paper", "Cappuccino", "Grey", "Green_Cactus"
        };
        /// <summary>Bottom colors for starter looks. StarterLook keeps them distinct from the top color.</summary>
        public static readonly string[] StarterBottomColors = new string[] {
            "Espresso", "Grey", "Latte", "Cappuccino", "Olive_Sofa", "Silver"
        };

        // Clothing and hair pools for starter looks.
        public static readonly string[] StarterTops = new string[] {
            "Sweater_TurtleNeck", "Tshirt_V", "Tshirt", "CollarBlouse_Short", "CollarShirt_Long",
            "CollarBlouse_Long", "CollarShirt_Tucked", "Hoodie"
        };
        public static readonly string[] StarterBottoms = new string[] {
            "Pants_Long", "Pants_Short_Pockets", "Skirt", "Skirt_Long"
        };
        public static readonly string[] StarterHair = new string[] {
            "Hair_Bun_Big", "Hair_Bun_Small", "Hair_Long",
            "Hair_Pigtails", "Hair_Ponytail", "Hair_Ponytail_Tight", "Hair_Shave_AfroTop",
            "Hair_Shave_BuzzAfro", "Hair_Shave_Buzzcut", "Hair_Shave_Swept",
            "Hair_Short", "Hair_ShortBob", "Hair_ShortSpiky", "Hair_SideSweep"
        };

        // Natural hair tones for the random user-facing look; the randomizer
        // only occasionally pulls from the extra dye-style tones in StarterHairColorsFun.
        public static readonly int[] StarterHairColorsNatural = new int[] {
            1, 2, 3, 4, 5, 6, 7, 8, 9, 13, 14
        };
        /// <summary>
        /// Drawn only on the 15% branch in StarterLook.
        /// </summary>
        public static readonly int[] StarterHairColorsFun = new int[] { 10, 11, 15, 16 };

        // Eye and mouth pools for starter looks; "Classic" eyes are weighted.
        public static readonly string[] StarterEyes = new string[] {
            "Classic", "Classic", "Classic", "Kawaii", "Starry", "Hearts", "Flat"
        };
        /// <summary>
        /// Unlike StarterEyes, these four mouths are unweighted.
        /// </summary>
        public static readonly string[] StarterMouths = new string[] {
            "Default", "Cute", "Cheeky", "Grin"
        };
        
        /// <summary>
        /// Stable FNV-1a hash of a seed string (e.g. a user id), so the same seed
        /// always derives the same starter look. Used instead of a Unity hash so
        /// results don't shift with the Unity runtime version.
        /// </summary>
        private static int StableHash(string s) {
            // Unchecked lets the 32-bit multiply wrap instead of throwing when checked arithmetic
            // is enabled.
            unchecked {
                // FNV-1a offset basis; the loop XORs each UTF-16 char, then multiplies by the FNV
                // prime.
                uint h = 2166136261u;
                // A null seed hashes like an empty string, so both give the same look.
                string str = s ?? "";
                for (int i = 0; i < str.Length; i++) { h ^= str[i]; h *= 16777619u; }
                // Clearing the top bit keeps the seed non-negative for System.Random.
                return (int)(h & 0x7FFFFFFF);
            }
        }

        // Beards and accessories for starter looks.
        public static readonly string[] StarterBeards     = new string[] { "Beard_Full", "Beard_Lower" };
        public static readonly string[] StarterAccessories= new string[] {
            "Accessory_Glasses", "Accessory_Headphones_black", "Accessory_Headphones_blue",
            "Accessory_Headphones_pink", "Accessory_Headphones_red", "Accessory_Headphones_yellow",
            "Hair_Acc_Band"
        };

        /// <summary>
        /// Each call consumes one draw from r, so the sequence and number of calls determine every
        /// later pick; an empty array throws.
        /// </summary>
        static T Pick<T>(T[] a, ref System.Random r) { return a[r.Next(a.Length)]; }

        public static CharacterCustomization StarterLook(string seed) {
            // The same seed yields the same draws, so a given seed always produces the same look
            // as long as the order of draws below is unchanged.
            var r = new System.Random(StableHash(seed));
            // Initializer assignments run top to bottom, so reordering them, or adding a draw,
            // changes the look for every existing seed.
            var c = new CharacterCustomization {
                skinTone = r.Next(1, 7),
                topStyle = Pick(StarterTops, ref r),
                bottomStyle = Pick(StarterBottoms, ref r),
                apronStyle = "None",
                hairStyle = Pick(StarterHair, ref r),
                // 15%: a dye-style tone from the fun set; otherwise a natural tone.
                hairColor = (r.NextDouble() < 0.15)
                    ? Pick(StarterHairColorsFun, ref r)
                    : Pick(StarterHairColorsNatural, ref r),
                eyeStyle = Pick(StarterEyes, ref r),
                mouthStyle = Pick(StarterMouths, ref r),
                topColor = Pick(StarterTopColors, ref r),
                bottomColor = Pick(StarterBottomColors, ref r),
                heldItem = "None"
            };
            // keep bottom distinct from top, otherwise the outfit looks monochrome
            while (c.bottomColor == c.topColor) c.bottomColor = Pick(StarterBottomColors, ref r);
            // sparsely give some characters a beard or an accessory
            c.beardStyle = r.NextDouble() < 0.20 ? Pick(StarterBeards, ref r) : "none";
            // The bottom-color retry loop consumes a variable number of draws, so the beard and
            // accessory rolls depend on how many retries happened.
            c.accessory  = r.NextDouble() < 0.15 ? Pick(StarterAccessories, ref r) : "none";
            // Apron and held item are always "None" here; eye and mouth come from the weighted
            // starter pools.
            return c;
        }
        
        /// <summary>Seeded look; same as StarterLook.</summary>
        public static CharacterCustomization SeededRandom(string seed) { return StarterLook(seed); }
        
        /// <summary>
        /// Create a cafe-ready character
        /// </summary>
        public static CharacterCustomization Barista()
        {
            // Beard, eyes and mouth are not listed, so this preset keeps "none", "Classic" and
            // "Default".
            return new CharacterCustomization
            {
                skinTone = 3,
                topStyle = "CollarShirt_Tucked",
                bottomStyle = "Pants_Long",
                apronStyle = "Apron_Long",
                hairStyle = "Hair_Bun_Big",
                hairColor = 2,
                accessory = "none",
                topColor = "Vanilla",
                bottomColor = "Espresso",
                heldItem = "None"
            };
        }
        
        /// <summary>
        /// Save customization to PlayerPrefs
        /// </summary>
        public void Save(string key = "player_character")
        {
            // JsonUtility writes only the serializable instance fields; the static option pools
            // are not stored.
            string json = JsonUtility.ToJson(this);
            PlayerPrefs.SetString(key, json);
            // Flushes PlayerPrefs to storage now instead of waiting for the application to quit.
            PlayerPrefs.Save();
        }
        
        /// <summary>
        /// Load customization from PlayerPrefs
        /// </summary>
        public static CharacterCustomization Load(string key = "player_character")
        {
            // A missing key yields a fresh Default preset rather than null.
            if (PlayerPrefs.HasKey(key))
            {
                string json = PlayerPrefs.GetString(key);
                // Loaded values are not checked against the option pools or ranges.
                return JsonUtility.FromJson<CharacterCustomization>(json);
            }
            return Default();
        }
    }
}
