namespace FentetorCore;

/// <summary>The game's own rules for what may be taken out of a store.</summary>
public static class StoreRules
{
  /// <summary>Whether the local player may take from the chest: its privacy, and the wards where it stands.</summary>
  public static bool CanWithdraw(Container chest) =>
    chest.CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID())
    && PrivateArea.CheckAccess(chest.transform.position, 0f, false, false);

  /// <summary>A stack the game would not hand out: an equipped item.</summary>
  public static bool IsProtected(Inventory inventory, ItemDrop.ItemData item) => item.m_equipped;
}
