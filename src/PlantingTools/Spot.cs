namespace PlantingTools;

/// <summary>What a spot of the grid is, in the order the count's tally reads it.</summary>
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
