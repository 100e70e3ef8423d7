/*
 * Holds a fixed in-memory table of mining resources, each with a numeric scan signature and a tier
 * label. Entries are grouped into rare, uncommon and common ores, then ground ROC minerals and
 * hand-mined FPS resources. Within the first three groups the values rise in steps of 15, for
 * example 3825, 3840 and 3855 for the uncommon ores. The signature is not a unique key: Dolivine
 * and Aphorite share 120, and all three FPS entries share 4000. A lookup by signature can
 * therefore match more than one entry.
 */
using System.Collections.Generic;

namespace StarCitizenOverlay
{
    /// <summary>
    /// Firme (signatures) delle risorse di mining di Star Citizen, con la relativa categoria.
    /// </summary>
    public static class MiningSignatures
    {
        /// <summary>
        /// As a positional record, two entries with the same name, signature and tier compare
        /// equal. Tier is free text: for ores it joins a grade letter to a rarity word, and for ROC
        /// and FPS entries it holds a short description.
        /// </summary>
        public sealed record Entry(string Name, int Signature, string Tier);

        /// <summary>
        /// The readonly modifier fixes only the reference; the list instance itself is an ordinary
        /// List. Order follows the grouping and not sorted signature order overall, since the ROC
        /// values come after the common ores.
        /// </summary>
        public static readonly List<Entry> All = new()
        {
            // --- RARI ---
            new Entry("Quantainium",    3170, "S (Legendario)"),
            new Entry("Stileron",       3185, "A (Legendario)"),
            new Entry("Savrillium",     3200, "A (Legendario)"),
            new Entry("Ouratite",       3370, "A (Epico)"),
            new Entry("Riccite",        3385, "B (Epico)"),
            new Entry("Lindinium",      3400, "B (Epico)"),
            new Entry("Beryl",          3540, "A (Raro)"),
            new Entry("Taranite",       3555, "A (Raro)"),
            new Entry("Borase",         3570, "B (Raro)"),
            new Entry("Gold",           3585, "A (Raro)"),
            new Entry("Bexalite",       3600, "S (Raro)"),
            // --- NON COMUNI ---
            new Entry("Laranite",       3825, "A (Non comune)"),
            new Entry("Aslarite",       3840, "B (Non comune)"),
            new Entry("Titanium",       3855, "B (Non comune)"),
            new Entry("Tungsten",       3870, "B (Non comune)"),
            new Entry("Agricium",       3885, "A (Non comune)"),
            new Entry("Torite",         3900, "B (Non comune)"),
            // --- COMUNI ---
            new Entry("Hephaestanite",  4180, "B (Comune)"),
            new Entry("Tin",            4195, "C (Comune)"),
            new Entry("Quartz",         4210, "C (Comune)"),
            new Entry("Corundum",       4225, "C (Comune)"),
            new Entry("Copper",         4240, "C (Comune)"),
            new Entry("Silicon",        4255, "C (Comune)"),
            new Entry("Iron",           4270, "C (Comune)"),
            new Entry("Aluminium",      4285, "C (Comune)"),
            new Entry("Ice",            4300, "C (Comune)"),
            // --- ROC (minerali a terra, firma piatta) ---
            new Entry("Hadanite",       150,  "ROC - La risorsa a terra più redditizia"),
            new Entry("Amissam",        130,  "ROC - Introdotta per il crafting"),
            new Entry("Dolivine",       120,  "ROC - Molto comune, profitto ridotto"),
            new Entry("Aphorite",       120,  "ROC - Valore medio-alto"),
            // --- FPS (estrazione manuale) ---
            new Entry("Feynmaline",     4000, "FPS - Molto volatile (Stanton/Pyro)"),
            new Entry("Glacosite",      4000, "FPS - Lune ghiacciate/rocciose"),
            new Entry("Beradom",        4000, "FPS - Molto comune (specialmente Pyro)")
        };
    }
}
