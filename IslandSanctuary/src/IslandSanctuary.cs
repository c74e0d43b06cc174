/*
 * Dalamud plugin entry point that, while the player is in one territory and the
 * MJICraftDemandResearch addon is open, reads supply, demand shift and popularity for craftwork
 * indices 1 to 50 and hands them to PluginUI as Handicraft rows. The constructor wires the
 * services, loads or creates the Configuration, builds the UI and subscribes DrawUI to
 * UiBuilder.Draw and the poll to Framework.Update. The static rebuildPending flag makes the
 * rebuild run once each time the addon opens. GetSortedWorkshopItems supplies the sheet rows,
 * which are matched to each craftwork index by list position.
 */
using Dalamud.Game;
using Dalamud.Game.ClientState;
using Dalamud.Game.Command;
using Dalamud.Game.Gui;
using Dalamud.Plugin;
using Dalamud.Logging;
using System;
using Task = System.Threading.Tasks.Task;
using System.Threading.Tasks;
using System.Collections.Generic;
using Dalamud.Data;
using Lumina.Excel;
using Lumina.Excel.GeneratedSheets;
using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.Interop;
using IslandSanctuary.Attributes;

namespace IslandSanctuary
{
    /// <summary>
    /// Dalamud injects the listed services into the constructor and calls Dispose when the plugin
    /// unloads.
    /// </summary>
    public sealed class IslandSanctuary : IDalamudPlugin
    {
        public string Name => "IslandSanctuary";

        internal DalamudPluginInterface Interface { get; init; }

        internal ChatGui ChatGui { get; init; }

        internal ClientState ClientState { get; init; }

        internal Framework Framework { get; init; }

        internal GameGui GameGui { get; init; }

        /// <summary>
        /// Static so that GetSortedWorkshopItems and other code can reach the sheets; it is
        /// assigned once in the constructor.
        /// </summary>
        public static DataManager DataManager { get; private set; }

        internal CommandManager CommandManager { get; init; }

        internal PluginUI PluginUi { get; init; }

        private Configuration Configuration { get; init; }

        private readonly PluginCommandManager<IslandSanctuary> commandManager;

        /// <summary>
        /// Turns the current popularity index and a craftwork index into a label. After "Very High"
        /// is rewritten, that label must parse as a CraftPopularityMath name, or
        /// calculateFinalValue throws.
        /// </summary>
        private readonly Popularity popularity = new Popularity();

        public IslandSanctuary(
            DalamudPluginInterface pluginInterface,
            ChatGui chatGui,
            ClientState clientState,
            GameGui gameGui,
            Framework framework,
            SigScanner sigScanner,
            DataManager dataManager,
            CommandManager commands)
        {
            this.Interface = pluginInterface ?? throw new ArgumentNullException(nameof(pluginInterface), "DalamudPluginInterface cannot be null");
            // The resolver's state is static, so the guard stops a second plugin instance from
            // initializing it again.
            if (!FFXIVClientStructs.Resolver.Initialized) FFXIVClientStructs.Resolver.Initialize(sigScanner.SearchBase);
            DataManager = dataManager;
            this.GameGui = gameGui;
            this.ChatGui = chatGui;
            this.ClientState = clientState;
            this.Framework = framework;

            // Get or create a configuration object
            this.Configuration = this.Interface.GetPluginConfig() as Configuration ?? new Configuration();
            // Runs before the configuration reaches PluginUI, which calls Save whenever the groove
            // input changes.
            this.Configuration.Initialize(this.Interface);


            // Initialize the UI
            this.PluginUi = new PluginUI(this.Configuration);

            this.commandManager = new PluginCommandManager<IslandSanctuary>(this, commands);

            this.Interface.UiBuilder.Draw += DrawUI;
            // The poll runs every frame but returns early unless the player is in the territory
            // and the addon is open.
            this.Framework.Update += FrameworkDemandResearchPoll;
        }


        /// <summary>
        /// Stops the per-frame poll, then disposes the UI and the command handler.
        /// </summary>
        public void Dispose()
        {
            // Remove any event handlers
            Framework.Update -= FrameworkDemandResearchPoll;

            // Dispose the plugin UI
            this.PluginUi.Dispose();

            // Dispose the command handler
            this.commandManager.Dispose();
        }

        /// <summary>
        /// Only InvalidOperationException is caught and logged here; any other exception from Draw
        /// propagates to the caller.
        /// </summary>
        private void DrawUI()
        {
            try
            {
                this.PluginUi.Draw();
            }
            catch (InvalidOperationException e)
            {
                PluginLog.Warning(e, "UI raised an error:");
            }
        }

        [Command("/island")]
        public void PluginCommand(string command, string args)
        {
            // An argument of exactly "r" takes no action; any other argument, including an empty
            // one, shows the main window.
            switch (args)
            {
                case "r":
                    break;
                default:
                    PluginUi.Visible = true;
                    break;
            }
        }

        /// <summary>
        /// Set to true whenever the addon is closed and cleared after a full rebuild, so closing
        /// and reopening the research window triggers one fresh calculation.
        /// </summary>
        private static bool rebuildPending = true;

        /// <summary>
        /// The checks run in order: territory, addon presence, then a one-time rebuild of
        /// PluginUi.handiCrafts while rebuildPending is set.
        /// </summary>
        private unsafe void FrameworkDemandResearchPoll(Framework framework)
        {
            try
            {
                //do only on island
                if (ClientState.TerritoryType != 1055)
                {
                    return;
                }
                //redisplay windows
                if (GameGui.GetAddonByName("MJICraftDemandResearch", 1) == IntPtr.Zero)
                {
                    rebuildPending = true;
                    return;
                }

                //do the math once per next day in animation phase
                if (rebuildPending)
                {
                    // The rebuilt list is in craftwork index order, so both sort flags are reset.
                    // orderBeforeSort is not touched.
                    PluginUi.handiCrafts.Clear();
                    PluginUi.sorted = false;
                    PluginUi.sortedTomorrow = false;
                    // Craftwork indices run from 1 to 50 inclusive.
                    for (byte i = 1; i < 51; i++)
                    {
                        CraftworkSupply supply = MJIManager.Instance()->GetSupplyForCraftwork(i);
                        CraftworkDemandShift demandshift = MJIManager.Instance()->GetDemandShiftForCraftwork(i);
                        string pop = popularity.getItemPopularity(MJIManager.Instance()->CurrentPopularity, i);
                        PluginLog.Debug($"{MJIManager.Instance()->CurrentPopularity} - {MJIManager.Instance()->NextPopularity}");
                        // Index i pairs with position i - 1 of the UIIndex-sorted sheet list, so
                        // index 1 gets the lowest UIIndex. The list needs at least 50 entries;
                        // otherwise indexing throws and the exception reaches the general catch.
                        WorkshopItem item = GetSortedWorkshopItems()[i - 1];
                        TomorrowItem tomorrow = new TomorrowItem(item, pop, supply.ToString(), demandshift.ToString());
                        // supply.ToString() yields the enum member name, which calculateFinalValue
                        // parses into CraftworkSupplyMath, so the two enums' names must match.
                        var handiCraft = new Handicraft(item, pop, supply.ToString(), calculateFinalValue(supply.ToString(), pop, item.Value), resolveCategory(item.firstCategory), resolveCategory(item.SecondCategory), tomorrow);
                        PluginUi.handiCrafts.Add(handiCraft);
                    }
                    // The flag is cleared only after all 50 rows are added. An exception partway
                    // through leaves it true, so the next frame clears the list and retries.
                    rebuildPending = false;
                }
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
            catch (Exception ex)
            {
                // rebuildPending stays true after a failure, so a failure that keeps happening is
                // logged and printed again on every frame.
                PluginLog.Error(ex, "Updater has crashed");
                ChatGui.PrintError(Name + " has encountered a critical error");
            }
        }

        /// <summary>
        /// Supply levels as percentages used as multipliers in calculateFinalValue; for example,
        /// Insufficient gives 1.30.
        /// </summary>
        private enum CraftworkSupplyMath
        {
            Nonexistent = 160,
            Insufficient = 130,
            Sufficient = 100,
            Surplus = 80,
            Overflowing = 60
        }

        /// <summary>
        /// Popularity percentages. VeryHigh has no space, which is why callers rewrite "Very High"
        /// before parsing.
        /// </summary>
        private enum CraftPopularityMath
        {
            Low = 80,
            Average = 100,
            High = 120,
            VeryHigh = 140
        }

        /// <summary>
        /// Result is 2 × floor(pop% × supply% × floor(value × 1.20 × 1.35)). Example: value 37,
        /// High and Insufficient gives floor(59.94) = 59, then floor(1.2 × 1.3 × 59 = 92.04) = 92,
        /// returned as 184.
        /// </summary>
        private double calculateFinalValue(string supply, string pop, int value)
        {
            if (pop == "Very High") { pop = "VeryHigh"; }


            // Enum.Parse throws ArgumentException for any name not in the enum; inside the poll,
            // that exception lands in the general catch.
            CraftPopularityMath popularityMath = (CraftPopularityMath) Enum.Parse(typeof(CraftPopularityMath), pop);
            CraftworkSupplyMath supplyMath = (CraftworkSupplyMath) Enum.Parse(typeof(CraftworkSupplyMath), supply);
            PluginLog.Debug($"{(int)popularityMath} {(int)supplyMath} {value}");
            return 2 * Math.Floor(((int)popularityMath / 100.0) * ((int)supplyMath / 100.0) * Math.Floor(value * 1.20 * 1.35));

        }

        /// <summary>
        /// Members are numbered to match the category values stored on WorkshopItem; 0 and anything
        /// above 16 have no member.
        /// </summary>
        private enum MJICraftworksObjectTheme
        {
            PreservedFood = 1,
            Attire = 2,
            Foodstuffs = 3,
            Confections = 4,
            Sundries = 5,
            Furnishings = 6,
            Arms = 7,
            Concoctions = 8,
            Ingredients = 9,
            Accessories = 10,
            Metalworks = 11,
            Woodworks = 12,
            Textiles = 13,
            CreatureCreations = 14,
            MarineMerchandise = 15,
            UnburiedTreasures = 16
        }

        /// <summary>
        /// Maps a category number to its display text. Unknown values, including 0, return an empty
        /// string, which Handicraft treats as no second category.
        /// </summary>
        public string resolveCategory(ushort category)
        {
            switch ((MJICraftworksObjectTheme) category)
            {
                case MJICraftworksObjectTheme.PreservedFood:
                    return "Preserved Food";
                case MJICraftworksObjectTheme.Attire:
                    return "Attire";
                case MJICraftworksObjectTheme.Foodstuffs:
                    return "Foodstuffs";
                case MJICraftworksObjectTheme.Confections:
                    return "Confections";
                case MJICraftworksObjectTheme.Sundries:
                    return "Sundries";
                case MJICraftworksObjectTheme.Furnishings:
                    return "Furnishings";
                case MJICraftworksObjectTheme.Arms:
                    return "Arms";
                case MJICraftworksObjectTheme.Concoctions:
                    return "Concoctions";
                case MJICraftworksObjectTheme.Ingredients:
                    return "Ingredients";
                case MJICraftworksObjectTheme.Accessories:
                    return "Accessories";
                case MJICraftworksObjectTheme.Metalworks:
                    return "Metalworks";
                case MJICraftworksObjectTheme.Woodworks:
                    return "Woodworks";
                case MJICraftworksObjectTheme.Textiles:
                    return "Textiles";
                case MJICraftworksObjectTheme.CreatureCreations:
                    return "Creature Creations";
                case MJICraftworksObjectTheme.MarineMerchandise:
                    return "Marine Merchandise";
                case MJICraftworksObjectTheme.UnburiedTreasures:
                    return "Unburied Treasures";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Builds one WorkshopItem per MJICraftworksObject row that has a nonzero item ID, and
        /// returns them ordered by UIIndex. The poll loop calls it on every iteration.
        /// </summary>
        public List<WorkshopItem> GetSortedWorkshopItems()
        {
            var workshopRaw = DataManager.Excel.GetSheetRaw("MJICraftworksObject");
            var itemSheet = DataManager.Excel.GetSheet<Item>();
            var workshopitems = new List<WorkshopItem>();
            foreach (RowParser workshopEntry in workshopRaw)
            {
                // Column 0 is read as the Item sheet row ID. Rows where it is 0 are skipped, so
                // list positions no longer follow the raw sheet row numbers.
                ushort itemNum = workshopEntry.ReadColumn<ushort>(0);
                if (itemNum > 0)
                {
                    var item = itemSheet.GetRow(itemNum);
                    var workshopItem = new WorkshopItem(workshopEntry, item);
                    workshopitems.Add(workshopItem);
                }
            }
            // Sorting ascending by UIIndex makes list position line up with the craftwork index
            // used in the poll loop. List.Sort is not stable, so ties have no fixed order.
            workshopitems.Sort((x, y) => x.UIIndex.CompareTo(y.UIIndex));
            return workshopitems;
        }
    }
}
