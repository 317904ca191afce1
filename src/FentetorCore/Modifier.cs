namespace FentetorCore;

/// <summary>A modifier key, left or right.</summary>
public enum Modifier
{
  Ctrl,
  Shift,
  Alt
}
