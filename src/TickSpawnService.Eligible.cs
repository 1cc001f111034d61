namespace TickSpawner;

internal sealed partial class TickSpawnService
{
    /// <summary>
    /// A target must still exist with a view and be alive. It counts as loaded only once the game
    /// gives it a leg rig, so a player still loading is neither listed nor given a tick.
    /// </summary>
    internal static bool Eligible(Character target){return target!=null&&target.photonView!=null&&!target.data.dead&&NativeLeg!=null&&NativeLeg.Invoke(target,new object[]{BodypartType.Leg_R}) is UnityEngine.Object leg&&leg!=null;}
}
