/*
 * Changes a character's height by building a Penumbra RSP meta manipulation and adding it as a
 * temporary mod, then redrawing the character. The mod goes into the player's own individual
 * collection if one exists, or into a temporary collection created here. Gender and clan, which
 * pick the RSP attribute and subrace, come from Glamourer state, or from game memory when that
 * state is locked. Each applied mod is stored in Service.modTracker under a "name@homeworld"
 * identity. Removal later uses that entry to restore a saved Glamourer height and to delete or
 * detach the mod, and the local player's status is persisted in the configuration. Every public
 * operation first probes both plugin APIs and stops if either throws.
 */
using Lumina.Excel.Sheets;
using Glamourer.Api.IpcSubscribers;
using Penumbra.Api.IpcSubscribers;
using Penumbra.GameData.Enums;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using System;
using System.Collections.Generic;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using FFXIVClientStructs.FFXIV.Client.Game.Character;
using System.IO;
using System.IO.Compression;
using System.Text;
using Penumbra.Api.Enums;
using HeightAdjuster.Interop.Glamourer;
using HeightAdjuster.Models;
using Glamourer.Api.Enums;
using Newtonsoft.Json.Linq;

namespace HeightAdjuster.Utils
{
    internal class PenumbraIpc
    {
        /// <summary>
        /// Removal identifies the mod by this same tag and priority, so adds and removes must keep
        /// using these constants.
        /// </summary>
        private const string ModTag = "Height Mod (Fenvoza)";
        private const int ModPriority = 99;

        // Penumbra
        private readonly RedrawObject redrawObject;
        private readonly AddTemporaryMod addMod;
        private readonly RemoveTemporaryMod removeMod;
        private readonly CreateTemporaryCollection createCollection;
        private readonly DeleteTemporaryCollection deleteCollection;
        private readonly AssignTemporaryCollection assignCollection;
        private readonly GetCollectionForObject getCollectionForObject;

        // Glamourer
        private readonly GetState getState;
        private readonly ApplyState applyState;

        // API status check
        private readonly Penumbra.Api.IpcSubscribers.ApiVersion penumbraApiVersion;
        private readonly Glamourer.Api.IpcSubscribers.ApiVersion glamourerApiVersion;

        /// <summary>
        /// Only builds the IPC subscriber objects; plugin availability is checked later, on each
        /// call, by CheckIpcAvailability.
        /// </summary>
        public PenumbraIpc(IDalamudPluginInterface pluginInterface)
        {
            redrawObject = new RedrawObject(pluginInterface);
            addMod = new AddTemporaryMod(pluginInterface);
            removeMod = new RemoveTemporaryMod(pluginInterface);
            createCollection = new CreateTemporaryCollection(pluginInterface);
            deleteCollection = new DeleteTemporaryCollection(pluginInterface);
            assignCollection = new AssignTemporaryCollection(pluginInterface);
            getCollectionForObject= new GetCollectionForObject(pluginInterface);
            getState = new GetState(pluginInterface);
            applyState = new ApplyState(pluginInterface);
            penumbraApiVersion = new Penumbra.Api.IpcSubscribers.ApiVersion(pluginInterface);
            glamourerApiVersion = new Glamourer.Api.IpcSubscribers.ApiVersion(pluginInterface);
        }

        /// <summary>
        /// Uses both version getters purely as a liveness probe: their return values are ignored,
        /// and any exception from either means false.
        /// </summary>
        private bool CheckIpcAvailability()
        {
            try
            {
                penumbraApiVersion.Invoke();
                glamourerApiVersion.Invoke();
                return true;
            }
            catch (Exception)
            {
                Plugin.Log.Error("[HeightAdjuster] Penumbra or Glamourer is not available. Make sure both plugins are installed and loaded.");
                return false;
            }
        }

        public static string BuildPlayerIdentity(IPlayerCharacter character)
        {
            return $"{character.Name}@{character.HomeWorld.RowId}";
        }

        /// <summary>
        /// Scans the object table linearly and returns the first player whose identity matches. It
        /// returns null when that player isn't loaded, and callers then skip the height restore and
        /// the redraw.
        /// </summary>
        public static int? ResolveObjectIndex(string playerIdentity)
        {
            foreach (var obj in Service.objectTable)
            {
                if (obj is IPlayerCharacter pc && BuildPlayerIdentity(pc) == playerIdentity)
                    return obj.ObjectIndex;
            }
            return null;
        }

        // Built manual RSP manipulation
        public string GenerateRspManipulation(float scale, string subRace, bool isMale, bool pinMinSize = false)
        {
            // Invariant culture keeps the decimal point, so 1.25 is written as 1.25 and not 1,25,
            // which would break the JSON number.
            string scaleStr = scale.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The attributes used depend only on sex: MaleMaxSize/MaleMinSize or
            // FemaleMaxSize/FemaleMinSize.
            string maxAttribute = isMale ? "MaleMaxSize" : "FemaleMaxSize";
            string minAttribute = isMale ? "MaleMinSize" : "FemaleMinSize";

            string manipJson;
            // When pinned, two entries carry the same scale for max and min size; otherwise only
            // the max-size entry is changed.
            if (pinMinSize)
            {
                manipJson =
                    $"[{{\"Type\":\"Rsp\",\"Manipulation\":{{\"Entry\":{scaleStr},\"SubRace\":\"{subRace}\",\"Attribute\":\"{maxAttribute}\"}}}}," +
                    $"{{\"Type\":\"Rsp\",\"Manipulation\":{{\"Entry\":{scaleStr},\"SubRace\":\"{subRace}\",\"Attribute\":\"{minAttribute}\"}}}}]";
            }
            else
            {
                manipJson = $"[{{\"Type\":\"Rsp\",\"Manipulation\":{{\"Entry\":{scaleStr},\"SubRace\":\"{subRace}\",\"Attribute\":\"{maxAttribute}\"}}}}]";
            }

            Plugin.Log.Information($"[HeightAdjuster] Generated RSP manipulation: {manipJson}");
            return CompressToBase64(manipJson);
        }

        /// <summary>
        /// The payload is gzip of a single 0 byte followed by the UTF-8 JSON, encoded as base64;
        /// the byte order written here must stay as it is.
        /// </summary>
        private string CompressToBase64(string jsonData)
        {
            using var compressedStream = new MemoryStream();
            // leaveOpen is true so the memory stream survives disposal of the gzip stream. That
            // disposal completes the gzip data, so ToArray must run after this block.
            using (var gzipStream = new GZipStream(compressedStream, CompressionMode.Compress, true))
            {
                gzipStream.WriteByte(0);

                var jsonBytes = Encoding.UTF8.GetBytes(jsonData);
                gzipStream.Write(jsonBytes, 0, jsonBytes.Length);
            }

            compressedStream.Flush();
            compressedStream.Position = 0;
            return Convert.ToBase64String(compressedStream.ToArray());
        }

        /// <summary>
        /// Applies or updates the scale for the object at objectIndex. Every failure is logged and
        /// returns early, and exceptions are caught here too, so the caller receives no error
        /// signal.
        /// </summary>
        public void ApplyTempMod(int objectIndex, float size)
        {
            try
            {
                if (!CheckIpcAvailability())
                    return;

                // Empty slots and non-player objects both cast to null and abort the call.
                var pc = Service.objectTable[objectIndex] as IPlayerCharacter;
                if (pc == null)
                {
                    Plugin.Log.Error($"[HeightAdjuster] No player character at object index {objectIndex}");
                    return;
                }

                string playerIdentity = BuildPlayerIdentity(pc);
                string playerName = pc.Name.ToString();

                // Take gender and clan from Glamourer state.
                // If the state is locked, read them directly from game memory.
                bool isMale;
                string subRace;
                int? savedHeight = null;
                JObject glamourerState = null;
                GlamourerState glamState = null;

                // Item1 is the status code and Item2 the raw JObject state.
                var glamourerResult = getState.Invoke(objectIndex);
                if (glamourerResult.Item1 == GlamourerApiEc.Success)
                {
                    glamourerState = glamourerResult.Item2;
                    // The typed copy is used for reading, while the raw JObject is kept so it can
                    // be edited and sent back by ApplyState.
                    glamState = (GlamourerState)glamourerState;
                    if (glamState == null)
                    {
                        Plugin.Log.Error($"[HeightAdjuster] Glamourer state was null for {playerName}");
                        return;
                    }
                    // Gender value 0 is treated as male. The clan byte is cast to SubRace, and the
                    // enum name becomes the RSP SubRace string.
                    isMale = glamState.Customize.Gender.Value == 0;
                    subRace = ((SubRace)glamState.Customize.Clan.Value).ToString();
                }
                else if (glamourerResult.Item1 == GlamourerApiEc.InvalidState)
                {
                    // On this path glamState stays null, so the later raise-height-to-max step is
                    // skipped.
                    Plugin.Log.Warning($"[HeightAdjuster] Glamourer state locked for {playerName}, reading gender/clan from game memory");
                    (isMale, subRace) = ReadCustomizeFromGameObject(pc);
                }
                else
                {
                    Plugin.Log.Error($"[HeightAdjuster] Failed to get Glamourer state for {playerName}: {glamourerResult.Item1}");
                    return;
                }

                // Set height to max for meaningful visuals (local player only)
                if (glamState != null && objectIndex == 0 && Service.configuration.SetHeightToMaxOnChange
                    && glamState.Customize.Height?.Value != 100)
                {
                    // This runs only for the local player, with the setting enabled, when the
                    // height isn't already 100. The old height is saved (0 if the option is
                    // absent, which removal treats as nothing to restore), then 100 is written and
                    // only customization is reapplied.
                    savedHeight = glamState.Customize.Height?.Value ?? 0;
                    glamourerState["Customize"]["Height"]["Value"] = 100;
                    // A failure here is only logged; the scale mod is still applied.
                    var heightResult = applyState.Invoke(glamourerState, objectIndex, 0, ApplyFlag.Customization);
                    if (heightResult != GlamourerApiEc.Success)
                        Plugin.Log.Error($"[HeightAdjuster] Failed to set height to max for {playerName}: {heightResult}");
                }

                // For other players, the min size is pinned to the same scale as the max size.
                bool pinMinSize = objectIndex != 0;
                string b64Json = GenerateRspManipulation(size, subRace, isMale, pinMinSize);

                // Reuse the collection of an already tracked mod.
                if (Service.modTracker.TryGet(playerIdentity, out var existingMod) && existingMod != null)
                {
                    // An already tracked player gets the new manipulation added to the recorded
                    // collection under the same tag and priority, so no collection is created or
                    // assigned again.
                    var reuseResult = addMod.Invoke(ModTag, existingMod.TempCollectionId,
                        new Dictionary<string, string>(), b64Json, ModPriority);

                    if (reuseResult != PenumbraApiEc.Success)
                    {
                        Plugin.Log.Error($"[HeightAdjuster] Failed to update temp mod for {playerName}: {reuseResult}");
                        return;
                    }

                    Plugin.Log.Information($"[HeightAdjuster] Updated scale {size} for {playerName} (reused collection)");
                    // `with` keeps TempCollectionId, OwnsCollection and SavedHeight from the first
                    // apply. A later restore therefore returns to the original height, not to the
                    // 100 set on an earlier call.
                    Service.modTracker.Add(existingMod with { Scale = size, SubRace = subRace, IsMale = isMale });
                }
                else
                {
                    // If Penumbra reports a collection for the target player, borrow it by adding our mod to it.
                    // If not, create our own.
                    Guid tempCollectionId;
                    bool ownsCollection;

                    // Only a collection set for this player alone is borrowed; a shared effective
                    // one is not, and an empty Guid counts as no collection.
                    var (success, individualSet, collectionPair) = getCollectionForObject.Invoke(objectIndex);
                    if (success && individualSet && collectionPair.Item1 != Guid.Empty)
                    {
                        // Borrow existing collection
                        tempCollectionId = collectionPair.Item1;
                        // A borrowed collection is never deleted; removal only takes this mod out
                        // of it.
                        ownsCollection = false;
                        Plugin.Log.Information($"[HeightAdjuster] Borrowing collection '{collectionPair.Item2}' for {playerName}");
                    }
                    else
                    {
                        // Create our own
                        var createResult = createCollection.Invoke(playerIdentity, $"HeightAdjuster_{playerName}", out tempCollectionId);
                        // The new collection id comes back through the out parameter; if creation
                        // fails, nothing exists that needs cleanup.
                        if (createResult != PenumbraApiEc.Success)
                        {
                            Plugin.Log.Error($"[HeightAdjuster] Failed to create temp collection for {playerName}: {createResult}");
                            return;
                        }

                        // If assignment fails, the collection created just above is deleted so it
                        // isn't left unused.
                        var assignResult = assignCollection.Invoke(tempCollectionId, objectIndex, true);
                        if (assignResult != PenumbraApiEc.Success)
                        {
                            Plugin.Log.Error($"[HeightAdjuster] Failed to assign temp collection to {playerName}: {assignResult}");
                            deleteCollection.Invoke(tempCollectionId);
                            return;
                        }
                        // Marks the collection for deletion when the mod is removed.
                        ownsCollection = true;
                        Plugin.Log.Information($"[HeightAdjuster] Created new temp collection for {playerName}");
                    }

                    // If the mod can't be added, only a collection created here is deleted; a
                    // borrowed one is left as it was.
                    var modResult = addMod.Invoke(ModTag, tempCollectionId,
                        new Dictionary<string, string>(), b64Json, ModPriority);

                    if (modResult != PenumbraApiEc.Success)
                    {
                        Plugin.Log.Error($"[HeightAdjuster] Failed to add temp mod for {playerName}: {modResult}");
                        if (ownsCollection) deleteCollection.Invoke(tempCollectionId);
                        return;
                    }

                    Plugin.Log.Information($"[HeightAdjuster] Applied scale {size} to {playerName} ({(isMale ? "Male" : "Female")} {subRace})");
                    // SavedHeight is stored as 0 when no height was raised, so removal skips the
                    // restore.
                    Service.modTracker.Add(new ActiveHeightMod(
                        playerIdentity, playerName, tempCollectionId, size, savedHeight ?? 0, subRace, isMale, ownsCollection));
                }

                // Only the local player's state is persisted, so that it can be restored across
                // sessions.
                if (objectIndex == 0) //Only for local player
                {
                    Service.configuration.IsModActive = true;
                    // A reapply that saved no height keeps the one saved by the first apply.
                    Service.configuration.LastHeight = savedHeight ?? Service.configuration.LastHeight;
                    Service.configuration.Save();
                }
                // The redraw is reached only when every earlier step succeeded, and it makes the
                // new scale visible.
                redrawObject.Invoke(objectIndex);
            }
            catch (Exception ex)
            {
                Plugin.Log.Error(ex, "[HeightAdjuster] Error applying temp mod");
            }
        }

        /// <summary>
        /// Public removal always redraws the character afterwards.
        /// </summary>
        public void RemoveTempMod(string playerIdentity)
        {
            RemoveTempModInternal(playerIdentity, true);
        }

        /// <summary>
        /// The steps run in order: restore the saved height while the character can still be found,
        /// delete or detach the mod, untrack it, reset local persistence, then redraw.
        /// </summary>
        private void RemoveTempModInternal(string playerIdentity, bool redraw)
        {
            try
            {
                if (!CheckIpcAvailability())
                    return;

                if (!Service.modTracker.TryGet(playerIdentity, out var mod) || mod == null)
                {
                    Plugin.Log.Warning("[HeightAdjuster] No active mod found for " + playerIdentity);
                    return;
                }

                // The character may have left the object table. Cleanup and untracking still
                // happen, but the height restore and the redraw are skipped.
                int? objectIndex = ResolveObjectIndex(playerIdentity);

                // Restore height before removing mod
                if (objectIndex.HasValue && mod.SavedHeight != 0)
                {
                    // Fresh state is read and only Height.Value is overwritten, e.g. a saved 60
                    // replaces the 100 set when the mod was applied.
                    var stateResult = getState.Invoke(objectIndex.Value);
                    if (stateResult.Item1 == GlamourerApiEc.Success && stateResult.Item2 != null)
                    {
                        stateResult.Item2["Customize"]["Height"]["Value"] = mod.SavedHeight;
                        var heightResult = applyState.Invoke(stateResult.Item2, objectIndex.Value, 0, ApplyFlag.Customization);
                        if (heightResult != GlamourerApiEc.Success)
                            Plugin.Log.Error($"[HeightAdjuster] Failed to restore height for {mod.DisplayName}: {heightResult}");
                    }
                    else
                    {
                        Plugin.Log.Error($"[HeightAdjuster] Failed to get Glamourer state for height restore ({mod.DisplayName}): {stateResult.Item1}");
                    }
                }

                // OwnsCollection, recorded at apply time, decides whether the whole collection is
                // deleted or only this mod is removed.
                if (mod.OwnsCollection)
                {
                    // We created this collection, delete it entirely
                    var deleteResult = deleteCollection.Invoke(mod.TempCollectionId);
                    if (deleteResult != PenumbraApiEc.Success)
                        Plugin.Log.Error($"[HeightAdjuster] Failed to delete temp collection for {mod.DisplayName}: {deleteResult}");
                    else
                        Plugin.Log.Information("[HeightAdjuster] Deleted temp collection for " + mod.DisplayName);
                }
                else
                {
                    // We borrowed this collection, just remove our mod from it
                    var removeResult = removeMod.Invoke(ModTag, mod.TempCollectionId, ModPriority);
                    if (removeResult != PenumbraApiEc.Success)
                        Plugin.Log.Error($"[HeightAdjuster] Failed to remove temp mod for {mod.DisplayName}: {removeResult}");
                    else
                        Plugin.Log.Information("[HeightAdjuster] Removed temp mod from borrowed collection for " + mod.DisplayName);
                }

                // The entry is untracked even when the Penumbra call above failed, so this method
                // does not retry that cleanup later.
                Service.modTracker.Remove(playerIdentity);

                // Update persistence if this was the local player
                var localPlayer = Service.objectTable.LocalPlayer;
                if (localPlayer != null && BuildPlayerIdentity(localPlayer) == playerIdentity)
                {
                    Service.configuration.IsModActive = false;
                    Service.configuration.LastHeight = 0;
                    Service.configuration.Save();
                }

                if (redraw && objectIndex.HasValue)
                    redrawObject.Invoke(objectIndex.Value);
            }
            catch (Exception ex)
            {
                Plugin.Log.Error(ex, "[HeightAdjuster] Error removing temp mod");
            }
        }

        public void RemoveAllTempMods()
        {
            // The keys are copied first because each removal takes its entry out of the tracker
            // during the loop.
            var identities = new List<string>(Service.modTracker.GetAll().Keys);
            foreach (var identity in identities)
                RemoveTempModInternal(identity, true);
        }

        // Read gender & subrace straight from memory
        // CustomizeData lives in FFXIVClientStructs memory, directly mapped
        private static unsafe (bool isMale, string subRace) ReadCustomizeFromGameObject(IPlayerCharacter pc)
        {
            // With no address, it falls back to Female Midlander so the caller still gets usable
            // values.
            if (pc.Address == IntPtr.Zero)
            {
                Plugin.Log.Warning("[HeightAdjuster] Character pointer is null, defaulting to Female Midlander");
                return (false, SubRace.Midlander.ToString());
            }

            // The player's address is read directly as a client Character struct to reach its
            // draw-time customize data.
            var character = (Character*)pc.Address;
            // Sex: 0 = male, 1 = female
            bool isMale = character->DrawData.CustomizeData.Sex == 0;
            // Tribe is cast to the same SubRace enum as the Glamourer clan path, so both paths
            // produce matching names.
            var subRace = (SubRace)character->DrawData.CustomizeData.Tribe;
            return (isMale, subRace.ToString());
        }
    }
}
