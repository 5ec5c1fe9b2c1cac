/*
 * Holds a player's lobby look as one immutable value: skin, three outfit, three hat and three
 * accessory colors, three cosmetic indices and a bean flag. Local() copies the current LocalSkin
 * values into it, for example for a LobbyJoinRequest.
 */
namespace GameModeRounds
{
    /// <summary>
    /// Record struct equality compares every field, so two appearances are equal only when all
    /// colors, indices and the flag match.
    /// </summary>
    internal readonly record struct LobbyAppearance(
        UnityEngine.Vector3 SkinColor,
        UnityEngine.Vector3 OutfitColor,
        UnityEngine.Vector3 OutfitColor2,
        UnityEngine.Vector3 OutfitColor3,
        UnityEngine.Vector3 HatColor,
        UnityEngine.Vector3 HatColor2,
        UnityEngine.Vector3 HatColor3,
        UnityEngine.Vector3 AccessoryColor,
        UnityEngine.Vector3 AccessoryColor2,
        UnityEngine.Vector3 AccessoryColor3,
        byte HatIndex,
        byte OutfitIndex,
        byte AccessoryIndex,
        bool IsBean)
    {
        /// <summary>
        /// Reads LocalSkin at call time; later LocalSkin changes don't alter the returned value.
        /// </summary>
        internal static LobbyAppearance Local() => new(
            LocalSkin.LocalSkinColor,
            LocalSkin.LocalOutfitColor, LocalSkin.LocalOutfitColor2, LocalSkin.LocalOutfitColor3,
            LocalSkin.LocalHatColor, LocalSkin.LocalHatColor2, LocalSkin.LocalHatColor3,
            LocalSkin.LocalAccessoryColor, LocalSkin.LocalAccessoryColor2, LocalSkin.LocalAccessoryColor3,
            LocalSkin.LocalHatIndex, LocalSkin.LocalOutfitIndex, LocalSkin.LocalAccessoryIndex,
            LocalSkin.IsBean);
    }
}
