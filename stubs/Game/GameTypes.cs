// Stand-in for the game's own types (its main assembly), which cannot be had here: only the fields
// and hooks the mod uses, which the game itself sets and calls.
using UnityEngine;

public class ShipItem : MonoBehaviour
{
    public float holdDistance, holdHeight, heldRotationOffset, furniturePlaceHeight, mass, inventoryScale, floaterHeight;
    public int value;
    public bool sold, allowPlacingItems, big;
    public TransactionCategory category;
    // What holds the item, the player's hand; null while nothing holds it.
    public GameObject held;

    public virtual void OnLoad() { }
    public virtual void OnBuy() { }
    public virtual void OnAltHeld() { }
    public virtual void ExtraLateUpdate() { }
}

public class SaveablePrefab : MonoBehaviour
{
    public int prefabIndex;
}

public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;
    public GameObject[] directory;
    public ShipItem[] shipItems;

    private void Awake() { instance = this; }
}

public class ShopItemSpawner : MonoBehaviour
{
    public GameObject itemPrefab;
}

public static class GameState
{
    public static bool currentlyLoading, justStarted, playing;
}

public enum TransactionCategory { instrument }
