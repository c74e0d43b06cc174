/*
 * Immutable record of one applied height mod. A SavedHeight of 0 means there is no height to
 * restore, and OwnsCollection decides whether removal deletes the collection or only the mod.
 */
using System;

namespace HeightAdjuster.Models;

public record ActiveHeightMod(
    string PlayerIdentity,
    string DisplayName,
    Guid TempCollectionId,
    float Scale,
    int SavedHeight,
    string SubRace,
    bool IsMale,
    bool OwnsCollection);
