// Stand-in for the game's own classes (not the real game): skins and the player data that picks one.
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

public class CustomizationOption
{
    public Color color;
}

/// <summary>
/// The skins every player can choose from.
/// </summary>
public class Customization : Singleton<Customization>
{
    public CustomizationOption[] skins = new CustomizationOption[0];
}

public class CharacterCustomizationData
{
    public int currentSkin;
}

/// <summary>
/// What a player chose, as the game keeps and sends it.
/// </summary>
public class PersistentPlayerData
{
    public CharacterCustomizationData customizationData = new CharacterCustomizationData();
}

/// <summary>
/// On the character, beside its PhotonView: wears the skin of the player's data.
/// </summary>
public class CharacterCustomization : MonoBehaviour
{
    public int currentSkin;

    public Color PlayerColor
    {
        get
        {
            var skins = Singleton<Customization>.Instance?.skins;
            if (skins == null || currentSkin < 0 || currentSkin >= skins.Length)
                return Color.white;
            return skins[currentSkin].color;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDataChange(PersistentPlayerData playerData)
    {
        currentSkin = playerData.customizationData.currentSkin;
    }
}
