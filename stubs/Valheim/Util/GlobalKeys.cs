// Stands in for the game's GlobalKeys: world settings kept as global keys in ZoneSystem, where
// each is stored under its name in lower case.
public enum GlobalKeys
{
    NoCraftCost
}
