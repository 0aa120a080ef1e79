// Stand-in for Valheim's player identity (assembly_valheim): the player ID a container's privacy checks against.
public partial class Player
{
    public long GetPlayerID() => GetZDOID().UserID;
}
