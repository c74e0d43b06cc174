/*
 * Describes workshop products and predicts each one's next-day price factor. WorkshopItem is built
 * from a workshop sheet row plus its matching Item row. It reads the categories, crafting time,
 * value and material list by fixed column index, and loads the icon texture through the static
 * DataManager. TomorrowItem wraps a WorkshopItem with today's popularity, supply and demand-shift
 * texts. Its constructor derives a multiplier from these texts and, as a side effect, a predicted
 * supply for tomorrow.
 */
using ImGuiScene;
using Lumina.Excel;
using Lumina.Excel.GeneratedSheets;
using System.Collections.Generic;

namespace IslandSanctuary
{
    public class TomorrowItem
    {
        public readonly WorkshopItem item;
        public readonly string popularity;
        public readonly string supply;
        public readonly string demandshift;
        public readonly double multiplier;
        /// <summary>
        /// Overwritten by calculateMultiplier; keeps "Sufficient" only when no branch there
        /// matches.
        /// </summary>
        public string tomorrowSupply = "Sufficient";

        public TomorrowItem(WorkshopItem item, string popularity, string supply, string demandshift)
        {
            this.item = item;
            this.popularity = popularity;
            this.supply = supply;
            this.demandshift = demandshift;
            // This must run after supply and demandshift are assigned, because calculateMultiplier
            // reads them and also overwrites tomorrowSupply.
            this.multiplier = calculateMultiplier();
        }

        /// <summary>
        /// Matches exact, case-sensitive texts. For example, supply "Insufficient" with shift
        /// "Skyrocketing" returns 1.6 and predicts "Nonexistent".
        /// </summary>
        private double calculateMultiplier()
        {
            if (this.supply == "Sufficient")
            {
                // Normal
                if (this.demandshift == "None" || this.demandshift == "Increasing")
                {
                    this.tomorrowSupply = "Sufficient or Insufficient";
                    return 1.0;
                }

                // Skyrocketing
                if (this.demandshift == "Skyrocketing")
                {
                    this.tomorrowSupply = "Insufficient";
                    return 1.3;
                }

                if (this.demandshift == "Decreasing" || this.demandshift == "Plummeting")
                {
                    this.tomorrowSupply = "Sufficient";
                    return 1.0;
                }
            }
            else if (this.supply == "Insufficient")
            {
                if (this.demandshift == "None" || this.demandshift == "Decreasing" || this.demandshift == "Plummeting")
                {
                    this.tomorrowSupply = "Sufficient";
                    return 1.0;
                }

                // Normal
                if (this.demandshift == "Increasing")
                {
                    this.tomorrowSupply = "Sufficient or Insufficient";
                    return 1.0;
                }

                // Skyrocketing
                if (this.demandshift == "Skyrocketing")
                {
                    this.tomorrowSupply = "Nonexistent";
                    return 1.6;
                }
            }
            else
            {
                // For these supply levels the demand shift is ignored.
                if (this.supply == "Nonexistent")
                {
                    this.tomorrowSupply = "Sufficient";
                    return 1.0;
                }

                if (this.supply == "Surplus")
                {
                    this.tomorrowSupply = "Surplus";
                    return 0.8;
                }

                if (this.supply == "Overflowing")
                {
                    this.tomorrowSupply = "Overflowing";
                    return 0.6;
                }
            }
            // Reached for any unrecognised supply or shift text, leaving tomorrowSupply at
            // "Sufficient".
            return 1.0;
        }
    }

    public class WorkshopItem : BaseItem
    {
        public ushort CraftingTime;
        public ushort Value;
        public ushort firstCategory;
        public ushort SecondCategory;
        public List<(ushort ID, ushort Amount)> Materials = new List<(ushort ID, ushort Amount)>();

        public WorkshopItem(RowParser workshopItem, Item item)
        {
            Name = item.Name;
            Item = item;
            ItemID = item.RowId;
            Icon = IslandSanctuary.DataManager.GetImGuiTextureIcon(item.Icon);

            RowID = workshopItem.RowId;
            // The cast keeps only the low byte, so row 300 would give index 44.
            UIIndex = (byte)workshopItem.RowId;

            firstCategory = workshopItem.ReadColumn<ushort>(1);
            SecondCategory = workshopItem.ReadColumn<ushort>(2);

            CraftingTime = workshopItem.ReadColumn<ushort>(13);
            Value = workshopItem.ReadColumn<ushort>(14);

            // Materials sit in consecutive (id, amount) column pairs from column 4. The loop ends
            // only at the first zero amount, and that pair and everything after it are not added.
            // For example, (10,2), (11,3), (0,0) yields two materials.
            for (int i = 4; ; i += 2)
            {
                var id = workshopItem.ReadColumn<ushort>(i);
                var amount = workshopItem.ReadColumn<ushort>(i + 1);
                if (amount == 0)
                {
                    break;
                }
                Materials.Add((id, amount));
            }
        }
    }
}
