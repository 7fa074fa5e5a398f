/*
 * Holds the clock's phase names in two parallel arrays and registers the sakura pieces' names and
 * descriptions with Jotunn's localization in two languages.
 */
using System.Collections.Generic;
using Jotunn.Managers;

namespace HomesteadPack
{
    /// <summary>
    /// Player-facing texts in English and Ukrainian: the clock's phase names, and the names and
    /// descriptions of the sakura pieces, which the game resolves from their $tokens in its
    /// selected language.
    /// </summary>
    internal static class Strings
    {
        // Indexed by ClockHud.PhaseIndex: 23-01, 01-05 and 21-23, 05-07, 07-11, 11-14, 14-17,
        // 17-19 and 19-21.
        internal static readonly string[] PhasesEn =
            { "Midnight", "Night", "Dawn", "Morning", "Noon", "Afternoon", "Evening", "Dusk" };
        /// <summary>
        /// Must keep the same eight entries in the same order as PhasesEn. A shifted entry would
        /// give the wrong phase for an index.
        /// </summary>
        internal static readonly string[] PhasesUk =
            { "Північ", "Ніч", "Світанок", "Ранок", "Полудень", "Пообіддя", "Вечір", "Сутінки" };

        /// <summary>Called once from Awake. The keys are the piece tokens without their '$'.</summary>
        public static void Register()
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            // Each piece needs a name key and a matching "_desc" key. Both languages list the same
            // keys, so switching language changes every text.
            loc.AddTranslation("English", new Dictionary<string, string>
            {
                { "piece_sakura_large", "Great Sakura" },
                { "piece_sakura_large_desc", "A broad old cherry tree in full bloom, shedding petals on the breeze." },
                { "piece_sakura_young", "Young Sakura" },
                { "piece_sakura_young_desc", "A slender young cherry tree, just coming into flower." },
                { "piece_sakura_weeping", "Weeping Sakura" },
                { "piece_sakura_weeping_desc", "A cherry tree whose blossoming branches hang down like a curtain." },
                { "piece_sakura_bonsai", "Potted Sakura Bonsai" },
                { "piece_sakura_bonsai_desc", "A small cherry tree in a clay pot, at home indoors." },
                { "piece_sakura_bush", "Flowering Sakura Bush" },
                { "piece_sakura_bush_desc", "A low, dense cherry bush covered in blossom." },
            });
            // The language name must match what the game selects. Program switches between
            // "Ukrainian" and "English" with exactly these names.
            loc.AddTranslation("Ukrainian", new Dictionary<string, string>
            {
                { "piece_sakura_large", "Велика сакура" },
                { "piece_sakura_large_desc", "Розлоге старе вишневе дерево в повному цвіту, що роняє пелюстки на вітрі." },
                { "piece_sakura_young", "Молода сакура" },
                { "piece_sakura_young_desc", "Струнке молоде вишневе деревце, що тільки-но зацвітає." },
                { "piece_sakura_weeping", "Плакуча сакура" },
                { "piece_sakura_weeping_desc", "Вишневе дерево, квітучі гілки якого звисають, мов завіса." },
                { "piece_sakura_bonsai", "Сакура-бонсай у горщику" },
                { "piece_sakura_bonsai_desc", "Маленьке вишневе деревце в глиняному горщику, для дому." },
                { "piece_sakura_bush", "Квітучий кущ сакури" },
                { "piece_sakura_bush_desc", "Низький густий вишневий кущ, укритий цвітом." },
            });
        }
    }
}
