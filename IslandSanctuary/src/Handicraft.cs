/*
 * Immutable snapshot of one workshop item's state, built by the framework poll in IslandSanctuary
 * and shown as one table row by PluginUI.
 */
namespace IslandSanctuary
{
    public class Handicraft
    {
        public readonly WorkshopItem item;
        public readonly string popularity;
        public readonly string supply;
        public readonly string firstCategory;
        /// <summary>
        /// An empty string means the item has no second category, and PluginUI then drops the slash
        /// when joining categories.
        /// </summary>
        public readonly string secondCategory;
        /// <summary>
        /// Computed once at build time; PluginUI's Sort button orders rows by this stored value.
        /// </summary>
        public readonly double finalvalue;
        public readonly TomorrowItem tomorrow;

        public Handicraft(WorkshopItem item, string popularity, string supply, double finalvalue, string firstCategory, string secondCategory, TomorrowItem tomorrow)
        {
            this.item = item;
            this.popularity = popularity;
            this.supply = supply;
            this.finalvalue = finalvalue;
            this.firstCategory = firstCategory;
            this.secondCategory = secondCategory;
            this.tomorrow = tomorrow;
        }
    }
}
