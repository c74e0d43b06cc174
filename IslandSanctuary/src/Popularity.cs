namespace IslandSanctuary
{
    /// <summary>
    /// Reads a craftwork's popularity from the game's sheets: the MJICraftworksPopularity row of
    /// the popularity index holds, in the craftwork's column, a row of MJICraftworksPopularityType
    /// whose first column is the ratio in percent.
    /// </summary>
    public class Popularity
    {
        /// <summary>
        /// The name calculateFinalValue parses; a ratio with no name is given as its number.
        /// </summary>
        public string getItemPopularity(byte popularityIndex, byte craftwork)
        {
            var excel = IslandSanctuary.DataManager.Excel;
            var popularityType = excel.GetSheetRaw("MJICraftworksPopularity").GetRow(popularityIndex).ReadColumn<byte>(craftwork);
            var ratio = excel.GetSheetRaw("MJICraftworksPopularityType").GetRow(popularityType).ReadColumn<byte>(0);
            switch (ratio)
            {
                case 140:
                    return "Very High";
                case 120:
                    return "High";
                case 100:
                    return "Average";
                case 80:
                    return "Low";
                default:
                    return ratio.ToString();
            }
        }
    }
}
