namespace PlantingTools;

/// <summary>What a spot of the grid is: Ok, or why it is left out.</summary>
internal enum Spot
{
  Ok,
  NoSeeds,
  Taken,
  NotCultivated,
  WrongBiome,
  NoSpace,
  NoSun,
  TooHot,
  TooCold,
  Blocked,
  Invalid
}
