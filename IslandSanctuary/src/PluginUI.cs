/*
 * ImGui window that lists the Handicraft rows IslandSanctuary fills each time the research addon
 * opens. Two buttons toggle sorting by today's or tomorrow's value, a groove input is saved to
 * Configuration, and two text filters match on category. Draw is the single UiBuilder handler and
 * draws only while Visible is true; /island sets Visible, and the window's close button clears it
 * through the ref to visible. The Final Value and Tomorrow Value columns are recomputed every
 * frame from each row's supply, popularity and base value, then scaled by configuration.Groove.
 */
using System;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Client.Game;

namespace IslandSanctuary
{
    // It is good to have this be disposable in general, in case you ever need it
    // to do any cleanup
    public class PluginUI : IDisposable
    {
        /// <summary>
        /// The same object the plugin loaded; changing the groove writes to it and calls Save.
        /// </summary>
        private Configuration configuration;
        /// <summary>
        /// Starts from configuration.Groove and is clamped to 0–35 on entry. The table reads
        /// configuration.Groove, not this field.
        /// </summary>
        private int groove;
        private Vector4 _defaultColor = new Vector4(1, 1, 1, 1);

        /// <summary>
        /// Matched case-insensitively against the joined category text. An empty first filter
        /// matches every row, because Contains("") is true.
        /// </summary>
        private string firstSearchFilter = string.Empty;
        private string secondSearchFilter = string.Empty;

        // this extra bool exists for ImGui, since you can't ref a property
        private bool visible = false;
        /// <summary>
        /// sorted and sortedTomorrow exclude each other. Each button toggles between its ordering
        /// and orderBeforeSort.
        /// </summary>
        public bool sorted = false;
        public bool sortedTomorrow = false;
        /// <summary>
        /// Filled by the plugin's poll and replaced by a copy whenever a sort is undone, so the
        /// list reference can change.
        /// </summary>
        public List<Handicraft> handiCrafts = new List<Handicraft>();
        /// <summary>
        /// Overwritten by whichever sort button switches on. Undoing a sort restores the order that
        /// was current when that button was pressed, which may itself be the other sort's order.
        /// </summary>
        public List<Handicraft> orderBeforeSort = new List<Handicraft>();

        public bool Visible
        {
            get { return this.visible; }
            set { this.visible = value; }
        }

        private bool settingsVisible = false;

        public bool SettingsVisible
        {
            get { return this.settingsVisible; }
            set { this.settingsVisible = value; }
        }

        public PluginUI(Configuration configuration)
        {
            this.configuration = configuration;
            this.groove = configuration.Groove;

        }

        public void Dispose()
        {

        }

        public void Draw()
        {
            // This is our only draw handler attached to UIBuilder, so it needs to be
            // able to draw any windows we might have open.
            // Each method checks its own visibility/state to ensure it only draws when
            // it actually makes sense.
            // There are other ways to do this, but it is generally best to keep the number of
            // draw delegates as low as possible.

            DrawMainWindow();
        }

        public void DrawMainWindow()
        {
            if (!Visible)
            {
                return;
            }

            ImGui.SetNextWindowSize(new Vector2(375, 480), ImGuiCond.FirstUseEver);
            ImGui.SetNextWindowSizeConstraints(new Vector2(375, 480), new Vector2(float.MaxValue, float.MaxValue));
            // Begin returns false while the window is collapsed; End at the bottom still runs in
            // that case, as ImGui requires.
            if (ImGui.Begin("Island Sanctuary", ref this.visible))
            {
                if (ImGui.Button("Sort"))
                {
                    if (!sorted)
                    {
                        orderBeforeSort = new List<Handicraft>(handiCrafts);
                        // The comparer swaps x and y so that the highest stored finalvalue comes
                        // first.
                        handiCrafts.Sort((x, y) => y.finalvalue.CompareTo(x.finalvalue));
                        sorted = true;
                        sortedTomorrow = false;
                    }
                    else
                    {
                        // A copy is restored so later sorts of handiCrafts cannot reorder the
                        // snapshot.
                        handiCrafts = new List<Handicraft>(orderBeforeSort);
                        sorted = false;
                    }
                }
                if (ImGui.Button("SortTomorrow"))
                {
                    if (!sortedTomorrow)
                    {
                        orderBeforeSort = new List<Handicraft>(handiCrafts);
                        // Orders by calculateTomorrowValue, highest first, recomputed for each
                        // comparison from the row's tomorrow multiplier, popularity and base
                        // value.
                        handiCrafts.Sort((x, y) => calculateTomorrowValue(y.tomorrow.multiplier, y.popularity, y.item.Value).CompareTo(calculateTomorrowValue(x.tomorrow.multiplier, x.popularity, x.item.Value)));
                        sortedTomorrow = true;
                        sorted = false;
                    }
                    else
                    {
                        handiCrafts = new List<Handicraft>(orderBeforeSort);
                        sortedTomorrow = false;
                    }
                }
                ImGui.Text("Groove:");
                ImGui.SameLine();
                ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X / 8);
                // A step of 0 hides ImGui's +/- buttons. The body runs only on frames where the
                // value changed.
                if (ImGui.InputInt("##groove", ref groove, 0, 0))
                {
                    // Keeps the saved groove between 0 and 35; for example, 50 becomes 35 and -3
                    // becomes 0.
                    groove = Math.Clamp(groove, 0, 35);
                    configuration.Groove = groove;
                    configuration.Save();
                }
                ImGui.Text("Category Filter:");
                ImGui.SameLine();
                ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X / 4);
                ImGui.InputText("##searchFilter", ref firstSearchFilter, 256);
                ImGui.Text("Additional Category Filter:");
                ImGui.SameLine();
                ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X / 4);
                ImGui.InputText("##searchFilter2", ref secondSearchFilter, 256);
                // If the table cannot begin, the window is closed here and the method returns
                // without calling EndTable, which is only paired with a successful BeginTable.
                if (!ImGui.BeginTable("##Workshop", 9, ImGuiTableFlags.SizingFixedFit | ImGuiTableFlags.Hideable | ImGuiTableFlags.Reorderable | ImGuiTableFlags.Resizable))
                {
                    ImGui.End();
                    return;
                }

                ImGui.TableSetupColumn("Icon");
                ImGui.TableSetupColumn("Name", ImGuiTableColumnFlags.NoReorder | ImGuiTableColumnFlags.NoResize, 2f);
                ImGui.TableSetupColumn("Category..", ImGuiTableColumnFlags.NoReorder | ImGuiTableColumnFlags.NoResize, 2f);
                ImGui.TableSetupColumn("Popularity", ImGuiTableColumnFlags.None, 2f);
                ImGui.TableSetupColumn("Supply");
                ImGui.TableSetupColumn("Demand Shift");
                ImGui.TableSetupColumn("Final Value", ImGuiTableColumnFlags.NoHeaderLabel);
                ImGui.TableSetupColumn("Tomorrow Supply");
                ImGui.TableSetupColumn("Tomorrow Value");


                ImGui.TableHeadersRow();
                foreach (var (value, i) in handiCrafts.Select((value, i) => (value, i)))
                {
                    // Same joined text as the Category column, such as "Arms/Metalworks", or just
                    // the first category when the second is empty.
                    string all = value.firstCategory + (value.secondCategory == "" ? "" : '/' + value.secondCategory);
                    // A row shows if it contains the first filter, or if the second filter is
                    // non-empty and contained. With first "arms" and second "textiles", both kinds
                    // of row show; with an empty first filter, every row shows.
                    if ((all.ToLower().Contains(firstSearchFilter.ToLower())) || ((all.ToLower().Contains(secondSearchFilter.ToLower())) && secondSearchFilter.Length != 0))
                    {
                        // Each shown row calls TableNextColumn nine times, one per column set up
                        // above; adding a column needs a matching call here.
                        ImGui.TableNextColumn();
                        var icon = value.item.Icon;
                        var lineHeight = ImGui.GetTextLineHeight();
                        // The icon is drawn as a square 1.5 text lines high.
                        var imageSize = lineHeight * 1.5f;
                        var size2 = new Vector2(imageSize, imageSize);
                        ImGui.Image(icon.ImGuiHandle, size2);
                        ImGui.TableNextColumn();
                        ImGui.TextColored(_defaultColor, $"{value.item.Name} ({value.item.CraftingTime})");
                        ImGui.TableNextColumn();
                        ImGui.TextColored(_defaultColor, value.firstCategory + (value.secondCategory == "" ? "" : '/' + value.secondCategory));
                        ImGui.TableNextColumn();
                        ImGui.TextColored(_defaultColor, $"{value.popularity}");
                        ImGui.TableNextColumn();
                        ImGui.TextColored(_defaultColor, $"{value.supply}");
                        ImGui.TableNextColumn();
                        ImGui.TextColored(_defaultColor, $"{value.tomorrow.demandshift:N0}");
                        ImGui.TableNextColumn();
                        // Example: a computed value of 136 with Groove 10 gives 136 × 1.10 =
                        // 149.6, and N0 displays it as "150".
                        ImGui.TextColored(_defaultColor, $"{(calculateFinalValue(value.supply, value.popularity, value.item.Value) * (1 + (configuration.Groove / 100.0))):N0}");
                        ImGui.TableNextColumn();
                        ImGui.TextColored(_defaultColor, $"{value.tomorrow.tomorrowSupply:N0}");
                        ImGui.TableNextColumn();
                        // Scaled by the same groove factor as Final Value, applied to
                        // calculateTomorrowValue's result.
                        ImGui.TextColored(_defaultColor, $"{(calculateTomorrowValue(value.tomorrow.multiplier, value.popularity, value.item.Value) * (1 + (configuration.Groove / 100.0))):N0}");
                    }
                }
                ImGui.EndTable();
            }
            ImGui.End();
        }

        private enum CraftPopularityMath
        {
            Low = 80,
            Average = 100,
            High = 120,
            VeryHigh = 140
        }

        private enum CraftworkSupplyMath
        {
            Nonexistent = 160,
            Insufficient = 130,
            Sufficient = 100,
            Surplus = 80,
            Overflowing = 60
        }

        /// <summary>
        /// Unlike the plugin's version, this one has no 1.35 factor. Example: value 37, High and
        /// Insufficient gives floor(37 × 1.20) = 44, then floor(1.56 × 44 = 68.64) = 68, returned
        /// as 136.
        /// </summary>
        private double calculateFinalValue(string supply, string pop, int value)
        {
            if (pop == "Very High") { pop = "VeryHigh"; }

            CraftPopularityMath popularityMath = (CraftPopularityMath)Enum.Parse(typeof(CraftPopularityMath), pop);
            CraftworkSupplyMath supplyMath = (CraftworkSupplyMath)Enum.Parse(typeof(CraftworkSupplyMath), supply);
            return 2 * Math.Floor((((int)popularityMath / 100.0) * ((int)supplyMath / 100.0)) * Math.Floor(value * 1.20));
        }

        /// <summary>
        /// Same shape as calculateFinalValue, with the tomorrow multiplier in place of a supply
        /// percentage. Example: value 37, High and multi 1.3 gives floor(1.2 × 1.3 × 44) = 68,
        /// returned as 136.
        /// </summary>
        private double calculateTomorrowValue(double multi, string pop, int value)
        {
            if (pop == "Very High") { pop = "VeryHigh"; }
            CraftPopularityMath popularityMath = (CraftPopularityMath)Enum.Parse(typeof(CraftPopularityMath), pop);
            return 2 * Math.Floor((((int)popularityMath / 100.0) * multi) * Math.Floor(value * 1.20));
        }

    }
}
